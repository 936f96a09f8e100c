/*
 * Base node for the folder tree view: its display text is a View wrapper around the node, its icon
 * comes from the subclass, and ApplySortOrder reorders the children recursively using the sort
 * supplied by the node's FolderTreeSnapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using ICSharpCode.TreeView;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState
{
  [CLSCompliant(false)]
  public abstract class FolderTreeItem : SharpTreeNode, INotifyPropertyChangedEventHandlerAccess
  {
    public sealed class View
    {
      internal View(FolderTreeItem data)
      {
        Data = data;
      }

      public FolderTreeItem Data { get; }
    };
    public enum NodeIcon { Database, Medium, VirtualRoot, VirtualSub, IntegrationPoint, }

    public override object Text
    {
      get
      {
        // A new wrapper is created on every read.
        return new View(this);
      }
    }

    public override object Icon
    {
      get
      {
        return IconSource;
      }
    }
    
    public abstract bool IsEntireDb { get; }

    protected abstract FolderTreeSnapshot SnapShot { get; }

    protected abstract NodeIcon? IconSource { get; }

    public IEnumerable<FolderInformation> SubFolders
    {
      get
      {
        // Cast throws if a child is not a FolderInformation.
        return Children.Cast<FolderInformation>();
      }
    }

    protected FolderTreeController Controller
    {
      get
      {
        return SnapShot.Owner;
      }
    }

    protected async Task ApplySortOrder()
    {
      // Leaves and nodes without a snapshot stop the recursion here.
      if ((Children.Count == 0) || (SnapShot == null))
      {
        return;
      }
      var newOrder = new List<FolderInformation>(Children.Count);
      newOrder.AddRange(SnapShot.ApplyFolderSort(SubFolders));
      // Children are rebuilt only when the order differs; clearing them drops the selection, so
      // the selected node is remembered and reselected afterwards, and SingleOrDefault throws if
      // several are selected.
      if (!newOrder.SequenceEqual(Children))
      {
        var selected = newOrder.SingleOrDefault(fo => fo.IsSelected);
        Children.Clear();
        Children.AddRange(newOrder);
        if (selected != null)
        {
          selected.IsSelected = true;
        }
      }
      // ensure the events from the IsSelected Property changes are executed before we continue (-> need up to the current event loop step)
      if (IsExpanded || (Parent == null))
      {
        await Dispatcher.Yield(DispatcherPriority.Loaded);
      }
      // Subfolders are sorted concurrently, each by its own snapshot; newOrder holds the children
      // whether or not they were rebuilt.
      await Task.WhenAll(newOrder.Select(sub => sub.ApplySortOrder()));
    }

    PropertyChangedEventHandler INotifyPropertyChangedEventHandlerAccess.InternalExposedEventhandler
    {
      [UsedImplicitly]
      get
      {
        return base.InternalExposedEventhandler;
      }
    }
    protected FolderTreeItem() { }
  }
}
