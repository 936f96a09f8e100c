using System.Reflection;

namespace System.Windows
{
	/// <summary>
	/// A stand-in for WPF's WeakEventManager&lt;TEventSource, TEventArgs&gt; (WindowsBase 4.5), which
	/// Mono's WindowsBase lacks; under Mono the test build points the project's references to it here
	/// (tests/Search/MonoWpf.targets). The event is subscribed through a forwarder that holds the
	/// handler's target weakly, so the source does not keep the listener alive.
	/// </summary>
	public class WeakEventManager<TEventSource, TEventArgs>
		where TEventArgs : EventArgs
	{
		public static void AddHandler(TEventSource source, string eventName, EventHandler<TEventArgs> handler)
		{
			var eventInfo = typeof(TEventSource).GetEvent(eventName);
			var forwarder = new Forwarder(handler);
			eventInfo.AddEventHandler(source, Delegate.CreateDelegate(eventInfo.EventHandlerType, forwarder, nameof(Forwarder.Deliver)));
		}

		private sealed class Forwarder
		{
			private readonly WeakReference target;
			private readonly MethodInfo method;

			public Forwarder(EventHandler<TEventArgs> handler)
			{
				target = new WeakReference(handler.Target);
				method = handler.Method;
			}

			public void Deliver(object sender, TEventArgs args)
			{
				var listener = target.Target;
				if (listener != null || method.IsStatic)
					method.Invoke(listener, new[] { sender, args });
			}
		}
	}
}

namespace SolriNix.Tests.Search
{
	using System;
	using System.Windows.Threading;

	/// <summary>
	/// Stand-ins for Dispatcher methods of WPF 4.5 that Mono's Dispatcher lacks; under Mono the
	/// test build turns the project's calls of them to these (tests/Search/MonoWpf.targets).
	/// </summary>
	public static class MonoWpfDispatcher
	{
		public static void Invoke(Dispatcher dispatcher, Action callback)
		{
			dispatcher.Invoke(DispatcherPriority.Send, callback);
		}

		public static void Invoke(Dispatcher dispatcher, Action callback, DispatcherPriority priority)
		{
			dispatcher.Invoke(priority, callback);
		}

		public static TResult Invoke<TResult>(Dispatcher dispatcher, Func<TResult> callback)
		{
			return (TResult)dispatcher.Invoke(DispatcherPriority.Send, callback);
		}
	}
}

namespace SolriNix.Tests.Search
{
	using System;
	using System.Collections;
	using System.Collections.ObjectModel;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Globalization;
	using System.Linq;

	/// <summary>
	/// Stand-in for WPF's CollectionViewSource.GetDefaultView (PresentationFramework, which Mono
	/// lacks); under Mono the test build turns the project's calls of it to this one.
	/// </summary>
	public static class MonoWpfCollectionViewSource
	{
		public static ICollectionView GetDefaultView(object source)
		{
			return new CurrentItemView((IEnumerable)source);
		}

		/// <summary>
		/// A view that neither sorts, filters nor groups: it only keeps a current item of its source.
		/// </summary>
		private sealed class CurrentItemView : ICollectionView, IDisposable
		{
			private readonly IEnumerable source;

			public CurrentItemView(IEnumerable source)
			{
				this.source = source;
				CurrentPosition = IsEmpty ? -1 : 0;
			}

			public event NotifyCollectionChangedEventHandler CollectionChanged { add { } remove { } }
			public event CurrentChangingEventHandler CurrentChanging;
			public event EventHandler CurrentChanged;

			public bool CanFilter => false;
			public bool CanGroup => false;
			public bool CanSort => false;
			public CultureInfo Culture { get; set; }
			public object CurrentItem => CurrentPosition >= 0 && CurrentPosition < Items.Count ? Items[CurrentPosition] : null;
			public int CurrentPosition { get; private set; }
			public Predicate<object> Filter { get => null; set => throw new NotSupportedException(); }
			public ObservableCollection<GroupDescription> GroupDescriptions { get; } = new ObservableCollection<GroupDescription>();
			public ReadOnlyObservableCollection<object> Groups => null;
			public bool IsCurrentAfterLast => CurrentPosition >= Items.Count;
			public bool IsCurrentBeforeFirst => CurrentPosition < 0;
			public bool IsEmpty => Items.Count == 0;
			public SortDescriptionCollection SortDescriptions { get; } = new SortDescriptionCollection();
			public IEnumerable SourceCollection => source;

			private System.Collections.Generic.List<object> Items => source.Cast<object>().ToList();

			public bool Contains(object item) => Items.Contains(item);
			public IDisposable DeferRefresh() => this;
			public void Dispose() { }
			public IEnumerator GetEnumerator() => source.GetEnumerator();
			public void Refresh() { }
			public bool MoveCurrentTo(object item) => MoveCurrentToPosition(item == null ? -1 : Items.IndexOf(item));
			public bool MoveCurrentToFirst() => MoveCurrentToPosition(0);
			public bool MoveCurrentToLast() => MoveCurrentToPosition(Items.Count - 1);
			public bool MoveCurrentToNext() => MoveCurrentToPosition(CurrentPosition + 1);
			public bool MoveCurrentToPrevious() => MoveCurrentToPosition(CurrentPosition - 1);

			public bool MoveCurrentToPosition(int position)
			{
				CurrentChanging?.Invoke(this, new CurrentChangingEventArgs(false));
				CurrentPosition = Math.Max(-1, Math.Min(position, Items.Count));
				CurrentChanged?.Invoke(this, EventArgs.Empty);
				return CurrentItem != null;
			}
		}
	}
}

namespace SolriNix.Tests.Search
{
	using System.Collections;
	using System.Runtime.Serialization;
	using System.Windows.Data;

	/// <summary>
	/// Stand-in for WPF's ListCollectionView(IList) constructor, whose body the reference assembly
	/// lacks; under Mono the test build turns the project's <c>new ListCollectionView(list)</c> to
	/// this one. The view is made without WPF's constructor, so it holds no state and its members
	/// still throw: it serves paths that build the view but do not use it.
	/// </summary>
	public static class MonoWpfListCollectionView
	{
		public static ListCollectionView New(IList list)
		{
			return (ListCollectionView)FormatterServices.GetUninitializedObject(typeof(ListCollectionView));
		}
	}
}
