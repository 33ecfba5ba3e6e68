/*
 * Lets the user reorder three mark cards by dragging a handle. A press on a handle captures the
 * mouse, and moving past the system drag distance starts a WPF drag that carries a random token.
 * While dragging over the cards, the code picks an insertion slot from the card midpoints, draws a
 * line adorner and scrolls the surrounding viewer. On drop, the bound move command runs with the
 * mark and the slot. The drag snapshot in _activeDrag must still match the current data context,
 * command and mark order, or the drop is refused. ClearDrag resets all press, adorner and drag
 * state on unload or when the data context changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NORSAVAN.Library.ViewModels.Altitude;

namespace NORSAVAN.Library.Views.Altitude
{
    using Point = System.Windows.Point;
    public partial class AltitudeContentView : UserControl
    {
        /// <summary>
        /// These two properties mirror the view model's MoveMarkCommand and MarksOrder through
        /// bindings set in the constructor, so the handlers can read them with GetValue.
        /// </summary>
        private static readonly DependencyProperty MoveMarkCommandProperty =
            DependencyProperty.Register("MoveMarkCommand", typeof(ICommand), typeof(AltitudeContentView));

        private static readonly DependencyProperty CurrentMarkOrderProperty =
            DependencyProperty.Register("CurrentMarkOrder", typeof(int), typeof(AltitudeContentView));

        /// <summary>
        /// Only drag data in this custom format is handled, and its content is the token of the
        /// drag in progress.
        /// </summary>
        private const string MarkDragFormat = "NorsaVan.Level.MarkOrder";

        private Border _pressedHandle;
        private Point _pressPoint;
        /// <summary>
        /// Set just before DoDragDrop and cleared when it returns, so ReadDragData refuses drops
        /// from other sources and from finished drags.
        /// </summary>
        private MarkDragData _activeDrag;
        private InsertionAdorner _insertionAdorner;
        private AdornerLayer _insertionLayer;
        /// <summary>
        /// Time of the last scroll step, used to limit AutoScroll to one step per 80 ms.
        /// </summary>
        private DateTime _lastAutoScroll;

        public AltitudeContentView()
        {
            InitializeComponent();

            SetBinding(MoveMarkCommandProperty, new Binding("MoveMarkCommand"));
            SetBinding(CurrentMarkOrderProperty, new Binding("MarksOrder"));

            // Dropping all state here keeps a press or adorner from carrying over to a different
            // model or an unloaded view.
            Unloaded += delegate { ClearDrag(); };
            DataContextChanged += delegate { ClearDrag(); };
        }

        /// <summary>
        /// Index order is visual order, whichever card sits in which row.
        /// </summary>
        private ContentControl[] OrderedCards()
        {
            return new[] { DesignMarkCard, ActualMarkCard, DeviationMarkCard }
                .OrderBy(card => Grid.GetRow(card)).ToArray();
        }

        private void MarkHandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks start a press, and only while a move command is bound.
            if (e.ClickCount != 1 || !(sender is Border handle) || !(GetValue(MoveMarkCommandProperty) is ICommand)) return;

            _pressedHandle = handle;
            _pressPoint = e.GetPosition(handle);
            // If capture fails, no press is recorded, so mouse-move never starts a drag.
            if (!handle.CaptureMouse()) _pressedHandle = null;
            e.Handled = true;
        }

        private void MarkHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (_pressedHandle == null || sender != _pressedHandle) return;
            // If the button was released without us seeing it, the press is dropped instead of
            // turning into a drag.
            if (e.LeftButton != MouseButtonState.Pressed) { ClearPress(); return; }

            var position = e.GetPosition(_pressedHandle);
            // The drag starts only once the movement reaches the system minimum distance on either
            // axis.
            if (Math.Abs(position.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // The handle is kept locally because ClearPress nulls the field and releases capture
            // before the drag starts.
            var handle = _pressedHandle;
            var payload = new MarkDragData(this, (string)handle.Tag);
            ClearPress();
            _activeDrag = payload;
            try
            {
                // DoDragDrop blocks until the drag ends, and the finally clears the snapshot and
                // adorner even if it throws.
                DragDrop.DoDragDrop(handle, new DataObject(MarkDragFormat, payload.Token), DragDropEffects.Move);
            }
            finally
            {
                ClearDrag();
            }
            e.Handled = true;
        }

        private void MarkHandleMouseUp(object sender, MouseButtonEventArgs e) { ClearPress(); }
        private void MarkHandleLostCapture(object sender, MouseEventArgs e) { _pressedHandle = null; }

        private MarkDragData ReadDragData(IDataObject data)
        {
            if (!data.GetDataPresent(MarkDragFormat)) return null;

            var payload = _activeDrag;
            // The payload is accepted only if the data holds this drag's token and the view's
            // owner, data context, command and mark order are unchanged since the drag began.
            // Otherwise the result is null.
            if (payload == null || !Equals(data.GetData(MarkDragFormat), payload.Token) || !ReferenceEquals(payload.Owner, this)
                || !ReferenceEquals(payload.Model, DataContext) || !ReferenceEquals(payload.Command, GetValue(MoveMarkCommandProperty))
                || payload.OriginalOrder != (int)GetValue(CurrentMarkOrderProperty)) return null;

            return payload;
        }

        /// <summary>
        /// Returns the index of the first card whose vertical midpoint lies below the pointer, or 3
        /// if the pointer is past the last midpoint. For example, a pointer between the second and
        /// third midpoints gives 2.
        /// </summary>
        private int InsertionSlot(Point position)
        {
            var cards = OrderedCards();
            for (var index = 0; index < cards.Length; index++)
                if (position.Y < cards[index].TranslatePoint(new Point(0, cards[index].ActualHeight * 0.5), MarkCardsGrid).Y)
                    return index;
            return cards.Length;
        }

        private bool ChangesOrder(MarkDragData payload, int slot)
        {
            var source = OrderedCards().SingleOrDefault(card => Equals(card.Tag, payload.Mark));
            if (source == null || slot < 0 || slot > 3) return false;
            // Halving the grid row treats the cards as sitting on rows 0, 2 and 4. Dropping into
            // the card's own slot or the next one leaves the order unchanged: a card on row 2 has
            // slot 1, so slots 1 and 2 are rejected.
            var sourceSlot = Grid.GetRow(source) / 2;
            return slot != sourceSlot && slot != sourceSlot + 1;
        }

        private void MarkCardsDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(MarkDragFormat)) return;
            var payload = ReadDragData(e.Data);
            // The effect defaults to None and the event is marked handled, so invalid positions
            // show the no-drop cursor.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            if (payload == null) { HideInsertion(); return; }

            AutoScroll(e.GetPosition(SettingsScroll));
            var slot = InsertionSlot(e.GetPosition(MarkCardsGrid));
            if (!ChangesOrder(payload, slot)) { HideInsertion(); return; }

            e.Effects = DragDropEffects.Move;
            ShowInsertion(slot);
        }

        private void MarkCardsDragLeave(object sender, DragEventArgs e)
        {
            // DragLeave can fire while the pointer is still over child elements, so the line is
            // hidden only when the pointer is outside the grid's bounds.
            if (!new Rect(MarkCardsGrid.RenderSize).Contains(e.GetPosition(MarkCardsGrid))) HideInsertion();
        }

        private bool DropMark(IDataObject data, int slot)
        {
            var payload = ReadDragData(data);
            if (payload == null || !ChangesOrder(payload, slot)) return false;

            // The command receives an object array holding the mark and the target slot.
            var parameter = new object[] { payload.Mark, slot };
            if (payload.Command == null || !payload.Command.CanExecute(parameter)) return false;
            payload.Command.Execute(parameter);
            // The drop counts as a success only if the bound mark order actually changed after the
            // command ran.
            return (int)GetValue(CurrentMarkOrderProperty) != payload.OriginalOrder;
        }

        private void MarkCardsDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(MarkDragFormat)) return;
            e.Effects = DropMark(e.Data, InsertionSlot(e.GetPosition(MarkCardsGrid))) ? DragDropEffects.Move : DragDropEffects.None;
            HideInsertion();
            e.Handled = true;
        }

        private void MarkQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Escape cancels only this view's own drag, and clearing here removes the line before
            // DoDragDrop returns.
            if (!e.EscapePressed || _activeDrag == null) return;
            e.Action = DragAction.Cancel;
            e.Handled = true;
            ClearDrag();
        }

        private void AutoScroll(Point position)
        {
            if ((DateTime.UtcNow - _lastAutoScroll).TotalMilliseconds < 80) return;
            // The view scrolls 16 units up when the pointer is within 32 of the viewer's top and
            // 16 down when within 32 of its bottom.
            var delta = position.Y < 32 ? -16.0 : position.Y > SettingsScroll.ActualHeight - 32 ? 16.0 : 0;
            if (delta == 0) return;
            SettingsScroll.ScrollToVerticalOffset(SettingsScroll.VerticalOffset + delta);
            _lastAutoScroll = DateTime.UtcNow;
        }

        private void ShowInsertion(int slot)
        {
            var cards = OrderedCards();
            double position;
            // Slot 0 draws at the top of the first card and slot 3 at the bottom of the last.
            // Slots 1 and 2 draw midway between the neighbouring cards' edges.
            switch (slot)
            {
                case 0: position = cards[0].TranslatePoint(default, MarkCardsGrid).Y; break;
                case 3: position = cards[2].TranslatePoint(new Point(0, cards[2].ActualHeight), MarkCardsGrid).Y; break;
                default:
                    var before = cards[slot - 1].TranslatePoint(new Point(0, cards[slot - 1].ActualHeight), MarkCardsGrid).Y;
                    var after = cards[slot].TranslatePoint(default, MarkCardsGrid).Y;
                    position = (before + after) * 0.5;
                    break;
            }

            // The adorner is created on first use, and if the grid has no adorner layer nothing is
            // drawn.
            if (_insertionAdorner == null)
            {
                _insertionLayer = AdornerLayer.GetAdornerLayer(MarkCardsGrid);
                if (_insertionLayer == null) return;
                _insertionAdorner = new InsertionAdorner(MarkCardsGrid);
                _insertionLayer.Add(_insertionAdorner);
            }

            _insertionAdorner.Position = position;
            _insertionAdorner.InvalidateVisual();
        }

        private void HideInsertion()
        {
            if (_insertionAdorner != null) _insertionLayer?.Remove(_insertionAdorner);
            _insertionAdorner = null;
            _insertionLayer = null;
        }

        private void ClearPress()
        {
            var handle = _pressedHandle;
            _pressedHandle = null;
            // Capture is released only if it is still held, since LostCapture may already have
            // cleared it.
            if (handle != null && handle.IsMouseCaptured) handle.ReleaseMouseCapture();
        }

        private void ClearDrag()
        {
            ClearPress();
            HideInsertion();
            _activeDrag = null;
        }

        /// <summary>
        /// This snapshot is taken when the drag starts, and ReadDragData checks it against the live
        /// view state on each drag-over and on drop.
        /// </summary>
        private sealed class MarkDragData
        {
            /// <summary>
            /// Each drag gets a new random token, which ties the DataObject's content to this one
            /// snapshot.
            /// </summary>
            public readonly string Token = Guid.NewGuid().ToString("N");
            public readonly AltitudeContentView Owner;
            public readonly object Model;
            public readonly ICommand Command;
            public readonly int OriginalOrder;
            public readonly string Mark;

            public MarkDragData(AltitudeContentView owner, string mark)
            {
                Owner = owner;
                Model = owner.DataContext;
                Command = owner.GetValue(MoveMarkCommandProperty) as ICommand;
                OriginalOrder = (int)owner.GetValue(CurrentMarkOrderProperty);
                Mark = mark;
            }
        }

        /// <summary>
        /// Draws a 2-pixel horizontal line across the grid at Position, and ignores hit testing so
        /// it does not intercept drag events.
        /// </summary>
        private sealed class InsertionAdorner : Adorner
        {
            public double Position { get; set; }

            public InsertionAdorner(UIElement element) : base(element)
            {
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext context)
            {
                var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x33, 0x8C, 0xCC)), 2);
                context.DrawLine(pen, new Point(0, Position), new Point(AdornedElement.RenderSize.Width, Position));
            }
        }
    }
}
