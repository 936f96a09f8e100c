/*
 * Lays children out as a form grid, filling ColumnCount columns left to right. It wraps to a new
 * row when a row is full, when a child's ForceColumn is already passed, or when a child spans the
 * row. MeasureOverride assigns each child a private Row and Column and measures it unconstrained.
 * It records column widths and row heights in colMaxWidth and rowHeights, then, under a finite
 * width, squeezes or widens the columns so FittedColumn gets its minimum share. ArrangeOverride
 * reuses those arrays and lastMeasurement, so it depends on a prior measure pass; it also links
 * untargeted labels to a focusable neighbour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NLog;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// <para>Smart Column Panel</para>
    /// Handles multiple "columns", where the last column is handled in a special way...
    /// </summary>
    public class SmartColumnPanel : Panel
    {
        /// <summary>
        /// Attached to a child to choose its row as the one that receives extra height when
        /// LastRowFill is on. The first child in Children order carrying it wins; without any, the
        /// last row is used.
        /// </summary>
        public static readonly DependencyProperty UseAsFittedLastRowProperty =
            DependencyProperty.RegisterAttached("UseAsFittedLastRow", typeof(bool), typeof(SmartColumnPanel),
                new FrameworkPropertyMetadata(false) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        /// <summary>
        /// Share of the width left after column spacing that FittedColumn must at least receive
        /// when measured with a finite width; the validation callback accepts only 1 to 99.
        /// </summary>
        public static readonly DependencyProperty FittedColumnMinWidthPercentProperty =
            DependencyProperty.Register("FittedColumnMinWidthPercent", typeof(byte), typeof(SmartColumnPanel),
                new FrameworkPropertyMetadata((byte)67) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true }, ValidateFittedColumnMinWidthPercentValueCallback);

        /// <summary>
        /// Attached to a child to give it a row of its own. It opens a new row whenever the next
        /// free column is past 0, it is measured and arranged across the full width, and the
        /// following child always starts a new row.
        /// </summary>
        public static readonly DependencyProperty SpanEntireRowProperty =
            DependencyProperty.RegisterAttached("SpanEntireRow", typeof(bool), typeof(SmartColumnPanel),
                new FrameworkPropertyMetadata(false) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        /// <summary>
        /// When true, height granted beyond the measured height goes to a single row (see
        /// UseAsFittedLastRow) and the Stretch sharing in ArrangeOverride is skipped.
        /// </summary>
        public static readonly DependencyProperty LastRowFillProperty =
            DependencyProperty.Register("LastRowFill", typeof(bool), typeof(SmartColumnPanel),
                new FrameworkPropertyMetadata(false) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        /// <summary>
        /// Width is the gap between adjacent columns and Height the gap between rows; no gap is
        /// added before the first or after the last.
        /// </summary>
        public static readonly DependencyProperty ItemSpacingProperty =
            DependencyProperty.Register("ItemSpacing", typeof(Size), typeof(SmartColumnPanel),
                new FrameworkPropertyMetadata(new Size(4,4)) { AffectsMeasure = true, AffectsArrange = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        /// <summary>
        /// Number of columns; colMaxWidth is sized by it, so FittedColumn and ForceColumn values
        /// are used as indexes into an array of this length.
        /// </summary>
        public static readonly DependencyProperty ColumnCountProperty =
            DependencyProperty.Register("ColumnCount", typeof(int), typeof(SmartColumnPanel),
                new FrameworkPropertyMetadata(2) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        /// <summary>
        /// Index of the column that absorbs width changes: it gets its minimum share while
        /// measuring and the whole width difference while arranging.
        /// </summary>
        public static readonly DependencyProperty FittedColumnProperty =
            DependencyProperty.Register("FittedColumn", typeof(int), typeof(SmartColumnPanel), 
                new FrameworkPropertyMetadata(1) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        /// <summary>
        /// Attached to a child to request a column. When the next free column is already beyond it,
        /// a new row starts and the child is placed at that column. Null means normal flow.
        /// </summary>
        public static readonly DependencyProperty ForceColumnProperty =
            DependencyProperty.RegisterAttached("ForceColumn", typeof(int?), typeof(SmartColumnPanel), 
                new FrameworkPropertyMetadata((PropertyChangedCallback)null) { AffectsArrange = true, AffectsMeasure = true, AffectsParentArrange = true, AffectsParentMeasure = true });

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        static SmartColumnPanel()
        {
            // Enable controlling the appearance of this panel through styles:
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SmartColumnPanel), new FrameworkPropertyMetadata(typeof(SmartColumnPanel)));
            // Set default Stacking to Top to avoid accidental Stretching of elements in SmartColumnPanels
            VerticalAlignmentProperty.OverrideMetadata(typeof(SmartColumnPanel), new FrameworkPropertyMetadata(VerticalAlignment.Top));
        }

        #region Public Properties

        public bool LastRowFill
        {
            get { return (bool) GetValue(LastRowFillProperty); }
            set { SetValue(LastRowFillProperty, value); }
        }

        public byte FittedColumnMinWidthPercent
        {
            get { return (byte) GetValue(FittedColumnMinWidthPercentProperty); }
            set { SetValue(FittedColumnMinWidthPercentProperty, value); }
        }
        
        public Size ItemSpacing
        {
            get { return (Size) GetValue(ItemSpacingProperty); }
            set { this.SetValue(ItemSpacingProperty, value); }
        }

        public int ColumnCount
        {
            get { return (int) GetValue(ColumnCountProperty); }
            set
            {
                SetValue(ColumnCountProperty, value);
                if (ReadLocalValue(FittedColumnProperty) == DependencyProperty.UnsetValue)
                {
                    SetCurrentValue(FittedColumnProperty, value - 1);
                }
            }
        }

        /// <summary>
        /// Number of the column that will be fitted.
        /// </summary>
        public int FittedColumn
        {
            get { return (int) GetValue(FittedColumnProperty); }
            set { SetValue(FittedColumnProperty, value); }
        }

        public bool DebugMessages { get; private set; }
        #endregion

        #region Public (Static) Properties

        [AttachedPropertyBrowsableForChildren]
        public static int? GetForceColumn(DependencyObject obj)
        {
            return (int?) obj.GetValue(ForceColumnProperty);
        }
        public static void SetForceColumn(DependencyObject obj, int? value)
        {
            obj.SetValue(ForceColumnProperty, value);
        }

        [AttachedPropertyBrowsableForChildren]
        public static bool GetSpanEntireRow(DependencyObject obj)
        {
            return (bool)obj.GetValue(SpanEntireRowProperty);
        }
        public static void SetSpanEntireRow(DependencyObject obj, bool value)
        {
            obj.SetValue(SpanEntireRowProperty, value);
        }

        [AttachedPropertyBrowsableForChildren]
        public static bool GetUseAsFittedLastRow(DependencyObject obj)
        {
            return (bool)obj.GetValue(UseAsFittedLastRowProperty);
        }
        public static void SetUseAsFittedLastRow(DependencyObject obj, bool value)
        {
            obj.SetValue(UseAsFittedLastRowProperty, value);
        }
        #endregion

        #region Public Methods
        #endregion

        #region Private Variables
        /// <summary>
        /// Because we must calculate MeasureOverride w/o any external size constraint, we store
        /// the last result here. Because WPF's answer to measure is to always use the reply of MeasureOverride. 
        /// When our desired size is much larger than what was allocated to it, it will re-do the numbers even when the input has not 
        /// changed at all, but puts the MeasureOverride result as the FinalSize right away. We store the last measurement here, so that we
        /// can check if these randomly occurring finalsize from WPF deviate from it -- then intervene accordingly.
        /// Ugly, but wow... We are left with no option.
        /// </summary>
        private Size lastMeasurement;
        #endregion

        #region Protected Properties
        #endregion

        #region Private Properties
        #endregion

        #region Protected Methods
        /// <summary>
        /// Content Measurement: 
        /// Attempts the give the available size to the children, beginning with the ones later in line.
        /// </summary>
        /// <param name="availableSize">Total available size for children.</param>
        /// <returns>The size the panel will require within these constraints.</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            // An empty panel asks for no space. ArrangeOverride has a matching early return, which
            // matters because colMaxWidth and rowHeights are not rebuilt on this path.
            if (Children.Count < 1) return new Size(0,0);

            // We want to be as small as possible, but requiring as much as our content needs:
            var presetConstraint = new Size(double.PositiveInfinity, double.PositiveInfinity);

            var nofCols = ColumnCount;
            // since we require it for fitting everything, we must calculate it. Allocate as much space as we need.
            colMaxWidth = new double[nofCols];
            var rowHeightsBuilder = new LinkedList<double>();
            // Starting at row -1 with nextFreeColumn equal to the column count makes the first
            // child's tentative column reach the count, so it opens row 0.
            var row = -1;
            var nextFreeColumn = nofCols;

            var forcedFittedChildren = new List<UIElement>();

            foreach (UIElement child in Children)
            {
                // Each child tentatively takes the column after the previous one; the test below
                // decides whether that starts a new row.
                nextFreeColumn++;

                int? forceTheseChildrenColumn = GetForceColumn(child);
                var spanTheseChildrenAcrossEntireRow = GetSpanEntireRow(child);

                // Example with two columns: children A, B and C land at (row 0, column 0), (0, 1)
                // and (1, 0), because C's tentative column 2 is not below the count.
                if ( (nextFreeColumn >= nofCols) 
                    || (forceTheseChildrenColumn.HasValue && nextFreeColumn > forceTheseChildrenColumn.Value) 
                    || (nextFreeColumn > 0 && spanTheseChildrenAcrossEntireRow)
                    )
                {
                    row ++;
                    rowHeightsBuilder.AddLast(0);
                    // A new row begins at the forced column when one is set, otherwise at column
                    // 0.
                    nextFreeColumn = forceTheseChildrenColumn ?? 0;
                }

                // The assigned cell is stored on the child through the private Row and Column
                // attached properties, which ArrangeOverride and FindLastRowToFillIndex read back.
                SetRow(child, row);
                SetColumn(child, nextFreeColumn);
                if (spanTheseChildrenAcrossEntireRow)
                {
                    forcedFittedChildren.Add(child);
                }
                // Immediately determine panel needs
                try
                {
                    // Infinite space yields each child's natural size; a child that throws is
                    // logged, and its DesiredSize is used as it stands.
                    child.Measure(presetConstraint);
                }
                catch (Exception p_Exception)
                {
                    logger.Error(p_Exception, "Could not measure infinite size of child: {0}", child);
                }
                // A row's height is the tallest child measured into it so far.
                rowHeightsBuilder.Last.Value = Math.Max(rowHeightsBuilder.Last.Value, child.DesiredSize.Height);

                if (!spanTheseChildrenAcrossEntireRow)
                {
                    // Normal column allocation: the max width of the current child goes into the list, if that child is wider than all other children
                    MathMax(ref colMaxWidth[nextFreeColumn], child.DesiredSize.Width);
                }
                else
                {
                    // custom handling:
                    // We set the column index out of bounds, so the next child starts a new row.
                    nextFreeColumn = 2147483646;
                }
            }

            // We want this panel to occupy the sum of all the col widths and row heights
            rowHeights = new double[rowHeightsBuilder.Count];
            // At this point both arrays hold natural sizes; the branch below adjusts them in
            // place, and ArrangeOverride uses their final state.
            rowHeightsBuilder.CopyTo(rowHeights, 0);
            // but if colMaxWidth.Sum() is smaller than the widest (forced) fitted child - the columns are extended to fit it.
            var desiredWidth = colMaxWidth.Sum() + ItemSpacing.Width * (nofCols - 1);
            // Max over nullable widths returns null instead of throwing when no child spans a row,
            // which the ?? 0 covers.
            MathMax(ref desiredWidth, forcedFittedChildren.Max(e => (double?)e.DesiredSize.Width) ?? 0);


            // get item widths, based on total width
            // here is the vector-field 
            // the last element, "Fill" must fill remaining width
            if (availableSize.Width < double.PositiveInfinity)
            {
                // Example: available width 400, spacing 4 and two columns leave 396 to share, and
                // the default 67 percent sets the fitted minimum to 396 * 67 / 100 = 265.32.
                var widthwithoutSpacing = availableSize.Width - (ItemSpacing.Width*(nofCols - 1));
                var fitMinWidth = widthwithoutSpacing*FittedColumnMinWidthPercent/100;
                var fittedColumnIdx = FittedColumn;

                // Columns are reshaped only when the natural layout is too wide or the fitted
                // column is below its minimum; otherwise the natural widths stand.
                if (desiredWidth > availableSize.Width || colMaxWidth[fittedColumnIdx] < fitMinWidth)
                {
                    // With no positive width left after spacing, the natural widths and desired
                    // width are kept.
                    if (widthwithoutSpacing > 0)
                    {
                        colMaxWidth[fittedColumnIdx] = fitMinWidth;
                        // we always have an element that is supposed to be adjusted to fill the remaining space
                        // 1) allocate minimum
                        var remaining = widthwithoutSpacing - colMaxWidth[fittedColumnIdx];
                        var sumOfColsWithoutFittedOnes = colMaxWidth.Where((value, index) => index != fittedColumnIdx).Sum();
                        // Continuing the example, 396 - 265.32 leaves 130.68; if the other column
                        // needs 200, it is scaled by 130.68 / 200 = 0.6534, so the other columns
                        // exactly fill the remainder.
                        if (sumOfColsWithoutFittedOnes > remaining)
                        {
                            // cannot fit into available space -> resize them
                            var scale = remaining/sumOfColsWithoutFittedOnes;
                            for (var i = 0; i < colMaxWidth.Length; i++)
                            {
                                if (i != fittedColumnIdx)
                                {
                                    colMaxWidth[i] = colMaxWidth[i]*scale;
                                }
                            }
                        }
                        else
                        {
                        // If the other column needs only 100, the fitted column also takes the
                        // leftover 30.68 and ends at 296, so the columns add up to the width
                        // without spacing.
                        colMaxWidth[fittedColumnIdx] += remaining - sumOfColsWithoutFittedOnes;
                        }

                        // Second pass: children are re-measured at their final column width so
                        // that wrapping content can report a taller height. Row heights only grow
                        // here and never drop below the first pass.
                        foreach (UIElement child in Children)
                        {
                            var rowindex = GetRow(child);
                            if (GetSpanEntireRow(child))
                            {
                                // A spanning child may use the whole available width, regardless
                                // of columns.
                                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                            }
                            else
                            {
                                var colindex = GetColumn(child);
                                child.Measure(new Size(colMaxWidth[colindex], double.PositiveInfinity));
                            }
                            MathMax(ref rowHeights[rowindex], child.DesiredSize.Height);
                        }

                        // After reshaping, the panel requests exactly the width it was offered.
                        desiredWidth = availableSize.Width;
                    }
                }
            }
            // Height is the sum of the rows plus one vertical gap between each pair of rows.
            var desiredHeight = rowHeights.Sum() + (rowHeights.Length - 1) * (ItemSpacing.Height);

            // Stored so that ArrangeOverride can compare the final size against it when handing
            // out extra or missing space.
            lastMeasurement = new Size(desiredWidth, desiredHeight);
            return lastMeasurement;
        }

        /// <summary>
        /// Arrangement of children in final size. 
        /// Arranges the children as they have been measured, but when the final width is larger than the total children DesiredSize, 
        /// the last column will be stretched.
        /// </summary>
        /// <param name="finalSize">Allocated size for the panel.</param>
        /// <returns>Actual size of all children.</returns>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // With no children, the arrays from an earlier measure are not touched.
            if (Children.Count < 1)
            {
                return finalSize;
            }

            // Sort children into columns:
            var children = new UIElement[colMaxWidth.Length, rowHeights.Length];
            // Builds a column-by-row lookup so label targeting can find the children to a label's
            // right in the same row.
            foreach (UIElement child in Children)
            {
                var col = GetColumn(child);
                var rw = GetRow(child);
                children[col, rw] = child;
            }
            // Get final column widths
            var arrangedColMaxWidth = colMaxWidth.ToArray();
            // The gap between the final and measured widths, positive or negative, goes to the
            // fitted column alone; other columns keep their measured widths.
            var lastRowSpace = finalSize.Width - lastMeasurement.Width;
            arrangedColMaxWidth[FittedColumn] += lastRowSpace;

            // Get final row heights
            var arrangedRowHeights = rowHeights.ToArray();
            // Only surplus height is handed out; when the final height is smaller than measured,
            // rows keep their measured heights.
            if (LastRowFill)
            {
                lastRowSpace = finalSize.Height - lastMeasurement.Height;
                if (lastRowSpace > 0)
                {
                    var lastRowIndex = FindLastRowToFillIndex();
                    arrangedRowHeights[lastRowIndex] += lastRowSpace;
                }
            }

            // arrange rows
            if ((VerticalAlignment == VerticalAlignment.Stretch) && !LastRowFill)
            {
                // only if no last row fill, since otherwise this panel would need to know about the parent and then it would get quite messy :(
                var rowHeightPerRow = (finalSize.Height - ItemSpacing.Height * (arrangedRowHeights.Length - 1)) / arrangedRowHeights.Length;
                // Each row is raised to at least an equal share of the final height minus gaps;
                // for example, height 100, three rows and gap 4 give (100 - 8) / 3 ≈ 30.67. The
                // static constructor defaults VerticalAlignment to Top, so this applies only when
                // Stretch is set explicitly or by a style.
                for (var i = 0; i < arrangedRowHeights.Length; i++)
                {
                    MathMax(ref arrangedRowHeights[i], rowHeightPerRow);
                }
            }


            // Stack them with ItemSpacing in between them
            var x = 0.0;
            // Column x offsets are running sums of the arranged widths, with one horizontal gap
            // after each column.
            var cols = new double[arrangedColMaxWidth.Length];
            for (var i = 0; i < cols.Length; i++)
            {
                cols[i] = x;
                x += arrangedColMaxWidth[i] + ItemSpacing.Width;
            }

            var ypos = 0.0;
            var rows = new double[arrangedRowHeights.Length];
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i] = ypos;
                ypos += arrangedRowHeights[i] + ItemSpacing.Height;
            }

            // Special: a label without target is linked to the next focusable control in this row, if possible.
            foreach (UIElement child in Children)
            {
                var row = GetRow(child);
                var col = GetColumn(child);
                var forceFitToEntireRow = GetSpanEntireRow(child);

                // A label without a Target is pointed at the first focusable child to its right in
                // the same row. The assignment stays, so later arrange passes skip that label.
                var childAsLabel = child as Label;
                if (childAsLabel != null && childAsLabel.Target == null)
                {
                    for (var pi = (col + 1); pi < arrangedColMaxWidth.Length; pi++)
                    {
                        var targetCandidate = children[pi, row];
                        if (targetCandidate != null && targetCandidate.Focusable)
                        {
                            childAsLabel.Target = targetCandidate;
                            break;
                        }
                    }
                }

                // A spanning child gets the full final width, starting from its column's x offset;
                // other children get their column's arranged width. Every child gets its row's
                // arranged height.
                var width = forceFitToEntireRow ? finalSize.Width : arrangedColMaxWidth[col];
                var rect = new Rect(new Point(cols[col], rows[row]), new Size(width, arrangedRowHeights[row]));
                try
                {
                    // arrange these elements with at least the size that they want
                    child.Arrange(rect);
                }
                catch (Exception p_Exception)
                {
                    logger.Error(p_Exception, "Could not arrange child: {0}", child);
                }
            }
            // The reported height is the bottom of the last row, dropping the trailing gap the row
            // loop added; the width is returned as given.
            var desiredSize = new Size(finalSize.Width, (ypos - ItemSpacing.Height)); 
            return desiredSize;
        }

        /// <summary>
        /// Raises refValue to compareValue when the latter is larger; used to grow widths and
        /// heights in place.
        /// </summary>
        private static void MathMax(ref double refValue, double compareValue)
        {
            if (compareValue > refValue)
            {
                refValue = compareValue;
            }
        }

        // Using a DependencyProperty as the backing store for Column.  This enables animation, styling, binding, etc...
        private static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached("Column", typeof (int), typeof (SmartColumnPanel),
                                                new PropertyMetadata(0));

        /// <summary>
        /// Only MeasureOverride writes Column and Row, so they reflect the last measure pass.
        /// </summary>
        private static int GetColumn(DependencyObject obj)
        {
            return (int) obj.GetValue(ColumnProperty);
        }

        private static void SetColumn(DependencyObject obj, int value)
        {
            obj.SetValue(ColumnProperty, value);
        }

        // Using a DependencyProperty as the backing store for Row.  This enables animation, styling, binding, etc...
        private static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof (int), typeof (SmartColumnPanel),
                                                new PropertyMetadata(0));

        private static int GetRow(DependencyObject obj)
        {
            return (int) obj.GetValue(RowProperty);
        }

        private static void SetRow(DependencyObject obj, int value)
        {
            obj.SetValue(RowProperty, value);
        }

        /// <summary>
        /// Rejects 0 and anything from 100 up, so the fitted column's minimum is always a proper
        /// fraction of the width.
        /// </summary>
        private static bool ValidateFittedColumnMinWidthPercentValueCallback(object value)
        {
            var v = (byte) value;
            return ((v > 0) && (v < 100));
        }

        #endregion

        #region Private Methods
        #region Logging

        [Conditional("DEBUG")]
        private void DebugMessageMeasureOverridePerChild(int row, int col, UIElement child)
        {
            if (!DebugMessages) return;
        }

        [Conditional("DEBUG")]
        private void DebugMessageMeasureOverrideResult(ref Size availableSize)
        {
            if (DebugMessages) { return; }
        }

        [Conditional("DEBUG")]
        private void DebugMessageArrangeOverrideInit(ref Size finalSize)
        {
            if (!DebugMessages) return;
            if (finalSize.Width < lastMeasurement.Width) return;

            var invertedSpace = finalSize.Height - lastMeasurement.Height;
        }

        [Conditional("DEBUG")]
        private void DebugMessageArrangeOverrideResult(ref Size finalSize, ref Size result)
        {
            if (!DebugMessages) return;

            var invertedResult = result.Height - finalSize.Height;
        }


        /// <summary>
        /// Per-column widths and per-row heights from the last MeasureOverride; null until the
        /// first measure that has children.
        /// </summary>
        private double[] colMaxWidth;
        private double[] rowHeights;
        #endregion

        /// <summary>
        /// Returns the Row of the first child in Children order marked UseAsFittedLastRow, or the
        /// last row index when none is marked.
        /// </summary>
        private int FindLastRowToFillIndex()
        {
            foreach (DependencyObject child in Children)
            {
                if (GetUseAsFittedLastRow(child))
                {
                    return GetRow(child);
                }
            }
            return rowHeights.Length - 1;
        }
         
        #endregion
    }
}
