using QsortPCL.Data;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace QSort
{
    /// <summary>
    /// Interaction logic for Card.xaml
    /// </summary>
    public partial class Card
    {
        /// <summary>
        /// Raised by each presort button after PreSort is set and the card is reset to default
        /// size; the selection passed always equals the new PreSort.
        /// </summary>
        public delegate void ButtonPressHandler(Card card, PreSortClass selection);

        public event ButtonPressHandler ButtonPressEvent;

        private bool animateCardZoom = true;

        // Card default size, used when resizing, e.g. when unloading layout or reloading the gif
        // Public, accessible to MainWindow, used when dragging is stopped
        public const int DEFAULT_WIDTH = 228;
        public const int DEFAULT_HEIGHT = 141;

        // Default font size, for when card text font size not specified
        private const int DEFAULT_FONT_SIZE = 14;

        /// <summary>
        /// none is the state before any button press; left, centre and right match the Disagree,
        /// Neutral and Agree buttons.
        /// </summary>
        public enum PreSortClass { none, left, centre, right };

        private Statement statement;

        /// <summary>
        /// Zero in originalWidth or originalHeight means no zoom is in effect; Zoom captures them
        /// only then and UnZoom does nothing while they are zero.
        /// </summary>
        private double originalWidth;
        private double originalHeight;
        private double originalLeft;
        private double originalTop;
        private int originalZIndex;

        private const double DEFAULT_HOVER_ZOOM = 1.5;
        /// <summary>
        /// Milliseconds the pointer must stay over the card, with no further movement, before it
        /// zooms.
        /// </summary>
        private const int HOVER_DELAY_TIME = 500;

        private bool preventZoomOnce;
        private bool zoomPending;
        private bool unzoomPending;
        private Storyboard unzoomSB;
        private Storyboard zoomSB;
        private Thread delayZoomThread;
        /// <summary>
        /// State shared with the hover thread: empty when idle, then "start", "waiting", "restart"
        /// or "cancel".
        /// </summary>
        private string delayZoomThreadActive = "";
        private readonly object delayZoomLock = new object();

        public Statement Statement
        {
            get { return this.statement; }
            // Setting the statement rebuilds the card content at once, so the named child elements
            // must already exist.
            set { this.statement = value; this.PopulateCard(); }

        }
        public MainWindow MainWindow { get; set; }

        public PreSortClass PreSort { get; set; }

        /// <summary>
        /// Controller for disabling zoom effect.
        /// </summary>
        public bool PreventZoom { private get; set; }

        /// <summary>
        /// The mouse pointer's location on the card when a drag
        /// operation begins.
        /// </summary>
        public Point GrabPoint { get; set; }

        /// <summary>
        /// The width of the card when a drag operation began.
        /// </summary>
        public Double DragWidth { get; set; }

        /// <summary>
        /// The height of the card when a drag operation began.
        /// </summary>
        public Double DragHeight { get; set; }

    }
    
}
