/*
 * Keeps a search's list of user conditions and serves it through IFolderContentSearch. Enabled
 * conditions become filter expressions appended after the subclass's own, are described as text,
 * and are saved to or restored from XML "condition" elements. Removing a condition, or changing a
 * property through ChangePropertyWithReload, starts a new search on the owning
 * FolderTreeController. Subclasses supply the base filters, condition creation from a key, header
 * and details text, and their own extra state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Input;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using File = SolriNix.DoublePics.StoreModel.File;


namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
  public abstract partial class FolderContentSearchWithConditions : PureNotifyPropertyChangedBase, IFolderContentSearch, IDisposable
  {
    [NotNull]
    public ObservableCollection<ConditionBase> Conditions { get; } = new ObservableCollection<ConditionBase>();
    private readonly DirectCommand removeConditionCommand;

    protected FolderContentSearchWithConditions([NotNull] FolderTreeController owner)
    {
      this.Owner = owner;

      // The command can always run. Each removal starts a new search right away, even when cb was
      // not in the list.
      this.removeConditionCommand = DirectCommand.Create((ConditionBase cb) =>
      {
        this.Conditions.Remove(cb);
        this.Owner.StartFolderContentSearch();
      },(ConditionBase cb)=> true);
    }

    public ICommand ResetCommand => new DirectCommand(() =>
    {
      // Reset runs inside the owner's bulk-update scope, which is disposed when the reset returns
      // or throws.
      using(this.Owner.StartSearchFilterBulkUpdate())
      {
        this.Reset();
      }
    });

    public ICommand RemoveConditionCommand => this.removeConditionCommand;

    public FolderTreeController Owner { get; private set; }

    IEnumerable<Expression<Func<DoublePicsEntities, StoreModel.File, bool>>> IFolderContentSearch.EnumerateFilterExpressions()
    {
      var result = this.Conditions.Where(condition => condition.IsEnabled)
                       .Select(condition => condition.BuildFilter());
      // The subclass's base filters come first, then one filter per enabled condition in list
      // order; disabled conditions add nothing.
      return this.BuildFilterExpression2().Concat(result);
    }

    void IFolderContentSearch.Disconnect()
    {
      this.Disconnect();
    }

    void IFolderContentSearch.Describe(StringBuilder sb)
    {
      this.DescribeHeader(sb);
      foreach(var condition in this.Conditions)
      {
        if(!condition.IsEnabled)
          continue;
        // Describe may set the flag when its own text already expresses the negation. The
        // "[NOT/INV] " prefix is added only otherwise, so a negation is never stated twice.
        bool isAlreadyDescribingNegativity = false;
        var txt = condition.Describe(ref isAlreadyDescribingNegativity);
        if(condition.Negate && !isAlreadyDescribingNegativity)
          sb.Append("[NOT/INV] ");
        sb.AppendLine(txt);
      }
      this.DescribeDetails(sb);
    }

    void IFolderContentSearch.CaptureState(XElement storage)
    {
      foreach(var condition in this.Conditions)
      {
        // Each element stores key, enabled and negate, and the condition writes its own data into
        // the same element. Subclass state is added to storage after all conditions.
        var ce = new XElement("condition"
                              , new XAttribute("key", condition.Key)
                              , new XAttribute("enabled", condition.IsEnabled)
                              , new XAttribute("negate", condition.Negate));
        condition.CaptureState(ce);
        storage.Add(ce);
      }
      this.CaptureState(storage);
    }

    void IFolderContentSearch.ApplyCapturedState(XElement storage)
    {
      // Restoring replaces the current list instead of merging, and keeps the saved order. A
      // missing key attribute throws NullReferenceException, and a missing enabled or negate
      // attribute throws on the bool cast.
      this.Conditions.Clear();
      foreach(var itemSource in storage.Elements("condition"))
      {
        var key = itemSource.Attribute("key").Value;
        var enabled = (bool) itemSource.Attribute("enabled");
        var negate = (bool) itemSource.Attribute("negate");

        var condition = this.CreateConditionFromKeyFromString(key);
        condition.IsEnabled = enabled;
        condition.Negate = negate;
        condition.ApplyCapturedState(itemSource);
        this.Conditions.Add(condition);
      }
      this.ApplyCapturedState(storage);
    }

    protected abstract void DoReset();

    public void Reset()
    {
      // Off the UI thread the clear is posted to the dispatcher, so DoReset runs before the
      // conditions are actually cleared. On the UI thread, or with no dispatcher, the list is
      // cleared at once.
      if(this.Owner.AppState.Dispatcher?.CheckAccess() == false)
        this.Owner.AppState.Dispatcher.BeginInvoke(new Action(this.Conditions.Clear));
      else
      {
        this.Conditions.Clear();
      }
      this.DoReset();
    }

    public virtual void Dispose()
    {
      // Once Owner is null, ChangePropertyWithReload still stores and notifies changes but no
      // longer starts a search.
      this.Owner = null;
      this.Conditions.Clear();
    }

    protected static bool ChangePropertyWithReload<TValue, TCaller>(TCaller caller
                                                                    , ref TValue field
                                                                    , TValue value
                                                                    , PropCache<TCaller, TValue> property)
        where TCaller : FolderContentSearchWithConditions
    {
      // A search starts only when the value actually changed, so setting an equal value costs
      // nothing; the return value says whether it changed.
      if(!caller.ChangeAndNotify(ref field, value, property))
        return false;

      caller.Owner?.StartFolderContentSearch();
      return true;
    }

    protected static bool ChangePropertyWithReload<TValue, TCaller>(TCaller caller, ref TValue field, TValue value, Expression<Func<TCaller, TValue>> lambda)
      where TCaller : FolderContentSearchWithConditions
    {
      if(!caller.ChangeAndNotify(ref field, value, lambda))
        return false;

      caller.Owner?.StartFolderContentSearch();
      return true;
    }

    protected virtual IEnumerable<Expression<Func<File, bool>>> BuildFilterExpression()
    {
      // The default throws; its message requires a subclass to override either this method or
      // BuildFilterExpression2.
      throw new NotImplementedException($"Either {nameof(this.BuildFilterExpression)} or {nameof(this.BuildFilterExpression2)} has to be overridden!");
    }

    /// <summary>
    /// Must return a new condition for a key written by CaptureState; ApplyCapturedState then sets
    /// its flags and state.
    /// </summary>
    [NotNull]
    protected abstract ConditionBase CreateConditionFromKeyFromString([NotNull] string keyString);

    protected abstract void DescribeHeader([NotNull] StringBuilder sb);

    protected abstract void DescribeDetails([NotNull] StringBuilder sb);

    protected abstract void Disconnect();

    protected abstract void CaptureState([NotNull] XElement storage);

    protected abstract void ApplyCapturedState([NotNull] XElement storage);
  }
}
