/*
 * Base class for objects that report property changes to bindings. Property names are taken from
 * lambdas, which PropCache instances hold once per property, so no names are written as strings.
 * Raising a change also raises it for every property of the same object that carries a
 * [DependsOn] naming the changed one, and so on along the chain (WithFilesPercent depends on
 * WithFilesCount, which depends on HashCount). ChangeAndNotify assigns a backing field and raises
 * the change only when the value differs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;

namespace SolriNix.Common
{
	/// <summary>
	/// Gives helpers outside the class access to the PropertyChanged delegate, so they can raise the
	/// event for the object.
	/// </summary>
	public interface INotifyPropertyChangedEventHandlerAccess
	{
		PropertyChangedEventHandler InternalExposedEventhandler { get; }
	}

	/// <summary>
	/// States that a (usually computed) property changes whenever the named property changes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public sealed class DependsOnAttribute : Attribute
	{
		public DependsOnAttribute(string propertyName)
		{
			this.PropertyName = propertyName;
		}

		public string PropertyName { get; private set; }
	}

	/// <summary>
	/// A property of T with its cached change event args.
	/// </summary>
	public abstract class PropCache<T>
	{
		protected PropCache(string propertyName)
		{
			this.EventArgs = new PropertyChangedEventArgs(propertyName);
		}

		public PropertyChangedEventArgs EventArgs { get; private set; }

		public override string ToString()
		{
			return this.EventArgs.PropertyName;
		}
	}

	public class PropCache<T, TProp> : PropCache<T>
	{
		private readonly Expression<Func<T, TProp>> expression;
		private Func<T, TProp> compiledValueReader;

		/// <summary>
		/// The lambda is handed over wrapped in a function, so the compiler can infer its parameter
		/// type from the type arguments: <c>new PropCache&lt;X, int&gt;(() => x => x.Count)</c>.
		/// </summary>
		public PropCache(Func<Expression<Func<T, TProp>>> expressionProvider)
			: this(expressionProvider())
		{
		}

		internal PropCache(Expression<Func<T, TProp>> expression)
			: base(PureNotifyPropertyChangedBaseExtensions.GetPropertyName(expression))
		{
			this.expression = expression;
		}

		/// <summary>
		/// Compiles the lambda on first use and returns the same delegate afterwards.
		/// </summary>
		public Func<T, TProp> GetCompiledValueReader()
		{
			return this.compiledValueReader ?? (this.compiledValueReader = this.expression.Compile());
		}
	}

	[DataContract(Namespace = "urn:schemas-solrinix-de:common")]
	public abstract class PureNotifyPropertyChangedBase : INotifyPropertyChanged, INotifyPropertyChangedEventHandlerAccess
	{
		/// <summary>
		/// Per type: property name -> names of the properties that depend on it directly.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, Dictionary<string, string[]>> dependentsByType = new ConcurrentDictionary<Type, Dictionary<string, string[]>>();

		public event PropertyChangedEventHandler PropertyChanged;

		PropertyChangedEventHandler INotifyPropertyChangedEventHandlerAccess.InternalExposedEventhandler
		{
			get { return this.PropertyChanged; }
		}

		public static PropCache<TSelf, TProp> Prop<TSelf, TProp>(Func<Expression<Func<TSelf, TProp>>> expressionProvider)
		{
			return new PropCache<TSelf, TProp>(expressionProvider);
		}

		public static PropCache<TSelf, TProp> Prop<TSelf, TProp>(Expression<Func<TSelf, TProp>> expression)
		{
			return new PropCache<TSelf, TProp>(expression);
		}

		protected void OnPropertyChanged<TSelf>(PropCache<TSelf> property)
		{
			this.RaisePropertyChanged(property.EventArgs);
		}

		protected void OnPropertyChanged<TSelf, TProp>(Expression<Func<TSelf, TProp>> property)
		{
			this.RaisePropertyChanged(new PropertyChangedEventArgs(PureNotifyPropertyChangedBaseExtensions.GetPropertyName(property)));
		}

		protected void OnPropertyChanged(string propertyName)
		{
			this.RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// An empty property name tells bindings that every property may have changed.
		/// </summary>
		protected void AllPropertiesChanged()
		{
			this.RaisePropertyChanged(new PropertyChangedEventArgs(string.Empty));
		}

		internal void RaisePropertyChanged(PropertyChangedEventArgs e)
		{
			var handler = this.PropertyChanged;
			if (handler == null)
			{
				return;
			}

			handler(this, e);
			if (string.IsNullOrEmpty(e.PropertyName))
			{
				return;
			}

			// Each dependent is raised once, even when it is reached along several paths or a
			// cycle.
			var dependents = dependentsByType.GetOrAdd(this.GetType(), CollectDependents);
			var raised = new HashSet<string> { e.PropertyName };
			var pending = new Queue<string>();
			pending.Enqueue(e.PropertyName);
			while (pending.Count > 0)
			{
				string[] names;
				if (!dependents.TryGetValue(pending.Dequeue(), out names))
				{
					continue;
				}

				foreach (var name in names.Where(raised.Add))
				{
					handler(this, new PropertyChangedEventArgs(name));
					pending.Enqueue(name);
				}
			}
		}

		private static Dictionary<string, string[]> CollectDependents(Type type)
		{
			return type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
			           .SelectMany(p => p.GetCustomAttributes<DependsOnAttribute>(true), (p, a) => new { Source = a.PropertyName, Dependent = p.Name })
			           .GroupBy(x => x.Source, x => x.Dependent)
			           .ToDictionary(g => g.Key, g => g.Distinct().ToArray());
		}
	}

	public static class PureNotifyPropertyChangedBaseExtensions
	{
		/// <summary>
		/// Assigns value to field and raises the change of the given property when the value
		/// differs from the field (default equality). Returns whether it changed.
		/// convertToModelValue is accepted for the callers that pass it and changes nothing here.
		/// </summary>
		public static bool ChangeAndNotify<TSelf, T>(this TSelf obj, ref T field, T value, PropCache<TSelf> property, bool convertToModelValue = false)
			where TSelf : INotifyPropertyChangedEventHandlerAccess
		{
			return Change(obj, ref field, value, property.EventArgs);
		}

		/// <summary>
		/// As above, with the property given as a lambda. neverSameValue is accepted for the callers
		/// that pass it and changes nothing here.
		/// </summary>
		public static bool ChangeAndNotify<TSelf, T>(this TSelf obj, ref T field, T value, Expression<Func<TSelf, T>> property, bool neverSameValue = false)
			where TSelf : INotifyPropertyChangedEventHandlerAccess
		{
			return Change(obj, ref field, value, new PropertyChangedEventArgs(GetPropertyName(property)));
		}

		/// <summary>
		/// As above, for the property whose setter calls it.
		/// </summary>
		public static bool ChangeAndNotify<T>(this INotifyPropertyChangedEventHandlerAccess obj, ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			return Change(obj, ref field, value, new PropertyChangedEventArgs(propertyName));
		}

		public static void OnPropertyChanged<TSelf, TProp>(this TSelf obj, Expression<Func<TSelf, TProp>> property)
			where TSelf : INotifyPropertyChangedEventHandlerAccess
		{
			Raise(obj, new PropertyChangedEventArgs(GetPropertyName(property)));
		}

		/// <summary>
		/// Raises the cached property's change on another object (AppState.SetObservable).
		/// </summary>
		public static void OnPropertyChanged<TSelf>(this TSelf obj, PropCache<TSelf> property)
			where TSelf : INotifyPropertyChangedEventHandlerAccess
		{
			Raise(obj, property.EventArgs);
		}

		/// <summary>
		/// The member path of the lambda: <c>x => x.A</c> gives "A", <c>x => x.A.B</c> gives "A.B".
		/// The instance only fixes the type and may be null.
		/// </summary>
		public static string GetPropertyName<T, TProp>(this T obj, Expression<Func<T, TProp>> property)
		{
			return GetPropertyName(property);
		}

		public static string GetPropertyName<T>(this T obj, DependencyProperty property)
		{
			return property.Name;
		}

		internal static string GetPropertyName(LambdaExpression property)
		{
			var body = property.Body;
			// A value-type property read as object is wrapped in a conversion.
			while (body.NodeType == ExpressionType.Convert || body.NodeType == ExpressionType.ConvertChecked)
			{
				body = ((UnaryExpression)body).Operand;
			}

			var names = new Stack<string>();
			var member = body as MemberExpression;
			while (member != null)
			{
				names.Push(member.Member.Name);
				body = member.Expression;
				member = body as MemberExpression;
			}

			// 'x => x' names the whole object and gives the empty name (every property changed).
			if (!(body is ParameterExpression))
			{
				throw new ArgumentException("Expected a property access like 'x => x.Property': " + property, "property");
			}

			return string.Join(".", names);
		}

		private static bool Change<T>(INotifyPropertyChangedEventHandlerAccess obj, ref T field, T value, PropertyChangedEventArgs e)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return false;
			}

			field = value;
			Raise(obj, e);
			return true;
		}

		private static void Raise(INotifyPropertyChangedEventHandlerAccess obj, PropertyChangedEventArgs e)
		{
			// Objects of the base class raise through it, so [DependsOn] properties follow.
			var notifyBase = obj as PureNotifyPropertyChangedBase;
			if (notifyBase != null)
			{
				notifyBase.RaisePropertyChanged(e);
				return;
			}

			var handler = obj.InternalExposedEventhandler;
			if (handler != null)
			{
				handler(obj, e);
			}
		}
	}
}
