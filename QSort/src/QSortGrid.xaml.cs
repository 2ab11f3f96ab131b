/*
 * Builds a board of drop slots from a topic's layout, with one column per layout column and each
 * column holding that column's count of stacked rectangles. It places dragged cards into those
 * slots and sizes everything to the canvas. QSortGrid owns the column list and the canvas, while
 * each QSortGridItem owns one rectangle, the card it holds and that slot's drag feedback. A drop
 * on a slot runs QSortGridItem.Drop and then AddCard, whose CardAdded event reaches
 * QSortGrid.OnCardDropped; that handler evicts the old card, adds the new one to the canvas,
 * re-lays out and raises Complete. Setting Topic comes first: it clears, rebuilds the columns and
 * calls Layout, which each SizeChanged repeats.
 */
using QsortPCL;
using QsortPCL.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace QSort
{
    public partial class QSortGrid : UserControl
    {
        /// <summary>
        /// Inset in pixels between a slot rectangle and the card inside it on every side. It is
        /// also the stroke thickness of a highlighted slot and the bottom offset of the end
        /// captions. With a 100-wide slot the card is 100 - 2*4 = 92 wide.
        /// </summary>
        public const int ITEM_BORDER_SIZE = 4;

        /// <summary>
        /// Raised with the slot that received a card, the card now in it and the card it held
        /// before, which is null for an empty slot.
        /// </summary>
        public delegate void CardAddedHandler(QSortGridItem source, Card newCard, Card oldCard);
        public event CardAddedHandler CardAdded;

        /// <summary>
        /// The argument is true only when every slot in every column holds a card. It is raised
        /// after each drop on a slot and after each Remove.
        /// </summary>
        public delegate void QSortGridComplete(bool complete);
        public event QSortGridComplete Complete;

        /// <summary>
        /// One grid column: its slots ordered from the bottom (index 0) upward, its number caption,
        /// and the optional end icon and caption. Reading it from the list yields a struct copy,
        /// but the items list is shared by reference, so slot changes still reach the grid.
        /// </summary>
        private struct Column
        {
            public List<QSortGridItem> items;
            public TextBlock label;
            public Image icon;
            public TextBlock iconLabel;
        };

        private Topic topic;
        /// <summary>
        /// Built by InitialiseQSortGrid in the order of the topic layout's columns, so an index
        /// here matches both the layout column index and each item's Column value.
        /// </summary>
        private List<Column> columns;

        /// <summary>
        /// Set once Layout has run for the current hover over a Border in QSortGrid_DragOver, and
        /// cleared when the pointer hits anything else. This limits a drag to one relayout per
        /// entry onto a Border.
        /// </summary>
        private bool redrawn;

        public QSortGrid()
        {
            InitializeComponent();
          
            columns = new List<Column>();

            // Layout reads canvas.ActualWidth and ActualHeight, which only hold the real size
            // after the control is measured, so every size change re-runs it.
            SizeChanged += QSortGrid_SizeChanged;
            
            // Drops and drag-over on the whole control are handled, not only those on slots, so a
            // card dropped outside a slot is resized and laid out again.
            AllowDrop = true;
            Drop += QSortGrid_Drop;
            DragOver += QSortGrid_DragOver;
        }

        public Topic Topic
        {
            get
            {
                return topic;
            }
            set
            {
                // Order matters here. Clear removes the previous topic's elements,
                // InitialiseQSortGrid creates the new columns and canvas children, and Layout
                // positions them. Before the control is measured, ActualWidth is 0, so with a
                // layout whose columns hold slots the width comes out negative and no slot is
                // placed until SizeChanged fires.
                topic = value;
                Clear();
                InitialiseQSortGrid();
                Layout();
            }
        }

        public List<Card> Cards
        {
            get
            {
                // Collects cards column by column, left to right, and within each column from the
                // bottom slot upward, skipping empty slots. An empty grid gives an empty list.
                List<Card> cards = new List<Card>();
                for (int column = 0; column < columns.Count; ++column)
                {
                    for (int i = 0; i < columns[column].items.Count; ++i)
                    {
                        var card = columns[column].items[i].Card;
                        if (card != null)
                        {
                            cards.Add(card);
                        }
                    }
                }
                return cards;
            }
        }

        /// <summary>
        /// Empties every slot holding this card, takes the card off the canvas and restores its
        /// size; it returns false when no slot held it. Complete is raised either way, so removing
        /// a card from a full grid reports Complete(false).
        /// </summary>
        public bool Remove(Card card)
        {
            bool removed = false;

            foreach (Column c in columns)
            {
                foreach (QSortGridItem item in c.items)
                {
                    if (card == item.Card)
                    {
                        // Setting Card to null also detaches this slot's drag handlers from the
                        // card and turns off the card's AllowDrop.
                        item.Card = null;
                        canvas.Children.Remove(card);
                        card.ResetSize();
                        removed = true;
                    }
                }
            }

            Complete(CheckIfComplete());

            return removed;
        }

        /// <summary>
        /// Discards the column list and every canvas child, placed cards included. The Topic setter
        /// calls this before rebuilding.
        /// </summary>
        public void Clear()
        {
            columns.Clear();
            canvas.Children.Clear();
        }

        /// <summary>
        /// Returns one inner list per column, left to right, holding the statement ids of filled
        /// slots from the bottom slot up. Empty slots are skipped, so a list can be shorter than
        /// its column. Example: a 3-slot column with card 7 at the bottom, nothing in the middle
        /// and card 2 on top gives [7, 2].
        /// </summary>
        public List<List<int>> GenerateResults()
        {
            List<List<int>> results = new List<List<int>>();

            foreach (Column column in columns)
            {
                List<int> cardIds = new List<int>();

                foreach (QSortGridItem item in column.items)
                {
                    if (item != null && item.Card != null)
                    {
                        cardIds.Add(item.Card.Statement.Id);
                    }
                }

                results.Add(cardIds);
            }

            return results;
        }

        /// <summary>
        /// Re-runs Layout so every placed card snaps back to its slot's size and position.
        /// </summary>
        public void PickUpThePieces()
        {
            Layout();
        }

        /// <summary>
        /// Produces one line per column ending in CRLF: "column ", the column caption, ": ", then
        /// each filled slot's statement id followed by ", ". For example, caption 1 with ids 7 and
        /// 2 gives "column 1: 7, 2, ".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (Column column in columns)
            {
                sb.Append("column ");
                if (column.label.Text != null)
                {
                    sb.Append(column.label.Text);
                }
                
                sb.Append(": ");

                foreach (QSortGridItem item in column.items)
                {
                    if (item != null && item.Card != null)
                    {
                        sb.Append(item.Card.Statement.Id);
                        sb.Append(", ");
                    }
                }
                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Does nothing unless a topic with at least one layout column is set. For each layout
        /// column it creates Items slots, a caption showing the column's Id, and end captions. The
        /// first column gets a disagree caption and icon, the middle column (index Count / 2) a
        /// neutral caption only, and the last column an agree caption and icon.
        /// </summary>
        private void InitialiseQSortGrid()
        {
            if (topic != null)
            {
                Layout layout = topic.Layout;

                if (layout != null && layout.Columns.Count != 0)
                {
                    for (int c = 0; c < layout.Columns.Count; ++c)
                    {
                        Column column;
                        column.items = new List<QSortGridItem>();
                        // A struct local must be fully assigned before it is copied into the list,
                        // so every field starts null even when it is set later.
                        column.label = null;
                        column.icon = null;
                        column.iconLabel = null;

                        for (int r = 0; r < layout.Columns[c].Items; ++r)
                        {
                            // add a new item
                            QSortGridItem item = new QSortGridItem();
                            // Routes every drop on this slot back to the grid through
                            // OnCardDropped.
                            item.CardAdded += OnCardDropped;
                            // The colour string is converted twice, so Fill and OriginalFill hold
                            // separate brush objects. OriginalFill is the colour that Layout and
                            // the drag handlers restore after a highlight.
                            item.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString(layout.Columns[c].Colour);
                            item.OriginalFill = (SolidColorBrush)new BrushConverter().ConvertFromString(layout.Columns[c].Colour);
                            item.Column = c;
                            item.Row = r;

                            // Slots and captions sit at Z-index -10, so elements at the default
                            // Z-index of 0 draw above them. Among equal Z-indexes, later-added
                            // children draw on top, so icons cover slots.
                            Canvas.SetZIndex(item.Rectangle, -10);

                            column.items.Add(item);
                            canvas.Children.Add(item.Rectangle);
                        }

                        // add a new label to this column
                        TextBlock label = new TextBlock();
                        label.Text = layout.Columns[c].Id.ToString();
                        canvas.Children.Add(label);

                        Canvas.SetZIndex(label, -10);
                        column.label = label;

                        // add a new disagree/agree icon to the first column
                        if (c == 0)
                        {
                            // add new disagree label
                            TextBlock iconLabel = new TextBlock();
                            // Custom titles are used only when RoughSort has at least three
                            // entries, which makes indices 0, 1 and 2 valid. Index 0 feeds the
                            // first column, 1 the middle and 2 the last; otherwise the built-in
                            // captions are used.
                            if (topic.RoughSort != null && topic.RoughSort.Count >= 3 && topic.RoughSort[0].Title != null)
                            {
                                iconLabel.Text = topic.RoughSort[0].Title;
                            }
                            else
                            {
                                iconLabel.Text = "Disagree";
                            }
                            canvas.Children.Add(iconLabel);

                            Canvas.SetZIndex(iconLabel, -10);


                            // add new disagree icon
                            Image icon = new Image();
                            icon.Width = 16;
                            icon.Height = 16;
                            if (topic.RoughSort != null && topic.RoughSort.Count >= 3 && topic.RoughSort[0].Icon != null)
                            {
                                icon.Source = new BitmapImage(topic.RoughSort[0].Icon);
                            }
                            else
                            {
                                // Pack URI for an image compiled into the QSort assembly's
                                // resources.
                                icon.Source = new BitmapImage(new Uri("pack://application:,,,/QSort;component/images/thumb_down.png"));
                            }
                            canvas.Children.Add(icon);
                            Canvas.SetZIndex(icon, -10);

                            column.icon = icon;
                            column.iconLabel = iconLabel;
                        }

                        // Integer division picks the middle column: 9 columns give index 4, and 10
                        // columns give index 5, the right of the two centre columns.
                        if (c == layout.Columns.Count / 2)
                        {
                            // add new neutral label
                            TextBlock iconLabel = new TextBlock();
                            if (topic.RoughSort != null && topic.RoughSort.Count >= 3 && topic.RoughSort[1].Title != null)
                            {
                                iconLabel.Text = topic.RoughSort[1].Title;
                            }
                            else
                            {
                                iconLabel.Text = "Neutral";
                            }
                            canvas.Children.Add(iconLabel);

                            Canvas.SetZIndex(iconLabel, -10);

                            column.iconLabel = iconLabel;
                        }

                        // add a new agree icon to the last column
                        if (c == (layout.Columns.Count - 1))
                        {
                            // add new agree label
                            TextBlock iconLabel = new TextBlock();
                            if (topic.RoughSort != null && topic.RoughSort.Count >= 3 && topic.RoughSort[2].Title != null)
                            {
                                iconLabel.Text = topic.RoughSort[2].Title;
                            }
                            else
                            {
                                iconLabel.Text = "Agree";
                            }
                            canvas.Children.Add(iconLabel);

                            Canvas.SetZIndex(iconLabel, -10);


                            // add new agree icon
                            Image icon = new Image();
                            icon.Width = 16;
                            icon.Height = 16;
                            if (topic.RoughSort != null && topic.RoughSort.Count >= 3 && topic.RoughSort[2].Icon != null)
                            {
                                icon.Source = new BitmapImage(topic.RoughSort[2].Icon);
                            }
                            else
                            {
                                icon.Source = new BitmapImage(new Uri("pack://application:,,,/QSort;component/images/thumb_up.png"));
                            }
                            canvas.Children.Add(icon);
                            Canvas.SetZIndex(icon, -10);

                            column.icon = icon;
                            column.iconLabel = iconLabel;
                        }

                        columns.Add(column);
                    }
                }
            }
        }

        /// <summary>
        /// Sizes and positions every slot, caption, icon and placed card from the canvas size.
        /// Column width is the canvas width minus 20 padding, divided by the column count, with 15%
        /// kept as gap; slot height is the width over the golden ratio. If the tallest column does
        /// not fit with 40 above and below, all sizes shrink by one ratio and the grid is centred
        /// horizontally.
        /// </summary>
        private void Layout()
        {
            double canvasWidth = canvas.ActualWidth;
            double canvasHeight = canvas.ActualHeight;

            // Skips all work when the canvas width is NaN or there is no layout, so cards keep
            // their last positions.
            if (topic != null && topic.Layout != null && topic.Layout.Columns.Count != 0 && !double.IsNaN(canvasWidth))
            {
                double paddingAboveBelow = 40.0;
                double gridPadding = 20.0;

                double spacePercentage = 15.0 / 100.0;

                // Calculate the maximum size of a column:
                double columnWidth = ((canvasWidth - gridPadding) / topic.Layout.Columns.Count) * (1.0 - spacePercentage);

                // Calculate the maximum height based on a golden ratio of the width
                double columnHeight = columnWidth / 1.61803398875;

                // Calculate the maximum horizontal gap available (given the sizes calculated above)
                double colGap = columnWidth * spacePercentage;


                // Next figure out the total height needed:
                int maxColumnItems = 0;

                for(int i = 0; i < topic.Layout.Columns.Count; ++i)
                {
                    if (topic.Layout.Columns[i].Items > maxColumnItems)
                    {
                        maxColumnItems = topic.Layout.Columns[i].Items;
                    }
                }

                // Each slot takes its height plus one gap. With the example above and a tallest
                // column of 5 slots, this is 5 * 65.28 ≈ 326.4, or 406.4 with padding.
                double minHeight = maxColumnItems * (columnHeight + colGap);

                // Reduce the size of each column so they fit vertically, recalculating column width, height and gap as necessary
                if ((minHeight + (paddingAboveBelow * 2.0)) > canvasHeight)
                {
                    // Continuing the example on a 300-high canvas: the ratio is 220 / 326.4 ≈
                    // 0.674, giving about 57.3 wide, 35.4 high and an 8.6 gap. The new left
                    // padding is (1020 - 10 * 65.9) / 2 ≈ 180.6, which centres the narrower grid.
                    // Without shrinking, the left padding stays 20.
                    double minSizeRatio = (canvasHeight - (paddingAboveBelow * 2.0)) / minHeight;

                    columnWidth *= minSizeRatio;
                    columnHeight *= minSizeRatio;
                    colGap *= minSizeRatio;

                    gridPadding = (canvasWidth - (topic.Layout.Columns.Count * (columnWidth + colGap))) / 2.0;
                }


                double currentX = gridPadding;

                // A non-positive width, as when the canvas has no width yet, skips all placement.
                if (columnWidth > 0)
                {
                    for (int cNo = 0; cNo < columns.Count; ++cNo)
                    {
                        Column c = columns[cNo];

                        for (int i = 0; i < c.items.Count; ++i)
                        {
                            QSortGridItem item = c.items[i];

                            item.Rectangle.Width = columnWidth;
                            item.Rectangle.Height = columnHeight;
                            item.Rectangle.StrokeThickness = 1;
                            // Restores the resting dashed border and original colour, undoing any
                            // drag highlight left on the slot.
                            item.Rectangle.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 4, 4 });
                            if (item.OriginalFill != null)
                            {
                                item.Rectangle.Fill = item.OriginalFill;
                            }

                            // Row i sits i slot-plus-gap steps above the bottom padding, so index
                            // 0 is the lowest slot.
                            Canvas.SetBottom(item.Rectangle, paddingAboveBelow + (i * (columnHeight + colGap)));
                            Canvas.SetLeft(item.Rectangle, currentX);

                            // Hidden cards are left untouched; only visible ones are fitted into
                            // their slot.
                            if (item.Card != null && item.Card.Visibility == System.Windows.Visibility.Visible)
                            {
                                // Reset the Card's Width/Height to be able to snap back to original size relative to container if someone rapidly resizes the window
                                item.Card.ResetSize();
                                // Clamped at 0 so a tiny slot never yields a negative size, which
                                // WPF rejects.
                                item.Card.Width = Math.Max(0, columnWidth - (ITEM_BORDER_SIZE * 2.0));
                                item.Card.Height = Math.Max(0, columnHeight - (ITEM_BORDER_SIZE * 2.0));

                                // Cards are positioned by top, not bottom, so the slot's bottom
                                // offset is converted: canvas height minus bottom offset minus
                                // slot height gives the slot's top, then the inset is added.
                                // Example: canvas 500 high, row 0, slot 50 high gives 500 - 40 -
                                // 50 + 4 = 414. The slot restores these values after a drag pushes
                                // the card aside.
                                item.OriginalTop = canvasHeight - (paddingAboveBelow + (i * (columnHeight + colGap))) - columnHeight + ITEM_BORDER_SIZE;
                                item.OriginalLeft = ITEM_BORDER_SIZE + currentX;

                                Canvas.SetTop(item.Card, item.OriginalTop);
                                Canvas.SetLeft(item.Card, item.OriginalLeft);

                                // Re-enables zooming that a drag-over may have suppressed.
                                item.Card.PreventZoom = false;
                            }
                        }

                        // label
                        if (c.label != null)
                        {
                            // The column caption sits 20 above the canvas bottom, inside the 40
                            // padding, centred under the column by its measured width.
                            Canvas.SetBottom(c.label, 20.0);

                            // Measure fills DesiredSize, so the centring below uses the text's
                            // real width.
                            c.label.Measure(canvas.RenderSize);

                            Canvas.SetLeft(c.label, currentX + (columnWidth / 2.0) - (c.label.DesiredSize.Width / 2.0));
                            Canvas.SetZIndex(c.label, -10);
                        }

                        // icon
                        if (c.icon != null)
                        {
                            c.icon.Measure(canvas.RenderSize);

                            Canvas.SetLeft(c.icon, currentX + (columnWidth / 2.0) - (c.icon.DesiredSize.Width / 2.0));
                            // Centres the icon vertically on the column's second slot (row 1):
                            // that slot's bottom offset plus half a slot height, minus half the
                            // icon's height.
                            Canvas.SetBottom(c.icon, paddingAboveBelow + (columnHeight) + (colGap) + (columnHeight / 2.0) - (c.icon.DesiredSize.Height / 2.0));
                            Canvas.SetZIndex(c.icon, -10);
                        }

                        // icon label
                        if (c.iconLabel != null)
                        {
                            // End captions sit 4 above the bottom, below the column number
                            // caption.
                            Canvas.SetBottom(c.iconLabel, ITEM_BORDER_SIZE);

                            c.iconLabel.Measure(canvas.RenderSize);

                            Canvas.SetLeft(c.iconLabel, currentX + (columnWidth / 2.0) - (c.iconLabel.DesiredSize.Width / 2.0));
                        }

                        currentX += (columnWidth + colGap);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false at the first empty slot; a grid with no columns counts as complete.
        /// </summary>
        private bool CheckIfComplete()
        {
            // check that every item in every column has a card
            for (int i = 0; i < columns.Count; ++i)
            {
                Column c = columns[i];

                for (int j = 0; j < c.items.Count; ++j)
                {
                    QSortGridItem item = c.items[j];
                    if (item.Card == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Accepts only drag data stored under the "Object" format whose value is a Card. Anything
        /// else gives null, and the handlers then ignore the event.
        /// </summary>
        private static Card CheckDropEventData(DragEventArgs e)
        {
            Card card = null;
            if (e.Data.GetDataPresent("Object") && e.Data.GetData("Object") is Card)
            {
                card = (Card)e.Data.GetData("Object");
            }

            return card;
        }

        /// <summary>
        /// Runs when a slot's AddCard raises CardAdded, before that slot assigns its own Card. A
        /// different card evicts the old one through Remove, which empties the slot and takes the
        /// old card off the canvas. Outer CardAdded subscribers are then told, the new card is
        /// restored in size, added to the canvas and assigned, and Layout snaps it into place.
        /// Dropping a card onto its own slot changes nothing but still raises Complete.
        /// </summary>
        private void OnCardDropped(QSortGridItem source, Card newCard, Card oldCard)
        {

            if (newCard != oldCard)
            {
                if (oldCard != null)
                {
                    Remove(oldCard);
                }

                CardAdded(source, newCard, oldCard);

                newCard.ResetSize();
                canvas.Children.Add(newCard);

                source.Card = newCard;

                Layout();
            }

            Complete(CheckIfComplete());
        }

        private void QSortGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Layout();
        }

        /// <summary>
        /// Drop is a bubbling routed event and the slot handlers do not mark it handled, so this
        /// also runs after a drop on a slot. The dropped card regains its size and Layout snaps all
        /// placed cards back.
        /// </summary>
        private void QSortGrid_Drop(object sender, DragEventArgs e)
        {
            Card card = CheckDropEventData(e);
            if (card != null)
            {
                card.ResetSize();
            }

            Layout();
        }

        /// <summary>
        /// Hit-tests the pointer on each drag-over. Over a Border it runs Layout once and sets
        /// redrawn, so later events over the same Border do nothing until the pointer passes over
        /// something else and clears the flag.
        /// </summary>
        private void QSortGrid_DragOver(object sender, DragEventArgs e)
        {
            HitTestResult hitResult = System.Windows.Media.VisualTreeHelper.HitTest(this, e.GetPosition(this));
            if (hitResult.VisualHit is Border)
            {
                if (!redrawn)
                {
                    Layout();
                    redrawn = true;
                }
            }
            else
            {
                redrawn = false;
            }
        }
    }



    /// <summary>
    /// One slot: a rectangle drop target plus, when filled, the card lying over it, which gets the
    /// same drag handlers. Entering the slot highlights it and starts a 500 ms delay; once the
    /// delay ends, drag-over pushes the slot's card beside the pointer and zooms it, and leaving or
    /// dropping restores it. A drop hands the card to the grid through CardAdded.
    /// </summary>
    public class QSortGridItem
    {
        /// <summary>
        /// Raised by AddCard with this slot, the dropped card and the previous card. QSortGrid
        /// subscribes when it creates the slot.
        /// </summary>
        public event QSortGrid.CardAddedHandler CardAdded;


        public QSortGridItem()
        {
            // The rectangle starts with the resting style of 1-pixel black dashes, 4 on and 4 off;
            // Layout and the leave and drop handlers reset it to the same style.
            Rectangle = new Rectangle();
            Rectangle.AllowDrop = true;
            Rectangle.Drop += Drop;
            Rectangle.DragEnter += Rectangle_DragEnter;
            Rectangle.DragLeave += Rectangle_DragLeave;
            Rectangle.DragOver += DragOver;
            Rectangle.Stroke = new SolidColorBrush(Colors.Black);
            Rectangle.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 4, 4 });
            Rectangle.StrokeThickness = 1;
        }

        /// <summary>
        /// Reads and writes the rectangle's current fill, which changes during highlights;
        /// OriginalFill keeps the resting colour.
        /// </summary>
        public System.Windows.Media.Brush Fill
        {
            set
            {
                Rectangle.Fill = value;
            }
            get
            {
                return Rectangle.Fill;
            }
        }

        /// <summary>
        /// Grid indexes set on creation; row 0 is the bottom slot.
        /// </summary>
        public int Column { set; get; }

        public int Row { set; get; }

        /// <summary>
        /// Top and left canvas coordinates of the card when resting in this slot. Layout sets them,
        /// and the drag handlers use them to put the card back after a drag-over moves it.
        /// </summary>
        public double OriginalTop { set; get;  }

        public double OriginalLeft { set; get; }

        public System.Windows.Media.Brush OriginalFill { set; get; }

        /// <summary>
        /// Moving the handlers from the old card to the new one makes the card lying over the slot
        /// part of the drop target, so drags over it still reach this slot, and the released card
        /// stops accepting drops. Setting the same card again removes and re-adds its handlers,
        /// leaving one subscription each.
        /// </summary>
        public Card Card 
        {
            set
            {
                if (card != null)
                {
                    card.AllowDrop = false;
                    card.Drop -= Drop;
                    card.DragEnter -= card_DragEnter;
                    card.DragLeave -= card_DragLeave;
                    card.DragOver -= DragOver;
                }

                card = value;

                if (card != null)
                {
                    card.AllowDrop = true;
                    card.Drop += Drop;
                    card.DragEnter += card_DragEnter;
                    card.DragLeave += card_DragLeave;
                    card.DragOver += DragOver;
                }
            }

            get
            {
                return card;
            }
        }

        public Rectangle Rectangle { set; get; }
        
        private Card card;
        /// <summary>
        /// Non-empty while the 500 ms drag-enter delay runs; DragOver only moves the slot's card
        /// once it is empty again.
        /// </summary>
        private string animationDelayStartThreadActive = "";
        private readonly object animationDelayLock = new object();
        /// <summary>
        /// Set when a drag enters the slot's card, so the next leave event from that card is
        /// ignored.
        /// </summary>
        private bool ignoreNextCardLeave;
        private System.Threading.Thread animationDelayStartThread;
        /// <summary>
        /// Set when the delay starts, so the next DragLeave is ignored entirely.
        /// </summary>
        private bool ignoreNextExit;

        private static Card CheckDropEventData(DragEventArgs e)
        {
            Card card = null;
            if (e.Data.GetDataPresent("Object") && e.Data.GetData("Object") is Card)
            {
                card = (Card)e.Data.GetData("Object");
            }

            return card;
        }

        /// <summary>
        /// If a different card was in the slot, it plays the away animation. CardAdded then lets
        /// the grid evict the old card and place newCard, and the Card setter moves the drag
        /// handlers to newCard.
        /// </summary>
        private void AddCard(Card newCard)
        {
            Card tempCard = card;

            if (tempCard != null && tempCard != newCard)
            {
                AnimateCardAway(tempCard);
            }
            
            CardAdded(this, newCard, tempCard);

            Card = newCard;

            // prevent the card zooming when dropped
            newCard.PreventZoomOnce();
        }

        /// <summary>
        /// Shows the hovered style: a 4-pixel border with fine dashes, 1 on and 1 off, and a gray
        /// fill.
        /// </summary>
        private void DragEnter(Card draggedCard)
        {
            Rectangle.StrokeThickness = QSortGrid.ITEM_BORDER_SIZE;
            Rectangle.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 1, 1 });
            Rectangle.Fill = new SolidColorBrush(Colors.Gray);

            // The string is used as a "timer running" flag, guarded by this slot's own lock
            // object. The first check skips the lock when a timer is already running, and the
            // second check stops two entries from both starting a timer.
            if (animationDelayStartThreadActive.Length == 0)
            {
                lock (animationDelayLock)
                {
                    if (animationDelayStartThreadActive.Length == 0)
                    {
                        ignoreNextExit = true;
                        animationDelayStartThreadActive = "yeehaw!";
                        animationDelayStartThread = new System.Threading.Thread(DoDelayedDragEnter);
                        animationDelayStartThread.Start(draggedCard);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on its own thread and touches only the flag under the lock, never UI elements.
        /// After 500 ms it clears the flag unless DragLeave already did, which lets DragOver begin
        /// moving the slot's card.
        /// </summary>
        private void DoDelayedDragEnter(object draggedCard)
        {
            System.Threading.Thread.Sleep(500);
            lock (animationDelayLock)
            {
                if (animationDelayStartThreadActive.Length > 0)
                {
                    animationDelayStartThreadActive = "";
                }
            }
        }

        /// <summary>
        /// A pointer still inside the rectangle's bounds, as when it moves onto the card lying over
        /// it, is not treated as a leave and changes nothing. On a real leave with another card
        /// dragged over an occupied slot, the slot's card is unzoomed and put back at OriginalLeft
        /// and OriginalTop.
        /// </summary>
        private void DragLeave(Card draggedCard, DragEventArgs e)
        {
            if (ignoreNextExit)
            {
                ignoreNextExit = false;
                return;
            }

            if (!OverRectangle(e))
            {
                if (card != null && draggedCard != null && draggedCard != card)
                {
                    // A leave during the 500 ms delay ends the delay and leaves the slot's card
                    // where it was, because it was never moved; the slot itself is still restored
                    // below.
                    bool delayEnded = false;
                    if (animationDelayStartThreadActive.Length > 0)
                    {
                        lock (animationDelayLock)
                        {
                            if (animationDelayStartThreadActive.Length > 0)
                            {
                                animationDelayStartThreadActive = "";
                                delayEnded = true;
                            }
                        }
                    }

                    if (!delayEnded)
                    {
                        card.PreventZoom = false;
                        card.UnZoom();

                        Canvas.SetLeft(card, OriginalLeft);
                        Canvas.SetTop(card, OriginalTop);
                    }
                }

                Rectangle.StrokeThickness = 1;
                Rectangle.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 4, 4 });

                if (OriginalFill != null)
                {
                    Rectangle.Fill = OriginalFill;
                }
            }
        }

        private void Rectangle_DragLeave(object sender, DragEventArgs e)
        {
            Card card = CheckDropEventData(e);
            if (card != null)
            {
                DragLeave(card, e);
            }
        }

        private void Rectangle_DragEnter(object sender, DragEventArgs e)
        {
            Card card = CheckDropEventData(e);
            if (card != null)
            {
                DragEnter(card);
            }
        }

        /// <summary>
        /// Also subscribed on the slot's card. It does nothing while the delay runs, when the slot
        /// is empty or when the dragged card is the slot's own. Otherwise it moves the slot's card
        /// beside the pointer: to the right when the parent has room for the card's width plus 30,
        /// else to the left of the dragged card.
        /// </summary>
        private void DragOver(object sender, DragEventArgs e)
        {
            if (animationDelayStartThreadActive.Length == 0 && card != null)
            {
                Card draggedCard = CheckDropEventData(e);
                if (draggedCard != null && draggedCard != card)
                {
                    FrameworkElement p = card.Parent as FrameworkElement;

                    // The room between the pointer and the right edge of the card's parent,
                    // measured in the parent's coordinates.
                    double distanceFromRight = p.ActualWidth - (e.GetPosition(p).X);

                    if (distanceFromRight > (card.Width + 30.0))
                    {
                        // Example: with OriginalLeft 100 and the pointer 30 into the rectangle,
                        // the card's left becomes 150, which is 20 right of the pointer.
                        Canvas.SetLeft(card, this.OriginalLeft + e.GetPosition(Rectangle).X + 20.0);
                    }
                    else
                    {
                        double dragOffset = draggedCard.DragWidth;

                        // Shifts left by the dragged card's DragWidth and the card's own width.
                        // Example: OriginalLeft 100, pointer 30 in, DragWidth 60 and card width 80
                        // give 100 + 30 - 60 - 80 + 20 = 10.
                        Canvas.SetLeft(card, this.OriginalLeft + e.GetPosition(Rectangle).X - dragOffset - card.Width + 20.0);
                    }


                    // zoom the card so its hidden from view
                    card.Zoom();

                    // prevent the card zooming back when we move the pointer away 
                    card.PreventZoom = true;
                }
            }
        }

        /// <summary>
        /// The leave that follows a card-enter is skipped once. Later leaves go through the shared
        /// DragLeave, whose bounds check ignores moves still inside the rectangle.
        /// </summary>
        private void card_DragLeave(object sender, DragEventArgs e)
        {
            if (ignoreNextCardLeave)
            {
                ignoreNextCardLeave = false;
                return;
            }

            Card draggedCard = CheckDropEventData(e);
            if (draggedCard != null)
            {
                DragLeave(draggedCard, e);
            }
        }

        /// <summary>
        /// Only a different card counts. It marks the card's next leave to be ignored, re-applies
        /// the slot highlight (starting the delay only if none is running) and repositions at once
        /// through DragOver.
        /// </summary>
        private void card_DragEnter(object sender, DragEventArgs e)
        {
            Card draggedCard = CheckDropEventData(e);
            if (draggedCard != null && draggedCard != card)
            {
                ignoreNextCardLeave = true;
                DragEnter(draggedCard);
                DragOver(sender, e);
            }
        }

        /// <summary>
        /// Puts any current card back to its resting size and place and restores the slot's resting
        /// style before handing the dragged card to AddCard, so the slot does not stay highlighted
        /// after the drop. Dropping the slot's own card still goes through AddCard.
        /// </summary>
        private void Drop(object sender, DragEventArgs e)
        {
            Card draggedCard = CheckDropEventData(e);
            if (draggedCard != null)
            {
                if (card != null)
                {
                    card.PreventZoom = false;

                    card.ResetSize();
                    Canvas.SetLeft(card, OriginalLeft);
                    Canvas.SetTop(card, OriginalTop);
                }

                Rectangle.StrokeThickness = 1;
                Rectangle.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 4, 4 });

                if (OriginalFill != null)
                {
                    Rectangle.Fill = OriginalFill;
                }

                AddCard(draggedCard);
            }
        }

        /// <summary>
        /// Runs a storyboard that animates the card's Height from 0 up to its current value over
        /// 0.3 s, accelerating over the first 10%. FillBehavior.Stop drops the animated value at
        /// the end, so Height returns to its base value.
        /// </summary>
        private void AnimateCardAway(Card c)
        {
            double ANIMATION_SECONDS = 0.3;

            Storyboard s = new Storyboard();
            s.FillBehavior = FillBehavior.Stop;

            // Make the height animation
            DoubleAnimation heightAnimation = new DoubleAnimation(0, c.Height, TimeSpan.FromSeconds(ANIMATION_SECONDS));
            heightAnimation.AccelerationRatio = 0.1;

            Storyboard.SetTarget(heightAnimation, c);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(Canvas.HeightProperty));

            s.Children.Add(heightAnimation);

            s.Begin(c, true);
        }

        /// <summary>
        /// Bounds test in the rectangle's own coordinates, inclusive of the edges: true only for 0
        /// ≤ X ≤ ActualWidth and 0 ≤ Y ≤ ActualHeight.
        /// </summary>
        private bool OverRectangle(DragEventArgs e)
        {
            if (e.GetPosition(Rectangle).X >= 0)
            {
                if (e.GetPosition(Rectangle).X <= Rectangle.ActualWidth)
                {
                    if (e.GetPosition(Rectangle).Y >= 0)
                    {
                        if (e.GetPosition(Rectangle).Y <= Rectangle.ActualHeight)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        
    }
}
