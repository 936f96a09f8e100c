/*
 * A view-model that wraps one data object. Replacing the wrapped object detaches the old one and
 * attaches the new one through the overridable hooks, so subclasses can (un)subscribe events of
 * the object; disposing detaches the current one.
 */
using System;

namespace SolriNix.Common
{
	public interface IGenericObjectWrapper
	{
		object DataObj { get; }
	}

	public interface IGenericObjectWrapper<out T> : IGenericObjectWrapper
	{
		new T DataObj { get; }
	}

	public class GenericObjectEventArgs<T> : EventArgs
	{
		public GenericObjectEventArgs(T data)
		{
			this.Data = data;
		}

		public T Data { get; private set; }
	}

	public delegate void GenericObjectEventHandler<T>(object sender, GenericObjectEventArgs<T> e);

	public class GenericObjectWrapper<T> : PureNotifyPropertyChangedBase, IGenericObjectWrapper<T>, IDisposable
	{
		private static readonly PropCache<GenericObjectWrapper<T>, T> DataObjProp = Prop<GenericObjectWrapper<T>, T>(() => gow => gow.DataObj);

		private T dataObj;

		public GenericObjectWrapper()
		{
		}

		public GenericObjectWrapper(T dataObj)
		{
			this.DataObj = dataObj;
		}

		public T DataObj
		{
			get
			{
				return this.dataObj;
			}

			set
			{
				this.OnDataObjChanging(value);
				var old = this.dataObj;
				if (!this.ChangeAndNotify(ref this.dataObj, value, DataObjProp))
				{
					return;
				}

				if (old != null)
				{
					this.DetachDependencies(old);
				}

				if (value != null)
				{
					this.AttachDependencies(value);
				}
			}
		}

		object IGenericObjectWrapper.DataObj
		{
			get { return this.dataObj; }
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Called before every assignment of DataObj, while the old object is still in place.
		/// </summary>
		protected virtual void OnDataObjChanging(T newValue)
		{
		}

		protected virtual void AttachDependencies(T newInstance)
		{
		}

		protected virtual void DetachDependencies(T leavingInstance)
		{
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && this.dataObj != null)
			{
				this.DetachDependencies(this.dataObj);
			}
		}
	}
}
