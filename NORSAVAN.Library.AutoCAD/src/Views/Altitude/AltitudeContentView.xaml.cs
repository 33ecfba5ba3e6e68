/*
 * Lets the user reorder the three mark cards by dragging their handles. A press on a handle is
 * captured and remembered. Once the pointer moves past the system drag distance, a MarkDragData
 * snapshot goes into _activeDrag and a WPF drag starts that carries only the snapshot's token.
 * Drag-over and drop on the card grid accept the drag only while the snapshot still matches this
 * view's data context, command and order; they draw an insertion line at the target gap, and on
 * drop they execute the bound move command with the mark and gap index. ClearDrag resets press,
 * line and snapshot after every drag, on unload and on data-context change.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NORSAVAN.Library.Views.Altitude
{
    public partial class AltitudeContentView : UserControl
    {
        /// <summary>
        /// Format key for the drag data; the data object holds only the token string, while the
        /// full payload stays in _activeDrag.
        /// </summary>
        private const string MarkDragFormat = "NorsaVan.Level.MarkOrder";

        private Border _pressedHandle;
        private System.Windows.Point _pressPoint;
        private MarkDragData _activeDrag;
        private InsertionAdorner _insertionAdorner;
        private AdornerLayer _insertionLayer;
        /// <summary>
        /// Time of the last auto-scroll step, used to limit AutoScroll to one step per 80 ms.
        /// </summary>
        private DateTime _lastAutoScroll;

        /// <summary>
        /// Bound in the constructor to the DataContext's MoveMarkCommand and MarksOrder, so the
        /// view can read the live command and order through GetValue.
        /// </summary>
        private static readonly DependencyProperty MoveMarkCommandProperty =
            DependencyProperty.Register("MoveMarkCommand", typeof(ICommand), typeof(AltitudeContentView));

        private static readonly DependencyProperty CurrentMarkOrderProperty =
            DependencyProperty.Register("CurrentMarkOrder", typeof(int), typeof(AltitudeContentView));

        public AltitudeContentView()
        {
            InitializeComponent();
            SetBinding(MoveMarkCommandProperty, new System.Windows.Data.Binding("MoveMarkCommand"));
            SetBinding(CurrentMarkOrderProperty, new System.Windows.Data.Binding("MarksOrder"));
            // Pending press or drag state is dropped when the view unloads or its data changes, so
            // a stale snapshot cannot be accepted later.
            Unloaded += (_, __) => ClearDrag();
            DataContextChanged += (_, __) => ClearDrag();
        }

        /// <summary>
        /// Taken when a drag starts; ReadDragData compares each field with the live state to reject
        /// drags whose context has since changed.
        /// </summary>
        private sealed class MarkDragData
        {
            public readonly AltitudeContentView Owner;
            public readonly object Model;
            public readonly ICommand Command;
            public readonly int OriginalOrder;
            public readonly string Mark;
            public readonly string Token = Guid.NewGuid().ToString("N");

            public MarkDragData(AltitudeContentView owner, string mark)
            {
                Owner = owner;
                Model = owner.DataContext;
                Command = owner.GetValue(MoveMarkCommandProperty) as ICommand;
                OriginalOrder = (int)owner.GetValue(CurrentMarkOrderProperty);
                Mark = mark;
            }
        }

        private sealed class InsertionAdorner : Adorner
        {
            public double Position { get; set; }
            /// <summary>
            /// Not hit-testable, so the line does not intercept drag events over the grid.
            /// </summary>
            public InsertionAdorner(UIElement element) : base(element) { IsHitTestVisible = false; }
            protected override void OnRender(DrawingContext context)
            {
                var pen = new Pen(new SolidColorBrush(Color.FromRgb(51, 140, 204)), 2.0);
                context.DrawLine(pen, new System.Windows.Point(0, Position),
                    new System.Windows.Point(AdornedElement.RenderSize.Width, Position));
            }
        }

        /// <summary>
        /// Sorted by grid row, so index 0 is the topmost card whatever order the cards are listed
        /// in.
        /// </summary>
        private ContentControl[] OrderedCards()
        {
            return new[] { DesignMarkCard, ActualMarkCard, DeviationMarkCard }
                .OrderBy(Grid.GetRow)
                .ToArray();
        }

        private void MarkHandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks are ignored, and no press is tracked while there is no move command.
            if (e.ClickCount != 1 || !(sender is Border border)
                || GetValue(MoveMarkCommandProperty) as ICommand == null)
            {
                return;
            }
            _pressedHandle = border;
            _pressPoint = e.GetPosition(border);
            if (!border.CaptureMouse())
            {
                _pressedHandle = null;
            }
            e.Handled = true;
        }

        private void MarkHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (_pressedHandle == null || !ReferenceEquals(sender, _pressedHandle))
            {
                return;
            }
            // The button was released without a MouseUp reaching the handle, so the press is
            // abandoned.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                ClearPress();
                return;
            }
            var position = e.GetPosition(_pressedHandle);
            if (Math.Abs(position.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            var handle = _pressedHandle;
            // The mark is read from the handle's Tag before ClearPress clears _pressedHandle;
            // capture is released before DoDragDrop, which blocks until the drag ends.
            var payload = new MarkDragData(this, (string)handle.Tag);
            ClearPress();
            _activeDrag = payload;
            try
            {
                DragDrop.DoDragDrop(handle, new DataObject(MarkDragFormat, payload.Token), DragDropEffects.Move);
            }
            finally
            {
                // Runs however the drag ends, including by exception, so the line and snapshot
                // never outlive the drag.
                ClearDrag();
            }
            e.Handled = true;
        }

        private void MarkHandleMouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearPress();
        }

        private void MarkHandleLostCapture(object sender, MouseEventArgs e)
        {
            _pressedHandle = null;
        }

        private MarkDragData ReadDragData(IDataObject data)
        {
            if (!data.GetDataPresent(MarkDragFormat))
            {
                return null;
            }
            var payload = _activeDrag;
            // The drag is accepted only if its token matches and the owner, data context, command
            // and mark order are all unchanged since it started.
            if (payload == null
                || !Equals(data.GetData(MarkDragFormat), payload.Token)
                || !ReferenceEquals(payload.Owner, this)
                || !ReferenceEquals(payload.Model, DataContext)
                || !ReferenceEquals(payload.Command, GetValue(MoveMarkCommandProperty) as ICommand)
                || payload.OriginalOrder != (int)GetValue(CurrentMarkOrderProperty))
            {
                return null;
            }
            return payload;
        }

        /// <summary>
        /// Returns the index of the first card whose vertical midpoint lies below the pointer, or 3
        /// past the last one; a pointer in the lower half of the middle card gives 2.
        /// </summary>
        private int InsertionSlot(System.Windows.Point position)
        {
            var cards = OrderedCards();
            for (int row = 0; row < cards.Length; row++)
            {
                if (position.Y < cards[row].TranslatePoint(
                        new System.Windows.Point(0, cards[row].ActualHeight * 0.5),
                        MarkCardsGrid).Y)
                {
                    return row;
                }
            }
            return cards.Length;
        }

        private bool ChangesOrder(MarkDragData payload, int slot)
        {
            var source = OrderedCards().SingleOrDefault(card => Equals(card.Tag, payload.Mark));
            if (source == null || slot < 0 || slot > 3)
            {
                return false;
            }
            // Row divided by two gives the card's position; a card in row 2 gives 1, and gaps 1
            // and 2 sit directly above and below it, so only gaps 0 and 3 move it.
            int sourceSlot = Grid.GetRow(source) / 2;
            return slot != sourceSlot && slot != sourceSlot + 1;
        }

        private void MarkCardsDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(MarkDragFormat))
            {
                return;
            }
            var payload = ReadDragData(e.Data);
            // Refuses the drop by default; the effect becomes Move only after every check passes.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            if (payload == null)
            {
                HideInsertion();
                return;
            }
            AutoScroll(e.GetPosition(SettingsScroll));
            int slot = InsertionSlot(e.GetPosition(MarkCardsGrid));
            if (!ChangesOrder(payload, slot))
            {
                HideInsertion();
                return;
            }
            e.Effects = DragDropEffects.Move;
            ShowInsertion(slot);
        }

        private void MarkCardsDragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer crosses into child elements, so the line is
            // hidden only when the pointer is actually outside the grid.
            if (!new Rect(MarkCardsGrid.RenderSize).Contains(e.GetPosition(MarkCardsGrid)))
            {
                HideInsertion();
            }
        }

        private bool DropMark(IDataObject data, int slot)
        {
            var payload = ReadDragData(data);
            if (payload == null || !ChangesOrder(payload, slot))
            {
                return false;
            }
            object[] parameter = { payload.Mark, slot };
            if (payload.Command == null || !payload.Command.CanExecute(parameter))
            {
                return false;
            }
            payload.Command.Execute(parameter);
            // Success means the bound order really changed after executing, not merely that the
            // command ran.
            return (int)GetValue(CurrentMarkOrderProperty) != payload.OriginalOrder;
        }

        private void MarkCardsDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(MarkDragFormat))
            {
                return;
            }
            e.Effects = DropMark(e.Data, InsertionSlot(e.GetPosition(MarkCardsGrid))) ? DragDropEffects.Move : DragDropEffects.None;
            HideInsertion();
            e.Handled = true;
        }

        private void MarkQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (!e.EscapePressed || _activeDrag == null)
            {
                return;
            }
            e.Action = DragAction.Cancel;
            e.Handled = true;
            ClearDrag();
        }

        private void AutoScroll(System.Windows.Point position)
        {
            if ((DateTime.UtcNow - _lastAutoScroll).TotalMilliseconds < 80)
            {
                return;
            }
            // Within 32 units of the viewer's top or bottom edge, scrolls 16 units toward that
            // edge; elsewhere the delta is zero and nothing scrolls.
            double delta = position.Y < 32 ? -16 : position.Y > SettingsScroll.ActualHeight - 32 ? 16 : 0;
            if (delta == 0)
            {
                return;
            }
            SettingsScroll.ScrollToVerticalOffset(SettingsScroll.VerticalOffset + delta);
            _lastAutoScroll = DateTime.UtcNow;
        }

        private void ShowInsertion(int slot)
        {
            var cards = OrderedCards();
            // Gap 0 is the first card's top edge, gap 3 the last card's bottom edge, and gaps 1
            // and 2 lie halfway between the bottom of the card above and the top of the card
            // below.
            double position = slot == 0
                ? cards[0].TranslatePoint(new System.Windows.Point(), MarkCardsGrid).Y
                : slot == 3
                    ? cards[2].TranslatePoint(new System.Windows.Point(0, cards[2].ActualHeight), MarkCardsGrid).Y
                    : (cards[slot - 1].TranslatePoint(new System.Windows.Point(0, cards[slot - 1].ActualHeight), MarkCardsGrid).Y
                        + cards[slot].TranslatePoint(new System.Windows.Point(), MarkCardsGrid).Y) * 0.5;
            if (_insertionAdorner == null)
            {
                // Created on first show; if the grid has no adorner layer, no line is drawn.
                _insertionLayer = AdornerLayer.GetAdornerLayer(MarkCardsGrid);
                if (_insertionLayer == null)
                {
                    return;
                }
                _insertionAdorner = new InsertionAdorner(MarkCardsGrid);
                _insertionLayer.Add(_insertionAdorner);
            }
            _insertionAdorner.Position = position;
            _insertionAdorner.InvalidateVisual();
        }

        private void HideInsertion()
        {
            if (_insertionAdorner != null)
            {
                _insertionLayer?.Remove(_insertionAdorner);
            }
            _insertionAdorner = null;
            // Clearing the layer too makes the next ShowInsertion look it up again.
            _insertionLayer = null;
        }

        private void ClearPress()
        {
            var handle = _pressedHandle;
            _pressedHandle = null;
            if (handle != null && handle.IsMouseCaptured)
            {
                handle.ReleaseMouseCapture();
            }
        }

        private void ClearDrag()
        {
            ClearPress();
            HideInsertion();
            _activeDrag = null;
        }
    }
}
