/*
 * Wraps a data object as a check-list entry and reports changes of one counter property on it as
 * usage-counter changes. The constructor takes the counter's event args and compiled reader from
 * the PropCache and subscribes to the object's PropertyChanged. Dispose unsubscribes and drops the
 * reference.
 */
using System;
using System.ComponentModel;
using SolriNix.Common;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
  public abstract class CheckListItem<TData> : CheckListItemBase
      where TData : class, INotifyPropertyChanged, INotifyPropertyChangedEventHandlerAccess
  {
    private readonly PropertyChangedEventArgs counterPCEA;
    private readonly Func<TData, int?> counterReader;

    protected CheckListItem([NotNull] TData item, [NotNull] ICheckList owner, [NotNull] PropCache<TData, int?> counterAccessor, bool? isSelected = null)
      : base(owner, isSelected)
    {
      counterPCEA = counterAccessor.EventArgs;
      counterReader = counterAccessor.GetCompiledValueReader();
      this.DataObj = item;
      if(item != null)
      {
        item.PropertyChanged += this.OnDataObjPropertyChanged;
      }
    }

    public TData DataObj { get; private set; }

    internal sealed override int? UsageCounter => this.counterReader(this.DataObj);

    public override void Dispose()
    {
      if(this.DataObj != null)
        this.DataObj.PropertyChanged -= this.OnDataObjPropertyChanged;
      this.DataObj = null;

      base.Dispose();
    }

    private void OnDataObjPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Matches either the cached event-args instance itself or any args with the same property
      // name, so notifications raised with fresh args still count.
      if(ReferenceEquals(e, this.counterPCEA) || e.PropertyName == this.counterPCEA.PropertyName)
      {
        this.NotifyUsageCounterChanged();
      }
    }
  }
}
