/*
 * Keeps a source's link records in step with the targets the user selects, working on the raw
 * collection of link objects, each of which names one source and one target. RetrieveSourceColl
 * takes that collection, checks that every link shares one source and builds targetCache from each
 * target to its link. Selecting a target then creates a link for currentSource and adds it to both
 * the cache and the collection. Deselecting removes it from both and raises IntermediateRemoved so
 * handlers can delete the record. currentSource follows the Source property, and clearing Source
 * drops the cache so that the next add raises SourceNeeded first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Objects.DataClasses;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using SolriNix.Common;
using JetBrains.Annotations;

namespace SolriNix.WPF.Controls
{
  /// <summary>
  ///   Management von N:M Beziehungen (mit Rohform-Liste für Intermediates!)
  /// </summary>
  public abstract class ManyToManyRelationShipBinder<TSource, TTarget, TIntermediate> : ManyToManyRelationShipBinder<TTarget>
    where TSource : class
    where TTarget : class
    where TIntermediate : class
  {
    /// <summary>
    /// Raised by AddToSourceColl while no cache exists, carrying the DataContext, so that a handler
    /// up the tree can supply a source before the link is made.
    /// </summary>
    public static readonly RoutedEvent SourceNeededEvent = EventManager.RegisterRoutedEvent("SourceNeeded", RoutingStrategy.Bubble, typeof(SourceNeededEventHandler), typeof(ManyToManyRelationShipBinder<TSource, TTarget, TIntermediate>));
    public static readonly RoutedEvent IntermediateRemovedEvent = EventManager.RegisterRoutedEvent("IntermediateRemoved", RoutingStrategy.Bubble, typeof(IntermediateRemovedEventHandler<TIntermediate>), typeof(ManyToManyRelationShipBinder<TSource, TTarget, TIntermediate>));
    /// <summary>
    /// Raw link collection handed to RetrieveSourceColl; adds and removes go straight into it.
    /// </summary>
    private ICollection<TIntermediate> intermediateColl;
    /// <summary>
    /// One entry per selected target, pointing to its link record; null until a collection is read
    /// or after Source is cleared.
    /// </summary>
    private IDictionary<TTarget, TIntermediate> targetCache;
    private TSource currentSource;

    public event SourceNeededEventHandler SourceNeeded
    {
      add { AddHandler(SourceNeededEvent, value); }
      remove { RemoveHandler(SourceNeededEvent, value); }
    }

    public event IntermediateRemovedEventHandler<TIntermediate> IntermediateRemoved
    {
      add { AddHandler(IntermediateRemovedEvent, value); }
      remove { RemoveHandler(IntermediateRemovedEvent, value); }
    }

    /// <summary>
    /// A null collection yields null and leaves the cache as it was. For links whose sources are A,
    /// A and B, Distinct by source counts 2 and the call throws; an empty collection counts 0 and
    /// passes.
    /// </summary>
    protected internal override ICollection<TTarget> RetrieveSourceColl(object value)
    {
      intermediateColl = (ICollection<TIntermediate>)value;
      if (intermediateColl == null)
        return null;

      if (intermediateColl.Distinct(
            (im1, im2) => GetSourceFromIntermediate(im1) == GetSourceFromIntermediate(im2),
            im => GetSourceFromIntermediate(im).GetHashCode()).Count() > 1)
        throw new InvalidOperationException("different sources!");

      // The HashSet constructor enumerates the lazy iterator at once, so the cache is full on
      // return. A target named by two links makes Dictionary.Add throw.
      targetCache = new Dictionary<TTarget, TIntermediate>(intermediateColl.Count);
      return new HashSet<TTarget>(GetTargetsFromIntermediateAndFillDictionary());
    }

    [NotNull]
    private IEnumerable<TTarget> GetTargetsFromIntermediateAndFillDictionary()
    {
      foreach (TIntermediate im in intermediateColl)
      {
        TTarget target = GetTargetFromIntermediate(im);
        targetCache.Add(target, im);
        yield return target;
      }
    }

    protected internal override void RefreshSelectedState()
    {
      base.RefreshSelectedState();
      // Without a source there is nothing to link to, so the cache is dropped and the next add
      // asks for a source again.
      if (Source == null)
        targetCache = null;
    }

    protected internal override void AddToSourceColl(TTarget data)
    {
      if (targetCache == null)
      {
        // If the cache is still null after the handlers ran, the selection is dropped without
        // creating a link.
        var e = new SourceNeededEventArgs(SourceNeededEvent, DataContext);
        RaiseEvent(e);
        if (!e.Handled)
          DebuggerTools.Break("SourceNeededEvent is not handled!");

        if (targetCache == null)
          return;
      }

      TIntermediate im = CreateAndInitializeNewIntermediate(currentSource, data);
      // The cache is updated before the collection, so a target that is already linked throws here
      // and leaves the collection unchanged.
      targetCache.Add(data, im);
      intermediateColl.Add(im);
      base.AddToSourceColl(data);
    }

    protected internal override void RemoveFromSourceColl(TTarget data)
    {
      // Throws KeyNotFoundException for a target that has no cached link.
      TIntermediate im = targetCache[data];
      RemoveFromSourceColl(data, im);
    }

    /// <summary>
    /// The link leaves the collection and the cache before the event is raised. An unhandled event
    /// is let through only when the link is an EntityObject already in the Detached state;
    /// otherwise DebuggerTools.Break is called.
    /// </summary>
    protected virtual void RemoveFromSourceColl(TTarget data, TIntermediate intermediate)
    {
      intermediateColl.Remove(intermediate);
      targetCache.Remove(data);
      base.RemoveFromSourceColl(data);

      var e = new IntermediateRemovedEventArgs<TIntermediate>(IntermediateRemovedEvent, intermediate);
      RaiseEvent(e);
      var entity = intermediate as EntityObject;
      if (!e.Handled)
        if (entity == null || entity.EntityState != EntityState.Detached)
          DebuggerTools.Break("IntermediateRemovedEventHandler not handled!");
    }

    protected internal override Selectable CreateSelectable(TTarget realObj)
    {
      return new SelectableWithIntermediate(realObj, this);
    }

    /// <summary>
    /// Selectable row that also exposes the link record, the current source and the pair of source
    /// and target, for item templates to show link details.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    protected internal sealed class SelectableWithIntermediate : Selectable, IManyToManySelectable<TSource, TTarget, TIntermediate>
    {
      public SelectableWithIntermediate(TTarget data, ManyToManyRelationShipBinder<TTarget> parent)
        : base(data, parent)
      {
      }

      #region IManyToManySelectable

      public new ManyToManyRelationShipBinder<TSource, TTarget, TIntermediate> Parent
      {
        get { return (ManyToManyRelationShipBinder<TSource, TTarget, TIntermediate>)base.Parent; }
      }

      /// <summary>
      ///   Das verlinkende Objekt
      /// </summary>
      [CanBeNull]
      public TIntermediate Intermediate
      {
        get
        {
          // Only selected targets have a cache entry; asking for one that is not selected would
          // throw in the lookup below.
          if (Selected != true)
            return null;

          return Parent.targetCache[Data];
        }
      }

      [NotNull]
      public TSource Source
      {
        get { return Parent.currentSource; }
      }

      public Visibility IntermediateVisibility
      {
        get
        {
          if (!Selected.GetValueOrDefault())
            return Visibility.Collapsed;

          return Visibility.Visible;
        }
      }

      [NotNull]
      public string ReferenceName
      {
        get { return typeof(TIntermediate).Name; }
      }

      [NotNull]
      public Tuple<TSource, TTarget> CurrentScope
      {
        get { return Tuple.Create(Source, Data); }
      }

      #endregion

      /// <summary>
      /// Cached expressions name the derived properties, so that change notifications can be raised
      /// without string names.
      /// </summary>
      private static readonly Expression<Func<SelectableWithIntermediate, TIntermediate>> intermediateProperty = s => s.Intermediate;
      private static readonly Expression<Func<SelectableWithIntermediate, Visibility>> visibilityProperty = s => s.IntermediateVisibility;
      private static readonly Expression<Func<SelectableWithIntermediate, Tuple<TSource, TTarget>>> currentScopeProperty = s => s.CurrentScope;

      /// <summary>
      /// Intermediate, IntermediateVisibility and CurrentScope all depend on the selection state,
      /// so they are announced again each time it changes.
      /// </summary>
      internal override void InvalidateSelectedState()
      {
        base.InvalidateSelectedState();
        this.OnPropertyChanged(intermediateProperty);
        this.OnPropertyChanged(visibilityProperty);
        this.OnPropertyChanged(currentScopeProperty);
      }
    }

    protected abstract TSource GetSourceFromIntermediate(TIntermediate intermediate);

    protected abstract TTarget GetTargetFromIntermediate(TIntermediate intermediate);

    protected abstract TIntermediate CreateAndInitializeNewIntermediate(TSource source, TTarget target);

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      // Captured before the base runs, so that work the base starts on this change already sees
      // the new source; a value that is not a TSource gives null.
      if (ReferenceEquals(e.Property, SourceProperty))
        currentSource = e.NewValue as TSource;
      base.OnPropertyChanged(e);
    }

    protected ManyToManyRelationShipBinder()
    {
    }
  }
}
