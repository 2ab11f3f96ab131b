using QsortPCL.Data;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;




namespace QSort
{
    /// <summary>
    /// Interaction logic for Card.xaml
    /// </summary>
    public partial class Card : UserControl
    {
        /// <summary>
        ///  Default constructor. 
        /// </summary>
        public Card()
        {
            InitializeComponent();
            // Ensure default dimensions are set
            this.Width = DEFAULT_WIDTH;
            this.Height = DEFAULT_HEIGHT;

            PreSort = PreSortClass.none;
        }

        /// <summary>
        /// Copy constructor. Copies the statement argument
        /// to a new card created.
        /// </summary>
        /// <param name="c"></param>
        public Card(Card c)
        {
            // Only the statement field is copied; InitializeComponent is not called, so this card
            // has no child elements, default size or presort value.
            this.statement = c.statement;
        }
                       
        /// <summary>
        /// Populates the layout of the card using the data read in from XML.
        /// </summary>
        private void PopulateCard()
        {
            // Both null and empty text collapse the text block, so image sizing below sees a text
            // length of zero.
            if (this.statement.Text != null && this.statement.Text.Length > 0)
            {
                this.StatementText.Visibility = System.Windows.Visibility.Visible;

                this.StatementText.Text = this.statement.Text;

                // A TextSize of zero means unspecified and falls back to DEFAULT_FONT_SIZE.
                if (this.statement.TextSize != 0) {  
                  this.StatementText.FontSize = this.statement.TextSize;
                }
                else {
                    this.StatementText.FontSize = DEFAULT_FONT_SIZE;
                }
            }
            else
            {
                this.StatementText.Text = "";
                this.StatementText.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (this.statement.Image != null)
            {
                this.StatementImage.Source = new BitmapImage(this.statement.Image.Uri);
                this.StatementImage.ToolTip = this.statement.Image.Alt;

                // With text present, an image narrower than 1.25 times the card ratio is fixed at
                // 77% of card height, leaving room for text; at 228 by 141 that is about 108.6
                // high, and a 400 by 300 source becomes about 144.8 wide. Wider images keep their
                // natural size.
                if (this.StatementImage.Source.Width / this.StatementImage.Source.Height < (this.Width / this.Height) * 1.25 && this.StatementText.Text.Length > 0)
                {
                    this.StatementImage.Height = this.Height * 0.77;
                    this.StatementImage.Width = this.StatementImage.Height / this.StatementImage.Source.Height * this.StatementImage.Source.Width;
                }
                else if (this.StatementImage.Source.Width / this.StatementImage.Source.Height < (this.Width / this.Height) * 1.2 && this.StatementText.Text.Length == 0)
                {
                    this.StatementImage.Height = this.Height * 0.9;
                    this.StatementImage.Width = this.StatementImage.Height / this.StatementImage.Source.Height * this.StatementImage.Source.Width;
                }
            }

            if (this.statement.Video != null)
            {
                this.StatementVideo.Source = this.statement.Video.Uri;
                this.StatementVideo.ToolTip = this.statement.Video.Alt;
            }
        }

        /// <summary>
        /// Resets the size of the card to its default width and height,
        /// and clears the original position storage variables to allow
        /// the card to store its position and size before the next zoom operation.
        /// </summary>
        public void ResetSize()
        {
            this.Width = DEFAULT_WIDTH;
            this.Height = DEFAULT_HEIGHT;

            // Zero in originalLeft or originalTop means no position was stored, so the card stays
            // where it is on that axis.
            if (this.originalLeft != 0)
                Canvas.SetLeft(this, this.originalLeft);

            if (this.originalTop != 0)
                Canvas.SetTop(this, this.originalTop);

            Canvas.SetZIndex(this, this.originalZIndex);

            this.originalWidth = 0;
            this.originalHeight = 0;
            this.originalTop = 0;
            this.originalLeft = 0;
            this.originalZIndex = 0;
        }

        /// <summary>
        /// Prevents a zoom effect happening on the next MouseOver event.
        /// </summary>
        /// <remarks>
        /// Used when the drag operation of a card finishes while the mouse still
        /// rests on the card, which would trigger the zoom effect upon release of
        /// the mouse button.
        /// </remarks>
        public void PreventZoomOnce()
        {
            this.preventZoomOnce = true;
        }

        /// <summary>
        /// Prevents or allows a zoom effect to occur on the next MouseOver event.
        /// </summary>
        /// <param name="prevent">Set to true to prevent zoom on next MouseOver event.</param>
        public void PreventZoomOnce(bool prevent)
        {
            this.preventZoomOnce = prevent;
        }

        /// <summary>
        /// Zooms the card out when it is hovered over with the mouse pointer.
        /// </summary>
        public void Zoom()
        {
            if (this.preventZoomOnce)
            {
                this.preventZoomOnce = false;
                return;
            }
            
            if (this.PreventZoom) { return; }

            // The card is already at zoom size or larger, for example 342 wide for 228 times 1.5.
            if (this.Width >= DEFAULT_WIDTH * DEFAULT_HOVER_ZOOM) { return; }

            // Only one storyboard runs at a time; a zoom requested during an unzoom is dropped
            // here.
            if (zoomSB != null) { return; }
            if (unzoomSB != null) 
            {
                return;
            }

            this.Focus();

            // Ensure original values aren't initialized more than once
            if (originalWidth == 0 || originalHeight == 0)
            {
                originalWidth = this.Width;
                originalHeight = this.Height;
                originalZIndex = Canvas.GetZIndex(this);
            }

            var stmtAreaPosition = VisualTreeHelper.GetOffset(this);
            originalLeft = stmtAreaPosition.X;
            originalTop = stmtAreaPosition.Y;

            double zoomWidth = DEFAULT_WIDTH * DEFAULT_HOVER_ZOOM;
            double zoomHeight = DEFAULT_HEIGHT * DEFAULT_HOVER_ZOOM;

            // Amount to shift card up and/or left to zoom
            double deltaWidth = (originalWidth - zoomWidth) / 2;
            double newLeft = Canvas.GetLeft(this) + deltaWidth;

            double deltaHeight = (originalHeight - zoomHeight) / 2;
            double newTop = Canvas.GetTop(this) + deltaHeight;

            // May need to shift card down and/or right (additional amount) if off-screen
            newLeft = Math.Max(0, newLeft);
            newTop = Math.Max(0, newTop);

            // The parent must be a Canvas. The clamp uses the zoom size, so the enlarged card
            // stays inside it.
            newLeft = Math.Min(newLeft, ((Canvas)this.Parent).ActualWidth - zoomWidth);
            newTop = Math.Min(newTop, ((Canvas)this.Parent).ActualHeight - zoomHeight);

            // Raises the zoomed card above its neighbours; UnZoom and ResetSize restore the stored
            // z-index.
            Canvas.SetZIndex(this, 10);

            Canvas.SetLeft(this, newLeft);
            Canvas.SetTop(this, newTop);

            this.Width = zoomWidth;
            this.Height = zoomHeight;

            if (animateCardZoom)
            {
                // Create a storyboard to animate the zoom
                double animDuration = 200.0 / 1000.0;
                zoomSB = new Storyboard();
                zoomSB.Completed += sbZoom_Completed;
                // FillBehavior.Stop drops the animated values when the storyboard ends, so the
                // local values set above are the ones that remain.
                zoomSB.FillBehavior = FillBehavior.Stop;

                // Create and animate new Left coordinate for Card
                var daLeft = new DoubleAnimation(this.originalLeft, newLeft, new Duration(TimeSpan.FromSeconds(animDuration)));
                // params are: Double from to Duration
                daLeft.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daLeft, this);
                Storyboard.SetTargetProperty(daLeft, new PropertyPath(Canvas.LeftProperty));
                zoomSB.Children.Add(daLeft);

                var daTop = new DoubleAnimation(this.originalTop, newTop, new Duration(TimeSpan.FromSeconds(animDuration)));
                daTop.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daTop, this);
                Storyboard.SetTargetProperty(daTop, new PropertyPath(Canvas.TopProperty));
                zoomSB.Children.Add(daTop);

                var daWidth = new DoubleAnimation(originalWidth, zoomWidth, new Duration(TimeSpan.FromSeconds(animDuration)));
                daWidth.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daWidth, this);
                Storyboard.SetTargetProperty(daWidth, new PropertyPath(WidthProperty));
                zoomSB.Children.Add(daWidth);

                var daHeight = new DoubleAnimation(originalHeight, zoomHeight, new Duration(TimeSpan.FromSeconds(animDuration)));
                daHeight.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daHeight, this);
                Storyboard.SetTargetProperty(daHeight, new PropertyPath(HeightProperty));
                zoomSB.Children.Add(daHeight);

                // Add to visual tree and start the animation
                zoomSB.Begin(this, true);
            }
        }

        /// <summary>
        /// Un-zooms the card when the mouse pointer moves away from the card.
        /// </summary>
        public void UnZoom()
        {
            // Nothing was stored by Zoom, so there is no size or position to return to.
            if (originalWidth == 0 || originalHeight == 0) return;

            if (this.PreventZoom) { return; }

            if (preventZoomOnce)
            {
                this.preventZoomOnce = false;
                return;
            }
            if (unzoomSB != null) { return; }
            // An unzoom during the zoom animation stops it and is replayed from sbZoom_Completed
            // through unzoomPending.
            if (zoomSB != null)
            {
                zoomSB.Stop();
                this.unzoomPending = true;
                return;
            }

            // Store the current position and size for animation
            var stmtAreaPosition = VisualTreeHelper.GetOffset(this);

            Canvas.SetLeft(this, originalLeft);
            Canvas.SetTop(this, originalTop);

            this.Width = originalWidth;
            this.Height = originalHeight;

            if (animateCardZoom)
            {
                // Create a storyboard to animate the zoom
                double animDuration = 200.0 / 1000.0;
                unzoomSB = new Storyboard();
                unzoomSB.Completed += sbUnZoom_Completed;  // happens when original sb completes, even if stopped
                unzoomSB.FillBehavior = FillBehavior.Stop;

                // Create and animate new Left coordinate for Card
                var daLeft = new DoubleAnimation(stmtAreaPosition.X, originalLeft, new Duration(TimeSpan.FromSeconds(animDuration)));
                // params are: Double from to Duration
                daLeft.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daLeft, this);
                Storyboard.SetTargetProperty(daLeft, new PropertyPath(Canvas.LeftProperty));
                unzoomSB.Children.Add(daLeft);

                var daTop = new DoubleAnimation(stmtAreaPosition.Y, originalTop, new Duration(TimeSpan.FromSeconds(animDuration)));
                daTop.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daTop, this);
                Storyboard.SetTargetProperty(daTop, new PropertyPath(Canvas.TopProperty));
                unzoomSB.Children.Add(daTop);

                var daWidth = new DoubleAnimation(this.ActualWidth, originalWidth, new Duration(TimeSpan.FromSeconds(animDuration)));
                daWidth.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daWidth, this);
                Storyboard.SetTargetProperty(daWidth, new PropertyPath(WidthProperty));
                unzoomSB.Children.Add(daWidth);

                var daHeight = new DoubleAnimation(this.ActualHeight, originalHeight, new Duration(TimeSpan.FromSeconds(animDuration)));
                daHeight.AccelerationRatio = 0.1;
                Storyboard.SetTarget(daHeight, this);
                Storyboard.SetTargetProperty(daHeight, new PropertyPath(HeightProperty));
                unzoomSB.Children.Add(daHeight);

                // Add to visual tree and start the animation
                unzoomSB.Begin(this, true);
            }

            // Clearing the stored values lets the next Zoom capture fresh originals and lets
            // UnZoom tell that no zoom is active.
            Canvas.SetZIndex(this, this.originalZIndex);

            // Reset the original values
            originalWidth = 0;
            originalHeight = 0;
            originalLeft = 0;
            originalTop = 0;
        }

        private void sbZoom_Completed(object sender, EventArgs e)
        {
            this.zoomSB = null;

            if (unzoomPending)
            {
                this.unzoomPending = false;
                this.UnZoom();
            }

        }

        private void sbUnZoom_Completed(object sender, EventArgs e)
        {
            this.unzoomSB = null;
            
            if (zoomPending)
            {
                this.zoomPending = false;
                this.Zoom();
            }
        }

        /// <summary>
        /// Starts the hover delay thread if it hasn't been started already.
        /// </summary>
        private void DelayedZoom()
        {
            // Checked once without the lock and again inside it so only one hover thread starts.
            if (this.delayZoomThreadActive.Length == 0)
            {
                // The field is reassigned, so a separate object is locked.
                lock (this.delayZoomLock)
                {
                    if (this.delayZoomThreadActive.Length == 0)
                    {
                        // Start the delayed zoom in thread if its not already active
                        this.delayZoomThreadActive = "start";
                        this.delayZoomThread = new Thread(this.DoDelayedZoom);
                        this.delayZoomThread.Start();
                    }
                }
            }
            else if (this.delayZoomThreadActive == "waiting")
            {
                lock (this.delayZoomLock)
                {
                    if (this.delayZoomThreadActive.Length > 0)
                    {
                        this.delayZoomThreadActive = "restart";
                    }
                }
            }
        }

        /// <summary>
        /// Stops the delayed zoom time thread (if it's active) then executes the 
        /// unzoom function.
        /// </summary>
        private void DelayedUnzoom()
        {
            if (this.delayZoomThreadActive.Length > 0)
            {
                lock (this.delayZoomLock)
                {
                    if (this.delayZoomThreadActive.Length > 0)
                    {
                        // Tells the hover thread to end without zooming at its next 50 ms check.
                        this.delayZoomThreadActive = "cancel";
                    }
                }
            }
            // UnZoom runs on the UI thread at Background priority, after pending input is
            // processed.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    this.UnZoom();
                }
            ));
        }

        /// <summary>
        /// Runs off the UI thread: it polls every 50 ms until HOVER_DELAY_TIME passes with no
        /// restart, then asks the dispatcher to Zoom if the pointer is still over the card.
        /// </summary>
        private void DoDelayedZoom()
        {
            DateTime time;
            lock(this.delayZoomLock)
            {
                if (this.delayZoomThreadActive.Length > 0)
                {
                    time = DateTime.Now;
                    do
                    {
                        // Overwrites a "restart" seen on the previous pass, so each movement
                        // restarts the delay only once. The lock is released only while waiting,
                        // so a "cancel" is always seen before this line runs again.
                        this.delayZoomThreadActive = "waiting";
                        Monitor.Wait(this.delayZoomLock, 50);
                        if (this.delayZoomThreadActive == "restart")
                        {
                            time = DateTime.Now;
                        }

                        if (this.delayZoomThreadActive.Length == 0
                            || this.delayZoomThreadActive == "cancel")
                        {
                            this.delayZoomThreadActive = "";
                            return;
                        }

                    } while (DateTime.Now - time < TimeSpan.FromMilliseconds(HOVER_DELAY_TIME));

                    this.delayZoomThreadActive = "";

                    // If still hovering, zoom the card using the Dispatcher
                    if (this.IsMouseOver)
                    {
                        this.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Background,
                            new Action(() =>
                                {
                                    this.Zoom();
                                })
                            );
                    }

                }
            }

        }

        private void Left_Click(object sender, RoutedEventArgs e)
        {
            this.PreSort = PreSortClass.left;
            this.ResetSize();
            // Raised without a null check, so a handler must be attached before any presort button
            // is pressed.
            this.ButtonPressEvent(this, PreSortClass.left);

        }

        private void Centre_Click(object sender, RoutedEventArgs e)
        {
            this.PreSort = PreSortClass.centre;
            this.ResetSize();
            this.ButtonPressEvent(this, PreSortClass.centre);

        }

        private void Right_Click(object sender, RoutedEventArgs e)
        {
            this.PreSort = PreSortClass.right;

            this.ResetSize();
            this.ButtonPressEvent(this, PreSortClass.right);

        }

        private void UserControl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.DelayedZoom();
        }

        private void UserControl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.DelayedUnzoom();
        }

        private void UserControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Every movement over the card restarts the hover delay while the thread is waiting.
            this.DelayedZoom();
        }
        
    }
}
