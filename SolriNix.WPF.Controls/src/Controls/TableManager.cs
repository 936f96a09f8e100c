/*
 * Shows a many-to-many relation as a grid of check cells. Its first column holds the row objects,
 * and each column object gets one cell column. Each cell reads and writes the association
 * collections on both sides, while a ColumnController per column watches that column's collection
 * view and refreshes the affected cells. Any add or remove in the rows or columns collections
 * throws the whole table away and builds it again. The implicit-access mode can show an unlinked
 * cell as indeterminate when its column or row has no links at all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows.Data;
using SolriNix.Common;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.WPF.Controls
{
  internal sealed class TableManager<TX, TY> : ManyManyTableBuilder where TX : class where TY : class
  {
    [NotNull]
    private readonly ObservableCollection<TY> rows;

    [NotNull]
    private readonly Func<TY, ICollection<TX>> manyManySelector;

    [NotNull]
    private readonly ObservableCollection<TX> columns;

    [NotNull]
    private readonly Func<TX, ICollection<TY>> verificationSelector;

    /// <summary>
    /// Flags that decide when an unlinked cell reports null instead of false.
    /// </summary>
    private readonly ManyManyImplicitAccess implicitMode;

    /// <summary>
    /// Controllers of the table now shown, keyed by column object; null once detached.
    /// </summary>
    private Dictionary<TX, ColumnController> columnControllers;

    public TableManager([NotNull] ObservableCollection<TY> rows, [NotNull] Func<TY, ICollection<TX>> manyManySelector, [NotNull] ObservableCollection<TX> columns, [NotNull] Func<TX, ICollection<TY>> verificationSelector, ManyManyImplicitAccess implicitMode)
      : base(null)
    {
      this.rows = rows;
      this.manyManySelector = manyManySelector;
      this.columns = columns;
      this.verificationSelector = verificationSelector;
      this.implicitMode = implicitMode;
      XAxisName = typeof(TX).Name;
      YAxisName = typeof(TY).Name;

      DataObj = CreateTable();

      // Subscribed only after the first table exists, so a change rebuilds a complete grid.
      columns.CollectionChanged += SourceCollectionChanged;
      rows.CollectionChanged += SourceCollectionChanged;
    }

    protected override void Dispose(bool disposing)
    {
      columns.CollectionChanged -= SourceCollectionChanged;
      rows.CollectionChanged -= SourceCollectionChanged;

      DetachHelperObjects();

      if (DataObj != null)
        DataObj.Columns.Clear();

      base.Dispose(disposing);
    }

    protected override void OnDataObjChanging(ManyManyTable newValue)
    {
      if (DataObj != null && !ReferenceEquals(DataObj, newValue))
        DetachHelperObjects();
    }

    /// <summary>
    /// Clearing DataObj first lets OnDataObjChanging detach the old controllers while the field
    /// still holds them; CreateTable then replaces the field before the new table is assigned.
    /// </summary>
    private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      DataObj = null;
      DataObj = CreateTable();
    }

    /// <summary>
    /// With 3 column objects the table gets "Y" plus col0 to col2, and each row array has 4 slots:
    /// the row object and then one cell per controller. A repeated column object makes the
    /// dictionary Add throw.
    /// </summary>
    private ManyManyTable CreateTable()
    {
      var table = new ManyManyTable(this);
      columnControllers = new Dictionary<TX, ColumnController>(columns.Count);

      // Schema and row loading are each bracketed in begin and end calls so the table is only
      // updated once each stage is done; finally keeps them paired when an Add throws.
      table.BeginInit();
      try
      {
        table.Columns.Add("Y", typeof(TY));
        for (int i = 0; i < columns.Count; i++)
        {
          TX x = columns[i];
          var dataColumn = new DataColumnForEntity(x)
          {
            ColumnName = "col" + i,
            DataType = typeof(ManyManyTableCell),
            Caption = x.ToString()
          };
          table.Columns.Add(dataColumn);
          columnControllers.Add(x, new ColumnController(this, x));
        }
      }
      finally
      {
        table.EndInit();
      }

      table.BeginLoadData();
      try
      {
        foreach (TY y in rows)
        {
          object[] row = new object[table.Columns.Count];
          row[0] = y;
          int k = 0;
          foreach (ColumnController cc in columnControllers.Values)
            row[++k] = cc.CreateCell(y);

          table.Rows.Add(row);
        }
      }
      finally
      {
        table.EndLoadData();
      }

      return table;
    }

    private void DetachHelperObjects()
    {
      if (columnControllers == null)
        return;
      foreach (ColumnController cc in columnControllers.Values)
        cc.Detach();
      columnControllers.Clear();
      columnControllers = null;
    }

    /// <summary>
    /// One per column object. It owns that column's cells, keyed by row object, and edits the
    /// column-side association collection.
    /// </summary>
    private sealed class ColumnController
    {
      [NotNull]
      private readonly TX x;

      [NotNull]
      private readonly Dictionary<TY, Cell> cells;

      [NotNull]
      private readonly ICollection<TY> manymany;

      [NotNull]
      private readonly ICollectionView manymanyView;

      public ColumnController(TableManager<TX, TY> owner, TX x)
      {
        Owner = owner;
        this.x = x;

        cells = new Dictionary<TY, Cell>(owner.rows.Count);

        manymany = owner.verificationSelector.Invoke(x);
        manymanyView = CollectionViewSource.GetDefaultView(manymany);
        // Listening to the default view reports link changes made anywhere, not just through this
        // grid.
        manymanyView.CollectionChanged += ManymanyOnAssociationChanged;
      }

      [NotNull]
      internal TableManager<TX, TY> Owner { get; private set; }

      [NotNull]
      internal TX X
      {
        get { return x; }
      }

      [NotNull]
      public Cell CreateCell([NotNull] TY y)
      {
        var cell = new Cell(this, y);
        cells.Add(y, cell);
        return cell;
      }

      /// <summary>
      /// For example, in EmptyColumn mode a column with no links gives null, and every unlinked
      /// cell in it shows as indeterminate; any link in the column gives false. With both flags
      /// set, the row must be empty too.
      /// </summary>
      public bool? IsImplicitlySet([NotNull] TY y)
      {
        if (Owner.implicitMode == ManyManyImplicitAccess.Off)
          return false;

        if (Owner.implicitMode.HasFlag(ManyManyImplicitAccess.EmptyColumn))
          if (manymany.Count > 0)
            return false;

        if (Owner.implicitMode.HasFlag(ManyManyImplicitAccess.EmptyRow))
          if (Owner.manyManySelector.Invoke(y).Count > 0)
            return false;

        return null;
      }

      public bool IsSet([NotNull] TY y)
      {
        // The row side is taken as the result, and the column side is asserted to agree, so both
        // collections are expected to mirror each other.
        bool byVerificationCollection = Owner.manyManySelector.Invoke(y).Contains(x);
        Trace.Assert(manymany.Contains(y) == byVerificationCollection);
        return byVerificationCollection;
      }

      public void Set([NotNull] TY y)
      {
        // Only the column side is edited; the assertion checks that the row side followed.
        manymany.Add(y);
        Trace.Assert(Owner.manyManySelector.Invoke(y).Contains(x));
      }

      public void UnSet([NotNull] TY y)
      {
        manymany.Remove(y);
        Trace.Assert(!Owner.manyManySelector.Invoke(y).Contains(x));
      }

      public void Detach()
      {
        manymanyView.CollectionChanged -= ManymanyOnAssociationChanged;
        cells.Clear();
        // A null Owner marks the cells as dead; IsChecked then logs a warning and returns false.
        Owner = null;
      }

      /// <summary>
      /// An implicit state depends on the whole column or row being empty, so one changed link can
      /// alter every cell in this column (EmptyColumn) or in this row across all columns
      /// (EmptyRow).
      /// </summary>
      public void ForceAxisRescan(TY y)
      {
        if (Owner.implicitMode.HasFlag(ManyManyImplicitAccess.EmptyColumn))
          foreach (Cell cell in cells.Values)
            cell.TriggerReload();

        if (Owner.implicitMode.HasFlag(ManyManyImplicitAccess.EmptyRow))
          foreach (ColumnController cc in Owner.columnControllers.Values)
            cc.cells[y].TriggerReload();
      }

      /// <summary>
      /// Add reports NewItems, Remove reports OldItems, Replace reports both, and Reset rescans
      /// every row. A changed item that is not a row of this table makes the cell lookup throw.
      /// </summary>
      private void ManymanyOnAssociationChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
        IEnumerable<TY> changedYs;
        if (e.Action != NotifyCollectionChangedAction.Reset)
        {
          if (e.NewItems == null || e.OldItems == null)
            changedYs = (e.OldItems ?? e.NewItems).Cast<TY>();
          else
            changedYs = e.NewItems.Cast<TY>().Union(e.OldItems.Cast<TY>());
        }
        else
        {
          changedYs = cells.Keys;
        }

        foreach (TY y in changedYs)
          cells[y].ForceAxisRescan();
      }
    }

    private sealed class Cell : ManyManyTableCell
    {
      [NotNull]
      private readonly ColumnController x;

      [NotNull]
      private readonly TY y;

      public Cell([NotNull] ColumnController x, [NotNull] TY y)
      {
        this.x = x;
        this.y = y;
      }

      [CanBeNull]
      public override bool? IsChecked
      {
        // A real link gives true. In Off mode anything else gives false, and otherwise the
        // implicit rule may return false or null.
        get
        {
          if (x.Owner == null)
          {
            Logger.Warn("query dead cell {0} / {1}", EntityX, EntityY);
            return false;
          }

          bool isSet = IsSet();

          if (isSet || x.Owner.implicitMode == ManyManyImplicitAccess.Off)
            return isSet;

          return x.IsImplicitlySet(y);
        }

        [NotNull]
        set
        {
          // Null is rejected, so the indeterminate state can be shown but never set.
          if (!value.HasValue)
            throw new ArgumentNullException("value");

          // Setting true on a cell that is only implicitly on still passes, because IsSet is
          // false, and creates a real link.
          if (value == IsSet())
            return;

          if (value == true)
            x.Set(y);
          else
            x.UnSet(y);

          TriggerReload();
        }
      }

      public override object EntityX
      {
        get { return x.X; }
      }

      public override object EntityY
      {
        get { return y; }
      }

      internal override void ForceAxisRescan()
      {
        x.ForceAxisRescan(y);
        TriggerReload();
      }

      private bool IsSet()
      {
        return x.IsSet(y);
      }
    }
  }
}
