/*
 * Delegates and interfaces of the binders in this folder (object binder, many-to-many binders and
 * tables, tree node templates, image fitting, HTML conversion).
 */
using System;
using System.Windows.Media;

namespace SolriNix.WPF.Controls
{
    public delegate void SourceNeededEventHandler(object sender, SourceNeededEventArgs e);

    public delegate void IntermediateRemovedEventHandler<TIntermediate>(object sender, IntermediateRemovedEventArgs<TIntermediate> e);

    /// <summary>
    /// Paints at the given measure; rotated tells that the output is turned a quarter turn.
    /// </summary>
    public delegate void MeasuredPaintHandler(DrawingContext context, decimal measure, bool rotated);

    public interface IGenericObjectBinder
    {
        object Bound { get; }

        void SetBoundNull();
    }

    public interface IManyToManySelectable<out T>
    {
        T Target { get; }
    }

    public interface IManyToManySelectable<out TSource, out TTarget, out TIntermediate> : IManyToManySelectable<TTarget>
    {
        TSource Source { get; }

        TIntermediate Intermediate { get; }
    }

    public interface ITreeViewFixedNodeItemTemplateKey
    {
        object TemplateKey { get; }
    }

    /// <summary>
    /// When a cell without a link reports null (implicitly on) instead of false.
    /// </summary>
    [Flags]
    public enum ManyManyImplicitAccess
    {
        Off = 0,
        Disabled = Off,
        EmptyColumn = 1,
        EmptyRow = 2
    }

    public enum EnumConverterSortOrder
    {
        OriginalEnumOrder,
        Sorted,
        NiceNameInsertOrder
    }

    public enum ScaleFitRotation
    {
        None,
        Clockwise,
        CounterClockwise
    }

    public enum OutputControl
    {
        Viewer,
        RichTextBox,
        ReadOnlyRichTextBox
    }

    public class HtmlPreprocessorEventArgs : EventArgs
    {
        public string Html { get; set; }
    }
}
