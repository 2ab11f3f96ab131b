/*
 * Runs a card-sorting test window. On load it sets up logging, reads its settings from the
 * registry (writing defaults back when values are missing), builds paired local-file and REST
 * stores for topics and results, and then lets the user pick a topic. LoadTopic turns each
 * statement of the chosen topic into a Card in area 1. From there cards move, by drag and drop or
 * by card buttons, into three rough sort lists in area 2 and on into the qsortArea grid, which can
 * push a displaced card back out. The area lists mirror the cards on each canvas and are changed
 * during sorting through MoveCardToArea and RemoveCardFromAllAreas, after which layout, area
 * collapse and the remaining-card label are worked out again from the list counts. When the grid
 * reports completion the result gets its end time and the submit dialog sends it; the topic and
 * the submitted flag decide whether closing asks for confirmation.
 */
using QsortPCL.Dao;
using QsortPCL.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;

namespace QSort
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Combines the local and remote topic stores built in InitialiseDAOs. Its OnlineMode
        /// follows the menu check box, and its IsOnline is read after every network call in this
        /// window to set the title.
        /// </summary>
        private TopicManager topicManager;
        /// <summary>
        /// Both topic stores get the same clientId. The local one is rooted in the client's
        /// subfolder of dataLocation and also supplies the folder opened from the menu and the
        /// start folder of the validation dialog.
        /// </summary>
        private TopicDAO localTopicDAO;
        private TopicDAO remoteTopicDAO;

        /// <summary>
        /// Creates the Result object for each test and works through the local and remote result
        /// stores; the synchronise menu item calls its PurgeResults.
        /// </summary>
        private ResultManager resultManager;
        private ResultDAO localResultDAO;
        private ResultDAO remoteResultDAO;

        /// <summary>
        /// Filled by ReadSettings before InitialiseDAOs runs. clientId names the per-client
        /// subfolder under dataLocation, and apiUrl is handed to both REST stores.
        /// </summary>
        private string clientId;
        private string dataLocation;
        private string apiUrl;

        /// <summary>
        /// A full key path that starts with the hive name, which is the form Registry.GetValue and
        /// Registry.SetValue expect; every value name below is read from this one key.
        /// </summary>
        private static string REGISTRY_PATH = "HKEY_CURRENT_USER" + "\\" + "SOFTWARE" + "\\" + "Calvevia" + "\\" + "QSort";
        private static string REGISTRY_CLIENT_ID = "client";
        private static string REGISTRY_DATA_LOCATION = "dataLocation";
        private static string REGISTRY_API_URI = "api";
        private static string REGISTRY_START_ONLINE = "online";

        private static string DEFAULT_CLIENT_ID = "default";
        private static string DEFAULT_API_URI = "http://test.sorting-server.example/api";
        /// <summary>
        /// Always used for the log folder, and used as the data folder when the registry holds no
        /// data location.
        /// </summary>
        private static string DEFAULT_DATA_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Calvevia" + Path.DirectorySeparatorChar + "QSort";
        private static string LOG_FILE_NAME = "QSort.log";
        private static string SCREENSHOT_FILE_NAME = "QSortScreenshot.png";

        /// <summary>
        /// Height in pixels given to the completed bar row when the grid reports completion; a
        /// height of zero hides the row again.
        /// </summary>
        private static double COMPLETED_BAR_HEIGHT = 40;

        /// <summary>
        /// Null until a topic is loaded. Window_Closing and CancelTest treat a non-null topic as a
        /// test in progress.
        /// </summary>
        private Topic topic = null;

        /// <summary>
        /// Created fresh by CreateNewResults for each loaded topic and set to null when a test is
        /// discarded; its EndTime and Results are filled when the grid is completed and submitted.
        /// </summary>
        private Result result = null;

        /// <summary>
        /// Replaced by MenuItemTestCardSort_Click with a menu header's text. LayoutArea1 gives any
        /// string it does not recognise the straight bottom-to-top layout, which is also the layout
        /// of this default.
        /// </summary>
        private string cardSortMode = "straightbottomtop";

        // The card currently being dragged
        private Card activeCard = null;
        /// <summary>
        /// Window coordinates of the mouse press on preActiveCard; window_MouseMove measures from
        /// here to decide when the press becomes a drag.
        /// </summary>
        private Point preActiveCardPosition;

        /// <summary>
        /// Card under the last mouse press, waiting to become activeCard once the mouse moves far
        /// enough. Mouse up clears it, so a plain click never starts a drag.
        /// </summary>
        private Card preActiveCard = null;

        // Adorner showing the card while it is dragged
        DraggedAdorner draggedAdorner = null;

        // Contents of area for rough sorting
        private List<Card> area1Cards = new List<Card>();

        // Contents of area for rough sorting
        private List<Card> area2LeftCards = new List<Card>();
        /// <summary>
        /// Each list mirrors the cards in one zone of area 2, newest first because MoveCardToArea
        /// inserts at index 0. CheckForEmptyAreas and AnimateCardsRemainingLabel read only the list
        /// counts, so a list and its canvas children must change together.
        /// </summary>
        private List<Card> area2CentreCards = new List<Card>();
        private List<Card> area2RightCards = new List<Card>();

        // Cards made from the topic's statements; a statement that fails to load has none
        private int cardCount = 0;

        /// <summary>
        /// True while that area's grid column or row has been animated down to a sliver. The flags
        /// keep the same collapse or expand animation from being started twice.
        /// </summary>
        private bool area1Hidden = false;
        private bool area2Hidden = false;

        /// <summary>
        /// Set when the submit dialog reports success and reset by any card move, so Window_Closing
        /// asks for confirmation whenever there is unsaved sorting.
        /// </summary>
        private bool submitted = false;

        /// <summary>
        /// Built up by settings_ValidationEventHandler during one ValidateTopicsXML run; if the
        /// string is still empty after reading, the file passed.
        /// </summary>
        private string xmlValidationErrors;

        public static readonly DependencyProperty IsMenuVisibleProperty =
            DependencyProperty.Register("IsMenuVisible", typeof(Boolean), typeof(MainWindow));

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the three start-up stages in order. Logging comes first so that later failures can
        /// be logged, then settings, then the stores. A settings failure is reported but start-up
        /// goes on with whatever fields were read; a store failure ends the program.
        /// </summary>
        private void InitialiseApp()
        {
            try
            {
                InitialiseLogging();
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Error setting up QSort application logging.", "QSort Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            QsortPCL.Logging.Instance.info("Application startup. User Timezone: {0}", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now));

            try
            {
                ReadSettings();
            }
            catch (Exception e)
            {
                QsortPCL.Logging.Instance.error("Error reading settings from registry: {0}", e.Message);
                MessageBox.Show(this, "Error reading QSort application settings. Please contact the the QSort administrator before continuing", "QSort Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            QsortPCL.Logging.Instance.info("Application startup. Client ID: {0}", clientId);
            QsortPCL.Logging.Instance.info("Application startup. API URL: {0}", apiUrl);
            QsortPCL.Logging.Instance.info("Application startup. Data location: {0}", dataLocation);

            try
            {
                // InitialiseDAOs reads clientId, dataLocation, apiUrl and the online check box, so
                // it has to come after ReadSettings.
                InitialiseDAOs();
            }
            catch (Exception exc)
            {
                QsortPCL.Logging.Instance.error("Error loading DAOs: {0}", exc.Message);
                MessageBox.Show(this, "Error opening QSort application storage. Please contact the the QSort administrator before continuing", "QSort Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Nothing can run without the stores, so the program closes.
                Application.Current.Shutdown();
                // Shutdown does not stop the caller. resultManager stays null when construction
                // fails before it is assigned, and Window_Loaded checks for that null to skip
                // topic selection.
                return;
            }

            QsortPCL.Logging.Instance.info("Application startup. {0} local topic files found", localTopicDAO.list().Count);
            QsortPCL.Logging.Instance.info("Application startup. {0} local result files found", localResultDAO.list().Count);
        }

        /// <summary>
        /// Creates the client folder first because both local file stores are rooted in it;
        /// CreateDirectory does nothing when the folder already exists. Each manager pairs a file
        /// store with a REST store for the same client.
        /// </summary>
        private void InitialiseDAOs()
        {
            // Prepare client folder
            Directory.CreateDirectory(dataLocation + Path.DirectorySeparatorChar + clientId);

            // Topics
            localTopicDAO = new WindowsFileTopicDAO(clientId, dataLocation + Path.DirectorySeparatorChar + clientId);
            remoteTopicDAO = new RESTTopicDAO(clientId, apiUrl);
            topicManager = new TopicManager(localTopicDAO, remoteTopicDAO);

            // Results
            localResultDAO = new WindowsFileResultDAO(clientId, dataLocation + Path.DirectorySeparatorChar + clientId);
            remoteResultDAO = new RESTResultDAO(clientId, apiUrl);
            resultManager = new ResultManager(localResultDAO, remoteResultDAO);

            // Both managers start online; the start-online setting read into the menu item decides.
            topicManager.OnlineMode = MenuItemOnlineMode.IsChecked;
            resultManager.OnlineMode = MenuItemOnlineMode.IsChecked;
        }

        private void MainWindow_ValidationError(object sender, ValidationEventArgs e)
        {
            MessageBox.Show("Topic file error: " + e.Exception.Message + "\r\nLine: " + e.Exception.LineNumber + "Pos: " + e.Exception.LinePosition);
            QsortPCL.Logging.Instance.warn("Topic file error: " + e.Exception.Message + "\r\nLine: " + e.Exception.LineNumber + "Pos: " + e.Exception.LinePosition);
        }

        /// <summary>
        /// The log always goes under DEFAULT_DATA_FOLDER because this runs before ReadSettings has
        /// read dataLocation. The writer opens in append mode, so each run adds to the same log
        /// file.
        /// </summary>
        private void InitialiseLogging()
        {
            Directory.CreateDirectory(DEFAULT_DATA_FOLDER);
            QsortPCL.Logging.Instance.Writer = new StreamWriter(DEFAULT_DATA_FOLDER + Path.DirectorySeparatorChar + LOG_FILE_NAME, true);
        }

        /// <summary>
        /// Two 32-bit fields in declared order match the layout of the Win32 POINT structure that
        /// GetCursorPos fills.
        /// </summary>
        private struct Win32Point
        {
            public Int32 X;
            public Int32 Y;
        };
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern Boolean GetCursorPos(ref Win32Point pt);

        /// <summary>
        /// Returns the cursor position in screen pixels. Unlike Mouse.GetPosition it keeps updating
        /// while DoDragDrop holds the mouse, which is why OnGiveFeedback and the adorner's start
        /// position use it.
        /// </summary>
        public static Point Win32GetCursorPos()
        {
            Win32Point w32Mouse = new Win32Point();
            GetCursorPos(ref w32Mouse);
            return new Point(w32Mouse.X, w32Mouse.Y);
        }

        /// <summary>
        /// Missing values for the data location and the API address are written back to the
        /// registry, so later runs read the same defaults. A missing client id falls back to the
        /// default without being stored.
        /// </summary>
        private void ReadSettings()
        {
            // Read setting from registry, or create some defaults if they are not present
            // GetValue gives null rather than the default while the key itself does not exist yet.
            clientId = (string)Microsoft.Win32.Registry.GetValue(REGISTRY_PATH, REGISTRY_CLIENT_ID, DEFAULT_CLIENT_ID) ?? DEFAULT_CLIENT_ID;

            dataLocation = (string)Microsoft.Win32.Registry.GetValue(REGISTRY_PATH, REGISTRY_DATA_LOCATION, null);
            if (dataLocation == null)
            {
                Microsoft.Win32.Registry.SetValue(REGISTRY_PATH, REGISTRY_DATA_LOCATION, DEFAULT_DATA_FOLDER);
                dataLocation = DEFAULT_DATA_FOLDER;
            }

            apiUrl = (string)Microsoft.Win32.Registry.GetValue(REGISTRY_PATH, REGISTRY_API_URI, null);
            if (apiUrl == null)
            {
                Microsoft.Win32.Registry.SetValue(REGISTRY_PATH, REGISTRY_API_URI, DEFAULT_API_URI);
                apiUrl = DEFAULT_API_URI;
            }

            // On a first run the SetValue calls above have already created the key, so a missing
            // online value returns the default 1 rather than null. The stored value must be
            // numeric for the int cast to work. Any non-zero value means start online, and
            // InitialiseDAOs copies this check state into both managers.
            MenuItemOnlineMode.IsChecked = ((int)Microsoft.Win32.Registry.GetValue(REGISTRY_PATH, REGISTRY_START_ONLINE, 1)) == 0 ? false : true;
        }

        // END INITIALISATION

        private void UserSelectTopic()
        {
            // Lets the user choose from the topic list, fetches the chosen topic through
            // DownloadProgress and hands it to LoadTopic. If fetching the list fails, the dialog
            // still opens with whatever Topics holds. The title is refreshed after each network
            // step.
            TopicSelection topicSelection = new TopicSelection();

            try
            {
                topicSelection.Topics = topicManager.GetTopics();
            }
            catch (Exception e)
            {
                QsortPCL.Logging.Instance.error("Error loading topics: {0}", e.Message);
                MessageBox.Show("Problem loading topics: " + e.Message, "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Refreshes the title with the connection state left by the GetTopics call, before the
            // dialog opens.
            ShowOnline(topicManager.IsOnline, MenuItemOnlineMode.IsChecked);

            // The dialog is modal. A null Topic afterwards ends the method without loading
            // anything.
            topicSelection.ShowDialog();
            if (topicSelection.Topic != null)
            {
                Topic newTopic = null;

                // On failure the progress window is closed here before returning. On success the
                // downloaded topic is passed on, and a null topic loads nothing.
                DownloadProgress downloadProgress = new DownloadProgress(topicManager);

                try
                {
                    newTopic = downloadProgress.DownloadTopic(topicSelection.Topic.Id);
                }
                catch (Exception e)
                {
                    QsortPCL.Logging.Instance.error("Error loading topic {0}: {1}", topicSelection.Topic.Id, e.Message);
                    MessageBox.Show("Problem loading topic: " + e.Message, "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    downloadProgress.Close();
                    return;
                }

                ShowOnline(topicManager.IsOnline, MenuItemOnlineMode.IsChecked);

                if (newTopic != null)
                {                    
                    LoadTopic(newTopic);                    
                }
            }
        }

        /// <summary>
        /// Replaces the current test with newTopic. It asks before discarding a test in progress,
        /// stops if consent is refused, starts a new Result, builds one card per statement in area
        /// 1, then lays out and reveals the areas. Any exception outside the per-statement handling
        /// is logged and shown, and the window is left in whatever state had been reached.
        /// </summary>
        private void LoadTopic(Topic newTopic)
        {
            try
            {
                // CancelTest returns false only when the user keeps the current test; in that case
                // nothing here changes.
                if (CancelTest())
                {
                    ClearCardsFromAllAreas();

                    // A topic without a consent message skips the dialog. A refusal returns before
                    // the topic or result is replaced, but after the cards have already been
                    // cleared.
                    if (newTopic.ConsentMessage != null)
                    {
                        Consent consentDialog = new Consent();
                        consentDialog.Message = newTopic.ConsentMessage;
                        consentDialog.DisagreeMessage = newTopic.ConsentDisagreeMessage;
                        
                        bool consent = consentDialog.GetConsent();
                        if (!consent)
                        {
                            QsortPCL.Logging.Instance.info("User did not give consent. Not showing test");
                            return;
                        }

                        QsortPCL.Logging.Instance.info("User gave consent. Showing test");
                    }

                    this.topic = newTopic;                        

                    // CreateNewResults reads topic.Id and topic.Checksum, so it must follow the
                    // assignment above.
                    CreateNewResults();

                    foreach (Statement statement in this.topic.Statements)
                    {
                        Card card = new Card();

                        // Each statement has its own handler, so a bad icon, colour or other
                        // failure drops only that card and shows a message. The card joins area 1
                        // only after all of its settings succeed, which keeps cardCount equal to
                        // the cards actually shown.
                        try{
                            card.Statement = statement;                                                    

                            // Set the rough sort area labels
                            if (topic.RoughSort != null && topic.RoughSort.Count >= 3)
                            {
                                //the Disagree button
                                try
                                {
                                    // RoughSort entries 0, 1 and 2 style the Disagree, Neutral and
                                    // Agree buttons; a topic with fewer than three entries keeps
                                    // the card's own look. Each block rethrows with the area name
                                    // so the per-statement handler can report which area failed.
                                    if (topic.RoughSort[0].Icon != null)
                                    {
                                        card.DisagreeIcon.Source = new BitmapImage(topic.RoughSort[0].Icon);
                                    }
                                    if (topic.RoughSort[0].Title != null)
                                    {
                                        card.Disagree.ToolTip = topic.RoughSort[0].Title;
                                    }
                                    if (topic.RoughSort[0].Colour != null)
                                    {
                                        // ConvertFromString accepts any brush string
                                        // BrushConverter understands, such as a named colour or a
                                        // #AARRGGBB value; anything else throws and drops this
                                        // card.
                                        card.Disagree.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(topic.RoughSort[0].Colour);
                                    }
                                }
                                catch (Exception e)
                                {
                                    QsortPCL.Logging.Instance.warn("Rough sort area configuration problem with the \"Disagree\" area: " + e.Message);
                                    throw new Exception("Rough sort area configuration problem with the \"Disagree\" area: " + e.Message);
                                }

                                //the Neutral button
                                try
                                {
                                    if (topic.RoughSort[1].Icon != null)
                                    {
                                        card.NeutralIcon.Source = new BitmapImage(topic.RoughSort[1].Icon);
                                    }
                                    if (topic.RoughSort[1].Title != null)
                                    {
                                        card.Neutral.ToolTip = topic.RoughSort[1].Title;
                                    }
                                    if (topic.RoughSort[1].Colour != null)
                                    {
                                        card.Neutral.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(topic.RoughSort[1].Colour);
                                    }
                                }
                                catch (Exception e)
                                {
                                    QsortPCL.Logging.Instance.warn("Rough sort area configuration problem with the \"Neutral\" area: " + e.Message);
                                    throw new Exception("Rough sort area configuration problem with the \"Neutral\" area: " + e.Message);
                                }

                                //the Agree button
                                try
                                {
                                    if (topic.RoughSort[2].Icon != null)
                                    {
                                        card.AgreeIcon.Source = new BitmapImage(topic.RoughSort[2].Icon);
                                    }
                                    if (topic.RoughSort[2].Title != null)
                                    {
                                        card.Agree.ToolTip = topic.RoughSort[2].Title;
                                    }
                                    if (topic.RoughSort[2].Colour != null)
                                    {
                                        card.Agree.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(topic.RoughSort[2].Colour);
                                    }
                                }
                                catch (Exception e)
                                {
                                    QsortPCL.Logging.Instance.warn("Rough sort area configuration problem with the \"Agree\" area: " + e.Message);
                                    throw new Exception("Rough sort area configuration problem with the \"Agree\" area: " + e.Message);
                                }
                            }

                            // All other settings are handled by the common statement settings
                            card.ButtonPressEvent += new Card.ButtonPressHandler(CardButtonClicked);

                            // Add this card to area 1 on the gui
                            area1Cards.Add(card);
                            area1.Children.Add(card);
                        }
                        catch (Exception e)
                        {
                            QsortPCL.Logging.Instance.error("Error loading topic {0} statement {1}: {2}", topic.Id, statement.Id, e.Message);
                            MessageBox.Show("Problem with statement " + statement.Id + "\r\n" + e.Message, "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }

                    // Every card loaded sits in area 1 at this point
                    cardCount = area1Cards.Count;

                    // Set the qsortArea config from the topic choice
                    this.qsortArea.Topic = topic;

                    // Format cards
                    LayoutCards();
                    // Runs after the loop and uses the same RoughSort entries to colour the three
                    // drop zones. A bad colour here reaches the outer handler instead of a
                    // per-card one.
                    DrawArea2Background();

                    // Restore visibility to other sections
                    ShowAllAreas();                    
                }
            }
            catch (Exception e)
            {
                // topic here is the newly assigned one if the failure came after the assignment,
                // and the previous topic otherwise.
                QsortPCL.Logging.Instance.error("Error loading topic {0}: {1}", topic, e.ToString());
                MessageBox.Show("Error loading topic " + topic + ": " + e.Message, "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stamps the new Result with a UTC start time, the topic's id and checksum, and the
        /// culture of the thread running this handler, which is the UI thread.
        /// </summary>
        private void CreateNewResults()
        {
            this.result = resultManager.CreateNewResult();
            result.StartTime = DateTime.UtcNow;
            result.TopicId = topic.Id;
            result.Language = System.Threading.Thread.CurrentThread.CurrentCulture;
            result.TopicFileChecksum = topic.Checksum;
        }

        /// <summary>
        /// Returns true when there is no test, or when the user agrees to discard it. Discarding
        /// empties every area list, the grid and the card children of both canvases but leaves
        /// topic set, so Window_Closing still treats the window as holding a test until a new topic
        /// loads.
        /// </summary>
        private bool CancelTest()
        {
            if (this.topic != null)
            {
                if (MessageBox.Show("Discard test in progress?", "Test in progress", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    QsortPCL.Logging.Instance.info("User clicked ok to discard current test with {0} cards sorted in grid.", qsortArea.Cards.Count);
                    result = null;
                    area1Cards.Clear();
                    area2RightCards.Clear();
                    area2LeftCards.Clear();
                    area2CentreCards.Clear();
                    qsortArea.Clear();

                    // Removing from the end keeps the indices of the children not yet visited
                    // valid. Children that are not cards stay.
                    for (int i = area1.Children.Count - 1; i >= 0; i--)
                    {
                        if (area1.Children[i] is Card)
                        {
                            area1.Children.RemoveAt(i);
                        }
                    }
                    for (int i = area2.Children.Count - 1; i >= 0; i--)
                    {
                        if (area2.Children[i] is Card)
                        {
                            area2.Children.RemoveAt(i);
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Positions every card on the area 1 canvas according to layoutType. The vertical step
        /// ypad divides the height left after padding and one card height among the cards, and x
        /// and y both start at that step. For example, 470 pixels left over for 10 cards gives a
        /// step of 47, so cards sit at y = 47, 94, 141 and so on. With no cards the step is
        /// infinite, but no loop runs.
        /// </summary>
        private void LayoutArea1(string layoutType)
        {
            // Get card positions
            List<Card> cardCanvasPositions = new List<Card>();
            foreach (var ele in area1.Children)
            {
                if (ele is Card)
                {
                    cardCanvasPositions.Add((Card)ele);
                }
            }

            // Set the card layout
            // The side padding grows with height but never drops below 15; for a 600 pixel high
            // area it is max(15, 12) = 15.
            double sidepad = Math.Max(15.0, (area1.ActualHeight / 50));
            double ypad = (area1.ActualHeight - sidepad * 2 - Card.DEFAULT_HEIGHT) / cardCanvasPositions.Count;
            double y = ypad;
            double x = y;
            double xpad = y;

            // The stacks layouts move right by the same step for each card and wrap x back to
            // sidepad when a card would cross the right padding. stacksbottomtop walks the
            // children from last to first.
            if (layoutType == "stackstopbottom")
            {
                foreach (Card cp in cardCanvasPositions)
                {
                    Canvas.SetTop(cp, y);
                    Canvas.SetLeft(cp, x);
                    y += ypad;
                    x += xpad;
                    if (x > (area1.ActualWidth - (sidepad * 2 + cp.Width)))
                    {
                        x = sidepad;
                    }
                }
            }
            else if (layoutType == "stacksbottomtop")
            {
                for (int i = cardCanvasPositions.Count - 1; i >= 0; i--)
                {
                    Card cp = cardCanvasPositions[i];
                    Canvas.SetTop(cp, y);
                    Canvas.SetLeft(cp, x);
                    y += ypad;
                    x += xpad;
                    if (x > (area1.ActualWidth - (sidepad * 2 + cp.Width)))
                    {
                        x = sidepad;
                    }
                }
            }
            else if (layoutType == "zigzag")
            {
                // Zigzag flips the sign of xpad whenever x passes either padded edge, so the cards
                // bounce between the sides while y keeps growing by the absolute step.
                for (int i = cardCanvasPositions.Count - 1; i >= 0; i--)
                {
                    Card cp = cardCanvasPositions[i];
                    Canvas.SetTop(cp, y);
                    Canvas.SetLeft(cp, x);
                    y += Math.Abs(ypad);
                    x += xpad;
                    if (x > (area1.ActualWidth - (sidepad * 2 + cp.Width)) || x < sidepad)
                    {
                        xpad = -xpad;
                    }
                }
            }
            else if (layoutType == "curve")
            {
                // The horizontal step follows a sine of x across the width: largest mid-canvas and
                // near zero at the edges. xpad serves only as a direction flag that flips at the
                // edges. For example, at x equal to half the width with ypad 47, the next step is
                // sin(pi/2) * 94 = 94 pixels.
                double curvep = xpad;
                for (int i = cardCanvasPositions.Count - 1; i >= 0; i--)
                {
                    Card cp = cardCanvasPositions[i];
                    Canvas.SetTop(cp, y);
                    Canvas.SetLeft(cp, x);
                    y += Math.Abs(ypad);
                    x += curvep;
                    if (x >= (area1.ActualWidth - (sidepad * 2 + cp.Width)) || x <= sidepad)
                    {
                        xpad = -xpad;
                    }
                    if (xpad >= 0)
                    {
                        curvep = Math.Sin(x / area1.ActualWidth * Math.PI) * ypad * 2;
                    }
                    else
                    {
                        curvep = -Math.Sin(x / area1.ActualWidth * Math.PI) * ypad * 2;
                    }
                }
            }
            else if (layoutType == "straighttopbottom")
            {
                // The straight layouts centre each card horizontally and only step y.
                foreach (Card cp in cardCanvasPositions)
                {
                    Canvas.SetTop(cp, y);
                    Canvas.SetLeft(cp, ((area1.ActualWidth / 2) - (cp.Width / 2)));
                    y += ypad;
                }
            }
            else
            { // ("straightbottomtop")
                // This branch catches every layoutType not matched above, including the default
                // straightbottomtop. Walking backwards gives the last child the top position.
                for (int i = cardCanvasPositions.Count - 1; i >= 0; i--)
                {
                    Card cp = cardCanvasPositions[i];
                    Canvas.SetTop(cp, y);
                    Canvas.SetLeft(cp, ((area1.ActualWidth / 2) - (cp.Width / 2)));
                    y += ypad;
                }
            }
        }

        /// <summary>
        /// Sorts the cards on the area 2 canvas into three zones by their PreSort value and stacks
        /// each zone's cards down the middle of its rectangle. Cards whose PreSort is none are not
        /// moved here. Each zone's step comes from its own card count, so a zone with fewer cards
        /// spreads them further apart.
        /// </summary>
        private void LayoutArea2()
        {
            List<List<Card>> zones = new List<List<Card>>();
            zones.Add(new List<Card>());
            zones.Add(new List<Card>());
            zones.Add(new List<Card>());

            foreach (var element in area2.Children)
            {
                if (element is Card)
                {
                    if (((Card)element).PreSort == Card.PreSortClass.left)
                    {
                        zones[0].Add((Card)element);
                    }
                    else if (((Card)element).PreSort == Card.PreSortClass.centre)
                    {
                        zones[1].Add((Card)element);
                    }
                    else if (((Card)element).PreSort == Card.PreSortClass.right)
                    {
                        zones[2].Add((Card)element);
                    }
                }
            }

            for (int z = 0; z < zones.Count; z++)
            {
                double sidepad = Math.Max(15.0, (area2.ActualHeight / 50));
                double ypad = (area2.ActualHeight - sidepad * 2 - Card.DEFAULT_HEIGHT) / zones[z].Count;
                double y = ypad;

                double zoneWidth = 0;
                double zoneXStart = 0;
                switch (z)
                {
                    case 0:
                        zoneWidth = area2Left.ActualWidth;
                        // The zone's offset within its visual parent is used as its starting x on
                        // the canvas.
                        Vector zoneLeftOffset = VisualTreeHelper.GetOffset(area2Left);
                        zoneXStart = zoneLeftOffset.X;
                    break;
                    case 1:
                        zoneWidth = area2Centre.ActualWidth;
                        Vector zoneCenterOffset = VisualTreeHelper.GetOffset(area2Centre);
                        zoneXStart = zoneCenterOffset.X;
                    break;
                    case 2:
                        zoneWidth = area2Right.ActualWidth;
                        Vector zoneRightOffset = VisualTreeHelper.GetOffset(area2Right);
                        zoneXStart = zoneRightOffset.X;
                    break;
                }

                // Walking backwards puts the zone's last card at the top. The x centres the card
                // inside the zone: a zone starting at 300 and 300 wide, holding a 200 wide card,
                // gives 300 + 150 - 100 = 350.
                for (int i = zones[z].Count - 1; i >= 0; i--)
                {
                    Card card = zones[z][i];
                    Canvas.SetTop(card, y);
                    Canvas.SetLeft(card, zoneXStart + zoneWidth / 2 - card.Width / 2);
                    y += ypad;
                }
            }
        }

        /// <summary>
        /// Lays out both canvases together. The layout reads ActualWidth and ActualHeight, so both
        /// SizeChanged handlers run it again.
        /// </summary>
        private void LayoutCards()
        {
            LayoutArea1(cardSortMode);
            LayoutArea2();
        }

        private void ClearCardsFromAllAreas()
        {
            ClearCardsFromArea(area1);
            ClearCardsFromArea(area2);
        }

        private void ClearCardsFromArea(Canvas canvas)
        {
            for (int i = 0; i < canvas.Children.Count; i++)
            {
                if (canvas.Children[i] is Card)
                {
                    canvas.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Sets built-in icons and light fills for the three drop zones, then lets the topic's
        /// first three RoughSort entries override colour and icon one at a time. A topic with fewer
        /// than three entries keeps all the defaults.
        /// </summary>
        private void DrawArea2Background()
        {
            //the Left drop zone (Disagree)
            area2Left_image.Source = new BitmapImage(new Uri("pack://application:,,,/QSort;component/images/thumb_down.png", UriKind.Absolute));
            // The default fill strings are #AARRGGBB with alpha FF, so they are fully opaque.
            area2Left.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFE6E6");

            //the Centre drop zone (Neutral)
            area2Centre_image.Source = new BitmapImage(new Uri("pack://application:,,,/QSort;component/images/emotion_question.png", UriKind.Absolute));
            area2Centre.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFEEEEF6");

            //the Right drop zone (Agree)
            area2Right_image.Source = new BitmapImage(new Uri("pack://application:,,,/QSort;component/images/thumb_up.png", UriKind.Absolute));
            area2Right.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFE6FFE6");
            
            // Set the rough sort area labels
            if (topic.RoughSort != null && topic.RoughSort.Count >= 3)
            {
                //the Left drop zone (Disagree)
                if (topic.RoughSort[0].Colour != null)
                {
                    area2Left.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(topic.RoughSort[0].Colour);
                }
                if (topic.RoughSort[0].Icon != null)
                {
                    area2Left_image.Source = new BitmapImage(topic.RoughSort[0].Icon);
                }

                //the Centre drop zone (Neutral)
                if (topic.RoughSort[1].Colour != null)
                {
                    area2Centre.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(topic.RoughSort[1].Colour);
                }
                if (topic.RoughSort[1].Icon != null)
                {
                    area2Centre_image.Source = new BitmapImage(topic.RoughSort[1].Icon);
                }

                //the Right drop zone (Agree)
                if (topic.RoughSort[2].Colour != null)
                {
                    area2Right.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(topic.RoughSort[2].Colour);
                }
                if (topic.RoughSort[2].Icon != null)
                {
                    area2Right_image.Source = new BitmapImage(topic.RoughSort[2].Icon);
                }
            }
        }

        /// <summary>
        /// Places a card in area 1 or in one of the rough sort lists. It resets the card's size and
        /// takes it out of every list, canvas and the grid, then inserts it at the front of the
        /// target list and adds it to the panel. Removing first matters because a WPF element can
        /// have only one parent panel, and adding it to a second one throws.
        /// </summary>
        private void MoveCardToArea(Card c, List<Card> area, Canvas panel)
        {
            QsortPCL.Logging.Instance.info("Card id={0} moved to {1}", c.Statement.Id, panel.Equals(area1) ? "area1" : "area2");

            c.ResetSize();

            // Remove from all lists
            RemoveCardFromAllAreas(c);

            // Add to Rough Sort lists
            area.Insert(0, c);

            // Add to gui
            panel.Children.Add(c);

            // Must come after the list updates, since it decides which areas to collapse or expand
            // from the list counts.
            CheckForEmptyAreas();

            LayoutCards();

            AnimateCardsRemainingLabel();

            // If we've made a move - we need to have submit
            submitted = false;
        }

        /// <summary>
        /// Collapses area 1 when its list empties, and collapses area 2 when area 1 is hidden and
        /// all three rough lists are empty; each area expands again when cards return. Every resize
        /// is a one second GridLengthAnimation, with card zoom turned off while it runs and back on
        /// in animation_resize_Completed. The hidden flags keep repeated calls from starting new
        /// animations.
        /// </summary>
        private void CheckForEmptyAreas()
        {
            QsortPCL.Logging.Instance.info("{0} cards to sort (area1={1}, area2={2})", (area1.Children.Count - 1) + (area2.Children.Count - 4), area1.Children.Count - 1, area2.Children.Count - 4);

            // If area 1 is empty hide it
            if (area1Cards.Count == 0 && !area1Hidden)
            {
                // MinWidth is cleared first because it would otherwise stop the column from
                // shrinking.
                area1Grid.MinWidth = 0;

                GridLengthAnimation animation_resize = new GridLengthAnimation();
                animation_resize.From = area1Grid.Width;
                animation_resize.To = new GridLength(0.01, GridUnitType.Star);
                animation_resize.Duration = new Duration(TimeSpan.FromSeconds(1));
                animation_resize.Completed += new EventHandler(animation_resize_Completed);
                EnableCardZoom(false);
                area1Grid.BeginAnimation(ColumnDefinition.WidthProperty, animation_resize);
                area1Hidden = true;
            }
            if (area1Cards.Count != 0 && area1Hidden == true)
            {
                area1Grid.MinWidth = 232;
                // Expansion animates only when the column's star value is under half of
                // area23Grid's, and that half is the target; for example, 2* gives a target of 1*.
                // In every case MinWidth is restored, so the column cannot be squeezed below 232
                // pixels.
                if (area1Grid.Width.Value < area23Grid.Width.Value / 2)
                {
                    GridLengthAnimation animation_resize = new GridLengthAnimation();
                    animation_resize.From = area1Grid.Width;
                    animation_resize.To = new GridLength(area23Grid.Width.Value / 2, GridUnitType.Star);
                    animation_resize.Duration = new Duration(TimeSpan.FromSeconds(1));
                    animation_resize.Completed += new EventHandler(animation_resize_Completed);
                    EnableCardZoom(false);
                    area1Grid.BeginAnimation(ColumnDefinition.WidthProperty, animation_resize);
                }

                area1Hidden = false;
            }

            // If areas 1 and 2 are empty hide area 2
            if (area1Hidden == true && area2Hidden == false && area2RightCards.Count == 0 && area2CentreCards.Count == 0 && area2LeftCards.Count == 0)
            {
                area2Grid.MinHeight = 0;

                GridLengthAnimation animation_resize = new GridLengthAnimation();
                animation_resize.From = area2Grid.Height;
                animation_resize.To = new GridLength(0.01, GridUnitType.Star);
                animation_resize.Duration = new Duration(TimeSpan.FromSeconds(1));
                animation_resize.Completed += new EventHandler(animation_resize_Completed);
                EnableCardZoom(false);
                area2Grid.BeginAnimation(RowDefinition.HeightProperty, animation_resize);
                area2Hidden = true;
            }

            if (area2Hidden == true && (area2RightCards.Count != 0 || area2CentreCards.Count != 0 || area2LeftCards.Count != 0))
            {
                area2Grid.MinHeight = 145;
                if (area2Grid.Height.Value < area3Grid.Height.Value / 3) // Only 3 rows to the top
                {
                    GridLengthAnimation animation_resize = new GridLengthAnimation();
                    animation_resize.From = area2Grid.Height;
                    // The target gives area 2's row the same star weight as area 3's row.
                    animation_resize.To = new GridLength(area3Grid.Height.Value, GridUnitType.Star);
                    animation_resize.Duration = new Duration(TimeSpan.FromSeconds(1));
                    animation_resize.Completed += new EventHandler(animation_resize_Completed);
                    EnableCardZoom(false);
                    area2Grid.BeginAnimation(RowDefinition.HeightProperty, animation_resize);
                }
                area2Hidden = false;
            }            
        }

        /// <summary>
        /// Called when a topic loads, to undo any collapse left over from the previous test. It
        /// uses the same animations and hidden flags as CheckForEmptyAreas but only expands, never
        /// hides.
        /// </summary>
        private void ShowAllAreas()
        {
            // Expand area 1 to half width
            if (area1Hidden == true)
            {
                area1Grid.MinWidth = 232;
                if (area1Grid.Width.Value < area23Grid.Width.Value / 2)
                {
                    GridLengthAnimation animation_resize = new GridLengthAnimation();
                    animation_resize.From = area1Grid.Width;
                    animation_resize.To = new GridLength(area23Grid.Width.Value / 2, GridUnitType.Star);
                    animation_resize.Duration = new Duration(TimeSpan.FromSeconds(1));
                    animation_resize.Completed += new EventHandler(animation_resize_Completed);
                    EnableCardZoom(false);
                    area1Grid.BeginAnimation(ColumnDefinition.WidthProperty, animation_resize);
                }
                area1Hidden = false;
            }

            // Expand area 2
            if (area2Hidden == true)
            {
                area2Grid.MinHeight = 232;
                if (area2Grid.Height.Value < area3Grid.Height.Value / 3)
                {
                    GridLengthAnimation animation_resize = new GridLengthAnimation();
                    animation_resize.From = area2Grid.Height;
                    animation_resize.To = new GridLength(area3Grid.Height.Value, GridUnitType.Star);
                    animation_resize.Duration = new Duration(TimeSpan.FromSeconds(1));
                    animation_resize.Completed += new EventHandler(animation_resize_Completed);
                    EnableCardZoom(false);
                    area2Grid.BeginAnimation(RowDefinition.HeightProperty, animation_resize);
                }
                area2Hidden = false;
            }
        }

        /// <summary>
        /// Shared by every resize animation. It turns card zoom back on and makes the zone icons
        /// follow area2Hidden, hiding them while area 2 is collapsed.
        /// </summary>
        void animation_resize_Completed(object sender, EventArgs e)
        {
            EnableCardZoom(true);
            if (area2Hidden)
            {
                area2Left_image.Visibility = Visibility.Hidden;
                area2Centre_image.Visibility = Visibility.Hidden;
                area2Right_image.Visibility = Visibility.Hidden;
            }
            else
            {
                area2Left_image.Visibility = Visibility.Visible;
                area2Centre_image.Visibility = Visibility.Visible;
                area2Right_image.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Flashes a count over area 1 while cards remain there, and a prompt over area 2 once
        /// every loaded card is in one of the three rough lists. Each label fades in over half a
        /// second, stays, and starts fading out at two seconds, so it is gone at 2.5 seconds.
        /// </summary>
        private void AnimateCardsRemainingLabel()
        {
            if (area1Cards.Count > 0 )
            {
                Panel.SetZIndex(cardsRemainingArea, 10);
                // Centres the label using its current ActualWidth, which still reflects the
                // previous text until the next layout pass.
                Canvas.SetLeft(cardsRemainingArea, (area1.ActualWidth / 2) - (cardsRemainingArea.ActualWidth / 2));

                // The plural ending is added for counts above one: 1 gives "1 card left" and 5
                // gives "5 cards left".
                cardsRemainingLabel.Content = String.Format("{0} card{1} left", area1Cards.Count, (area1Cards.Count > 1 ? "s" : ""));

                // Animate
                Storyboard storyboard = new Storyboard();
                
                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(0.5)));
                fadeIn.AccelerationRatio = 0.1;
                Storyboard.SetTargetName(fadeIn, cardsRemainingArea.Name);
                Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(fadeIn);

                DoubleAnimation fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(0.5)));
                fadeOut.BeginTime = TimeSpan.FromSeconds(2);
                fadeOut.DecelerationRatio = 0.1;
                Storyboard.SetTargetName(fadeOut, cardsRemainingArea.Name);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(fadeOut);

                // Beginning with this window as the containing object resolves the target names in
                // the window's name scope, so the label areas must carry names registered there.
                storyboard.Begin(this);
            }

            // The prompt appears only when every card loaded for the topic sits in the three rough
            // sort lists.
            if ((area2LeftCards.Count + area2CentreCards.Count + area2RightCards.Count) == cardCount)
            {
                Panel.SetZIndex(cardsRemainingArea2, 10);
                Canvas.SetLeft(cardsRemainingArea2, (area2.ActualWidth / 2) - (cardsRemainingArea2.ActualWidth / 2));

                cardsRemainingLabel2.Content = String.Format("Initial sort complete. Next, place each card in a box below");

                // Animate
                Storyboard storyboard = new Storyboard();

                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(0.5)));
                fadeIn.AccelerationRatio = 0.1;
                Storyboard.SetTargetName(fadeIn, cardsRemainingArea2.Name);
                Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(fadeIn);

                DoubleAnimation fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(0.5)));
                fadeOut.BeginTime = TimeSpan.FromSeconds(2);
                fadeOut.DecelerationRatio = 0.1;
                Storyboard.SetTargetName(fadeOut, cardsRemainingArea2.Name);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
                storyboard.Children.Add(fadeOut);

                storyboard.Begin(this);
            }
        }

        /// <summary>
        /// Sets PreventZoom on every card in both canvases and in the grid; the resize animations
        /// use it to stop zooming while they run.
        /// </summary>
        private void EnableCardZoom(Boolean enable)
        {
            foreach (var ele in area1.Children)
            {
                if (ele is Card)
                {
                    ((Card)ele).PreventZoom = !enable;
                }
            }
            foreach (var ele in area2.Children)
            {
                if (ele is Card)
                {
                    ((Card)ele).PreventZoom = !enable;
                }
            }
            foreach (var c in qsortArea.Cards)
            {
                c.PreventZoom = !enable;
            }
        }

        /// <summary>
        /// Called when Escape is released, to return every card in both canvases and the grid to
        /// normal size.
        /// </summary>
        void UnzoomAllCards()
        {
            foreach (var ele in area1.Children)
            {
                if (ele is Card)
                {
                    ((Card)ele).UnZoom();
                }
            }
            foreach (var ele in area2.Children)
            {
                if (ele is Card)
                {
                    ((Card)ele).UnZoom();
                }
            }
            foreach (var c in qsortArea.Cards)
            {
                c.UnZoom();
            }
        }

        /// <summary>
        /// Takes the card out of every list, both canvases and the grid, whichever it was in.
        /// List.Remove and Children.Remove leave things unchanged when the card is absent, so
        /// callers need not know where the card is.
        /// </summary>
        private void RemoveCardFromAllAreas(Card c)
        {
            this.area1Cards.Remove(c);
            this.area1.Children.Remove(c);

            this.area2.Children.Remove(c);
            this.area2RightCards.Remove(c);
            this.area2LeftCards.Remove(c);
            this.area2CentreCards.Remove(c);

            this.qsortArea.Remove(c);
        }

        private void BringCardToFront(Card card){
            foreach (UIElement element in area1.Children)
            {
                Panel.SetZIndex(element, 0);
            }
            Panel.SetZIndex(card, 1);
        }

        /// <summary>
        /// Raised repeatedly during DoDragDrop and bubbled up from the dragged card. While an
        /// adorner exists, this moves the adorner to the screen cursor and marks the event handled.
        /// </summary>
        protected override void OnGiveFeedback(GiveFeedbackEventArgs e)
        {
            if (draggedAdorner != null)
            {
                Point p = Win32GetCursorPos();

                // Adjust for hotspot in adorner
                p.X = p.X - 50;
                p.Y = p.Y - 40;

                draggedAdorner.SetMousePosition(p);

                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Returns the dragged card only when the drop carries a Card under the "Object" format
        /// that window_MouseMove stores. Any other drop gives null, and the drop handlers ignore
        /// it.
        /// </summary>
        private static Card CheckDropEventData(DragEventArgs e)
        {
            Card movedCard = null;
            if (e.Data.GetDataPresent("Object") && e.Data.GetData("Object") is Card)
            {
                movedCard = (Card)e.Data.GetData("Object");
            }

            return movedCard;
        }

        /// <summary>
        /// Walks up the visual tree from the element hit at p until it reaches a Card, a ScrollBar
        /// or the root. A hit inside a scroll bar gives null, so pressing a scroll bar never starts
        /// a card drag; a miss also gives null.
        /// </summary>
        private Card HitCard(UIElement e, Point p)
        {
            Card c = null;
            HitTestResult result = VisualTreeHelper.HitTest(e, p);

            if (result != null)
            {
                // Find the card on this hit test
                DependencyObject obj = result.VisualHit;
                while (!(obj is Card) && !(obj is ScrollBar) && obj != null)
                {
                    obj = VisualTreeHelper.GetParent(obj);
                }

                // Ignore hits on scroll bars
                if (obj is ScrollBar)
                {
                    return null;
                }

                if (obj != null)
                {
                    c = (Card)obj;
                }
            }
            return c;
        }

        /// <summary>
        /// This is used to validate a topic XML file against the schema
        /// </summary>
        private void ValidateTopicsXML()
        {
            // Missing schema folder means we can't do this
            string schemaPackageFolder = "schema";

            // The folder name is relative, so it is looked up in the process's current directory.
            if (!Directory.Exists(schemaPackageFolder))
            {
                MessageBox.Show("Could not validate topic as schema folder is missing " + schemaPackageFolder);
                QsortPCL.Logging.Instance.warn("Could not validate topic as schema folder is missing {0}", schemaPackageFolder);
                return;
            }

            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.Filter = "QSort Topic files|*.xml";
            dlg.Multiselect = false;
            // GetResourcePath with null serves as the topics folder, the same path the
            // open-topics-folder menu item opens.
            dlg.InitialDirectory = localTopicDAO.GetResourcePath(null);
            dlg.Title = "Select a topic XML file to check";

            // Show open file dialog box
            dlg.ShowDialog(this);

            // Process open file dialog box results
            if (dlg.FileName != null && dlg.FileName.Length > 0)
            {
                // Schema validation also honours inline schemas and schemaLocation hints, and
                // reports warnings through the same handler as errors.
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(settings_ValidationEventHandler);

                // Adding the schema with a null target namespace makes the schema set use the
                // namespace declared inside the schema file.
                settings.Schemas.Add(null, schemaPackageFolder + "\\" + "topic-v1.xsd");

                using (XmlReader reader = XmlReader.Create(dlg.FileName, settings))
                {
                    // Reset after the reader is created and before the first Read. Reading to the
                    // end is what drives validation, and each problem arrives through
                    // settings_ValidationEventHandler. A file that is not well-formed throws
                    // XmlException from Read rather than reaching the handler.
                    xmlValidationErrors = "";
                    while (reader.Read())
                    {
                    }
                }

                // Display any errors to the user
                if (xmlValidationErrors.Length != 0)
                {
                    LogMessageWindow logMessage = new LogMessageWindow(xmlValidationErrors);
                    logMessage.ShowDialog();
                }
                // Pass - notify user
                else
                {
                    MessageBox.Show("The topic file " + dlg.FileName + " is formatted correctly.", "QSort XML validation", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        void settings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            xmlValidationErrors = xmlValidationErrors + "Error on line " + e.Exception.LineNumber + "\r\n" + e.Message + "\r\n\r\n";
            QsortPCL.Logging.Instance.warn("XML validation error on line " + e.Exception.LineNumber + "\r\n" + e.Message);
        }

        /// <summary>
        /// Sets the title from the two flags. An error is shown only when online mode is chosen but
        /// the manager is not connected; callers pass the manager's state after each network
        /// attempt.
        /// </summary>
        private void ShowOnline(bool isOnline, bool isOnlineMode)
        {
            if (isOnlineMode)
            {
                if (isOnline)
                {
                    Title = "QSort - Online";
                }
                else
                {
                    Title = "QSort - Offline";
                }
            }
            else
            {
                if (isOnline)
                {
                    Title = "QSort - Offline Mode";
                }
                else
                {
                    Title = "QSort - Offline Mode";
                }
            }

            // Warn the user if they expect to be online, but aren't
            if (!isOnline && isOnlineMode)
            {
                MessageBox.Show("Could not connect to Q Sort server. Make sure you are connected to the Internet.\r\n\r\nQ Sort will now run in offline mode.", "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Called once when startup, to configure the app
            InitialiseApp();

            // Select topic XML file, unless the stores could not be opened and the program closes
            if (resultManager != null)
            {
                UserSelectTopic();
            }
        }

        /// <summary>
        /// Only records a candidate; no drag starts until window_MouseMove sees the mouse move past
        /// the system drag distance.
        /// </summary>
        private void window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Try to identify if this mouse down is on a card - to start dragging it
            Card card = HitCard(this, e.GetPosition(this));

            // Record this point
            if (card != null)
            {
                preActiveCard = card;
                preActiveCardPosition = e.GetPosition(this);
            }
        }

        /// <summary>
        /// Undoes any drag state left over: it detaches a remaining adorner, makes activeCard
        /// visible, restores the arrow cursor and clears preActiveCard. activeCard is replaced by
        /// the card under the mouse, and stays unchanged when there is none.
        /// </summary>
        private void window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ignore so that the tooltips don't appear
            HitTestResult result = VisualTreeHelper.HitTest(this, e.GetPosition(this));

            if (result != null)
            {
                // Find the card on this hit test
                DependencyObject obj = result.VisualHit;
                while (!(obj is Card) && obj != null)
                {
                    obj = VisualTreeHelper.GetParent(obj);
                }

                // Note the card if we found one
                if (obj != null)
                {
                    activeCard = (Card)obj;
                }

                if (draggedAdorner != null)
                {
                    draggedAdorner.Detach();
                    draggedAdorner = null;
                }

                if (activeCard != null)
                {
                    activeCard.Visibility = Visibility.Visible;
                }

                // Switch back to normal mouse cursor.
                Mouse.SetCursor(Cursors.Arrow);

                preActiveCard = null;
            }
        }

        /// <summary>
        /// Turns a pending press into a drag once the move exceeds the system minimum in either
        /// direction. DoDragDrop blocks until the drop finishes, and the drop handlers run inside
        /// it, so the steps after it restore the card whether or not the drop was accepted.
        /// </summary>
        private void window_MouseMove(object sender, MouseEventArgs e)
        {
            if (preActiveCard != null)
            {
                Point p = e.GetPosition(this);

                // Only start dragging once the mouse has moved past the system threshold
                if (Math.Abs(p.X - preActiveCardPosition.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(p.Y - preActiveCardPosition.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Activate now
                    activeCard = preActiveCard;
                    preActiveCard = null;

                    //Now let's grab the dragged item
                    activeCard.GrabPoint = e.GetPosition(activeCard);
                    activeCard.DragWidth = activeCard.ActualWidth;
                    activeCard.DragHeight = activeCard.ActualHeight;

                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(activeCard);
                    draggedAdorner = new DraggedAdorner(activeCard, layer, Win32GetCursorPos());

                    DataObject dataObj = new DataObject();
                    dataObj.SetData("Object", activeCard);

                    // Hide card being dragged
                    activeCard.Visibility = Visibility.Hidden;
                    // Don't let the dragged card trigger a zoom
                    activeCard.PreventZoomOnce();

                    // Switch to move cursor.
                    Mouse.SetCursor(Cursors.ScrollAll);
                    DragDrop.DoDragDrop(activeCard, dataObj, DragDropEffects.Move);

                    // Put back all the stuff we took away
                    if (draggedAdorner != null)
                    {
                        draggedAdorner.Detach();
                        draggedAdorner = null;
                    }
                    // Switch back to normal mouse cursor.
                    Mouse.SetCursor(Cursors.Arrow);
                    activeCard.Visibility = Visibility.Visible;
                    activeCard.PreventZoomOnce(false);

                    qsortArea.PickUpThePieces();
                }
            }
        }

        /// <summary>
        /// Releasing Alt arrives as Key.System, which toggles the menu between Visible and
        /// Collapsed; releasing Escape unzooms every card.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.System)
            {
                if (this.menu.Visibility == Visibility.Collapsed)
                {
                    this.menu.Visibility = Visibility.Visible;
                }
                else
                {
                    this.menu.Visibility = Visibility.Collapsed;
                }
            }
            if (e.Key == Key.Escape)
            {
                UnzoomAllCards();
            }
        }    

        /// <summary>
        /// Only the Windows file store exposes a folder path here, and the process is started with
        /// that folder as its file name.
        /// </summary>
        private void MenuItemOpenTopicsFolder_Click(object sender, RoutedEventArgs e)
        {
            
            // Handle the generic FileDAO type as well as the Windows one
            if (localTopicDAO is WindowsFileTopicDAO)
            {
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = localTopicDAO.GetResourcePath(null);
                proc.Start();
            }
            else
            {
                MessageBox.Show("Could not determine topic folder", "QSort error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MenuItemCheckTopicsFile_Click(object sender, RoutedEventArgs e)
        {
            // Validate topics file
            ValidateTopicsXML();
            
        }

        /// <summary>
        /// Cast to WindowsFileResultDAO because GetDataFolder is called on that type only.
        /// </summary>
        private void MenuItemOpenResultsFolder_Click(object sender, RoutedEventArgs e)
        {
            // Handle the generic FileDAO type as well as the Windows one
            if (localResultDAO is WindowsFileResultDAO)
            {
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = ((WindowsFileResultDAO)localResultDAO).GetDataFolder();
                proc.Start();
            }
            else
            {
                MessageBox.Show("Could not determine results folder", "QSort error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// PurgeResults returns how many results were sent. The wait cursor is restored in finally,
        /// even when the call throws.
        /// </summary>
        private void MenuItemSynchroniseResults_Click(object sender, RoutedEventArgs e)
        {
            try {
                
                this.Cursor = Cursors.Wait;

                int purged = resultManager.PurgeResults();
                if (purged > 0)
                {
                    MessageBox.Show("Synchronised " + purged + " new results to the server", "Synchronise results", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("There were no new results to synchronise", "Synchronise results", MessageBoxButton.OK, MessageBoxImage.Information);
                }                
            }catch(Exception exc){
                MessageBox.Show("Error synchronising results to the server: " + exc.Message, "QSort error", MessageBoxButton.OK, MessageBoxImage.Error);
            }finally{
                this.Cursor = Cursors.Arrow;
            }
        }

        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shown modeless with Show, so the main window stays usable while the box is open.
        /// </summary>
        private void MenuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutBox aboutBox = new AboutBox(clientId);
            aboutBox.Show();
        }

        private void MenuItemOpen_Click(object sender, RoutedEventArgs e)
        {
            UserSelectTopic();
        }

        /// <summary>
        /// The boolean from CancelTest is not needed here: the test is either discarded or kept by
        /// the user's choice.
        /// </summary>
        private void MenuItemClose_Click(object sender, RoutedEventArgs e)
        {
            CancelTest();
        }

        /// <summary>
        /// Centres each zone icon along the bottom of its zone, with the three zones taken as side
        /// by side from the canvas's left edge. For example, a 300 wide left zone with a 64 wide
        /// icon gives a left of 118. The cards are then laid out again for the new size.
        /// </summary>
        private void area2_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //update the three background icons
            double zoneWidth = area2Left.ActualWidth;
            Canvas.SetLeft(area2Left_image, (zoneWidth - area2Left_image.ActualWidth) / 2);
            Canvas.SetBottom(area2Left_image, 5);

            zoneWidth = area2Centre.ActualWidth;
            Canvas.SetLeft(area2Centre_image, area2Left.ActualWidth + (zoneWidth - area2Centre_image.ActualWidth) / 2);
            Canvas.SetBottom(area2Centre_image, 5);

            zoneWidth = area2Right.ActualWidth;
            Canvas.SetLeft(area2Right_image, area2Left.ActualWidth + area2Centre.ActualWidth + (zoneWidth - area2Right_image.ActualWidth) / 2);
            Canvas.SetBottom(area2Right_image, 5);

            LayoutCards();
        }

        private void area1_SizeChanged(object sender, SizeChangedEventArgs e)
        {        
            LayoutCards();
        }

        /// <summary>
        /// The clicked menu item's header text becomes the mode string. Headers must be strings
        /// that match LayoutArea1's names exactly; any other text gives the straight bottom-to-top
        /// layout.
        /// </summary>
        private void MenuItemTestCardSort_Click(object sender, RoutedEventArgs e)
        {
            cardSortMode = (String)((MenuItem)sender).Header;
            LayoutCards();
        }

        void CardButtonClicked(Card c, Card.PreSortClass selection)
        {
            switch (selection)
            {
                case Card.PreSortClass.left:
                    MoveCardToArea(c, area2RightCards, area2);
                    break;
                case Card.PreSortClass.centre:
                    MoveCardToArea(c, area2CentreCards, area2);
                    break;
                case Card.PreSortClass.right:
                    MoveCardToArea(c, area2LeftCards, area2);
                    break;
            }
        }
        
        /// <summary>
        /// PreSort is set before the move because LayoutArea2, run inside MoveCardToArea, places
        /// the card by that value. As in window_MouseMove, PreventZoomOnce keeps the dropped card
        /// from zooming.
        /// </summary>
        private void area2Left_Drop(object sender, DragEventArgs e)
        {
            Card movedCard = CheckDropEventData(e);
            if (movedCard != null)
            {
                // Record the position chosen by the user
                movedCard.PreSort = Card.PreSortClass.left;

                MoveCardToArea(movedCard, area2LeftCards, area2);

                movedCard.PreventZoomOnce();
            }
        }

        /// <summary>
        /// Same steps as area2Left_Drop, for the centre zone.
        /// </summary>
        private void area2Centre_Drop(object sender, DragEventArgs e)
        {
            Card movedCard = CheckDropEventData(e);
            if (movedCard != null)
            {
                // Record the position chosen by the user
                movedCard.PreSort = Card.PreSortClass.centre;

                MoveCardToArea(movedCard, area2CentreCards, area2);

                movedCard.PreventZoomOnce();
            }
        }

        /// <summary>
        /// Same steps as area2Left_Drop, for the right zone.
        /// </summary>
        private void area2Right_Drop(object sender, DragEventArgs e)
        {
            Card movedCard = CheckDropEventData(e);
            if (movedCard != null)
            {
                // Record the position chosen by the user
                movedCard.PreSort = Card.PreSortClass.right;

                MoveCardToArea(movedCard, area2RightCards, area2);

                movedCard.PreventZoomOnce();
            }
        }

        /// <summary>
        /// PreSort none marks the card as unsorted. LayoutArea2 skips such cards, and
        /// qsortArea_CardAdded sends a bumped card with this value back to area 1.
        /// </summary>
        private void area1_Drop(object sender, DragEventArgs e)
        {
            Card movedCard = CheckDropEventData(e);
            if (movedCard != null)
            {
                // Record the position chosen by the user
                movedCard.PreSort = Card.PreSortClass.none;

                MoveCardToArea(movedCard, area1Cards, area1);

                movedCard.PreventZoomOnce();
            }
        }

        /// <summary>
        /// Raised when the grid takes newCard; oldCard is the card it displaced, or null. The new
        /// card leaves the side lists and canvases, and a displaced card goes back to the rough
        /// sort list matching its PreSort, or to area 1 if it has none. Layout, area checks and the
        /// label then run for the final state.
        /// </summary>
        private void qsortArea_CardAdded(QSortGridItem source, Card newCard, Card oldCard)
        {
            QsortPCL.Logging.Instance.info("Card id={0} moved to grid row={1}, column={2}", newCard.Statement.Id, source.Row, source.Column);
            if (oldCard != null)
            {
                QsortPCL.Logging.Instance.info("Card id={0} bumped out of grid", oldCard.Statement.Id);
            }

            RemoveCardFromAllAreas(newCard);
            if (oldCard != null)
            {
                if (oldCard.PreSort == Card.PreSortClass.left)
                {
                    MoveCardToArea(oldCard, area2LeftCards, area2);  
                }
                else if (oldCard.PreSort == Card.PreSortClass.centre)
                {
                    MoveCardToArea(oldCard, area2CentreCards, area2);
                }
                else if (oldCard.PreSort == Card.PreSortClass.right)
                {
                    MoveCardToArea(oldCard, area2RightCards, area2);
                }
                else
                {
                    MoveCardToArea(oldCard, area1Cards, area1);
                }
            }

            LayoutCards();

            CheckForEmptyAreas();

            AnimateCardsRemainingLabel();

            // If we've made a move - we need to have submit
            submitted = false;
        }

        /// <summary>
        /// Each completion report overwrites the end time, so the recorded time is that of the last
        /// completion before submit; an incomplete grid hides the bar.
        /// </summary>
        private void qsortArea_Complete(bool complete)
        {
            // When we're complete, we want to show to the animated bar
            if (complete)
            {
                QsortPCL.Logging.Instance.info("All cards sorted in grid area:");
                QsortPCL.Logging.Instance.info(qsortArea.ToString());
                completedArea.Height = new GridLength(COMPLETED_BAR_HEIGHT);
                result.EndTime = DateTime.UtcNow;
            }
            else
            {
                completedArea.Height = new GridLength(0.0);
            }
        }

        /// <summary>
        /// Clears the render transforms of every card, so each card's position again comes from the
        /// canvas attached properties alone, and then lays out again.
        /// </summary>
        private void AnimateCardMove_Completed(object sender, EventArgs e)
        {
            foreach (var ele in area1.Children)
            {
                if (ele is Card)
                {
                    ((Card)ele).RenderTransform = null;
                }
            }
            foreach (var ele in area2.Children)
            {
                if (ele is Card)
                {
                    ((Card)ele).RenderTransform = null;
                }
            }
            foreach (var ele in qsortArea.Cards)
            {
                ele.RenderTransform = null;
            }

            LayoutCards();
        }

        /// <summary>
        /// Copies the grid's results into the current Result, then opens the submit dialog, handing
        /// it the result, the manager and the topic's survey questions.
        /// </summary>
        private void Button_CompleteClick(object sender, RoutedEventArgs e)
        {
            result.Results = qsortArea.GenerateResults();

            QsortPCL.Logging.Instance.info("Showing submit dialog");
            SubmitResults submitResultsWindow = new SubmitResults();
            submitResultsWindow.Result = result;
            submitResultsWindow.ResultManager = resultManager;
            submitResultsWindow.SurveyQuestions = topic.SurveyQuestions;

            submitResultsWindow.ShowDialog();

            if (submitResultsWindow.Submitted)
            {        
                // Marked as submitted first, so closing does not ask about unsaved work. OK shuts
                // the application down; Cancel keeps it open.
                this.submitted = true;   

                if (MessageBoxResult.OK == MessageBox.Show("Test finished. Press OK to exit", "Complete", MessageBoxButton.OKCancel, MessageBoxImage.Information)){
                    Application.Current.Shutdown();
                }
            }           
        }

        /// <summary>
        /// Sends a drop anywhere on the area 2 canvas to a zone handler chosen by x position, after
        /// walking up from the hit element to confirm the canvas named area2. With 300 pixel left
        /// and centre zones, x 150 goes left, 450 goes to the centre and 700 goes right.
        /// </summary>
        private void area2_Drop(object sender, DragEventArgs e)
        {
            Point position = e.GetPosition(area2);
            HitTestResult result = VisualTreeHelper.HitTest(area2, position);
            if (result != null)
            {                
                DependencyObject obj = result.VisualHit;
                while (obj != null)
                {
                    if (obj is Canvas)
                    {
                        if (((Canvas)obj).Name == "area2")
                        {
                            if (position.X < area2Left.ActualWidth)
                            {
                                area2Left_Drop(sender, e);
                            }
                            else if (position.X > area2Left.ActualWidth && position.X < area2Left.ActualWidth + area2Centre.ActualWidth)
                            {
                                area2Centre_Drop(sender, e);
                            }
                            else
                            {
                                area2Right_Drop(sender, e);
                            }                            
                            break;
                        }
                    }
                    obj = VisualTreeHelper.GetParent(obj);
                }
            }
        }

        /// <summary>
        /// The returned list is not used; only topicManager.IsOnline is read afterwards to decide
        /// whether a download is attempted.
        /// </summary>
        private void MenuItemDownloadTopicsFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                topicManager.GetTopics();
            }
            catch (Exception exc)
            {
                QsortPCL.Logging.Instance.error("Error loading topics: {0}", exc);
                MessageBox.Show("Problem loading topics: " + exc.Message, "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            ShowOnline(topicManager.IsOnline, MenuItemOnlineMode.IsChecked);

            // If we're offline, we can't download anything
            if (!topicManager.IsOnline)
            {
                QsortPCL.Logging.Instance.warn("Tried to download all topics while offline");
                MessageBox.Show("Could not connect to QSort server. Can not download files. Make sure you are connected to the Internet", "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DownloadProgress downloadProgress = new DownloadProgress(topicManager);
            try
            {
                downloadProgress.DownloadAllTopics();
            }
            catch (Exception exc)
            {
                QsortPCL.Logging.Instance.error("Error downloading all topics: {0}", exc);
                MessageBox.Show("Problem downloading topics: " + exc.Message, "Q Sort Error", MessageBoxButton.OK, MessageBoxImage.Error);
                downloadProgress.Close();
                return;
            }

            ShowOnline(topicManager.IsOnline, MenuItemOnlineMode.IsChecked);
        }

        /// <summary>
        /// Flips the check mark and copies it into both managers, so topic and result traffic
        /// follow the same mode; the title reflects the topic manager's connection.
        /// </summary>
        private void MenuItemOnlineMode_Click(object sender, RoutedEventArgs e)
        {
            MenuItemOnlineMode.IsChecked = !MenuItemOnlineMode.IsChecked;
            this.topicManager.OnlineMode = MenuItemOnlineMode.IsChecked;
            this.resultManager.OnlineMode = MenuItemOnlineMode.IsChecked;
            ShowOnline(topicManager.IsOnline, MenuItemOnlineMode.IsChecked);
            QsortPCL.Logging.Instance.info("Online mode: " + MenuItemOnlineMode.IsChecked);
        }

        /// <summary>
        /// Renders the window to a PNG in dataLocation, then opens a mail draft with the log and
        /// the screenshot attached. On a non-zero return code the user is told to email the files,
        /// and the data folder is opened.
        /// </summary>
        private void MenuItemGetHelp_Click(object sender, RoutedEventArgs e)
        {
            QsortPCL.Logging.Instance.info("User is requesting help. Preparing email.");

            // We produce a screenshot of the window to be emailed to support
            // Snapshot of the screen
            var bitmap = new RenderTargetBitmap((int)this.ActualWidth, (int)this.ActualHeight, 96, 96, PixelFormats.Default);
            bitmap.Render(this);

            // Save it out to disk
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            string path = dataLocation + Path.DirectorySeparatorChar + SCREENSHOT_FILE_NAME;
            // Create empties an existing file, so no bytes of an earlier, larger image remain.
            FileStream stream = System.IO.File.Open(path, FileMode.Create);
            encoder.Save(stream);
            stream.Close();

            // Start the default mail client with a log of recent activity and the screenshot as attachments
            MAPI mail = new MAPI();
            mail.AddAttachment(dataLocation + Path.DirectorySeparatorChar + LOG_FILE_NAME);
            mail.AddAttachment(path);
            mail.AddRecipientTo("support@helpdesk.example");
            int rc = mail.SendMailPopup("QSort help: " + clientId, "");
            if (rc != 0)
            {
                MessageBox.Show("Please email the following QSort.log files to support@helpdesk.example", "Email support", MessageBoxButton.OK, MessageBoxImage.Information);
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = dataLocation;
                proc.Start();
            }
        }

        /// <summary>
        /// Asks only when a topic is loaded and nothing has been submitted since the last card
        /// move; any answer other than Yes cancels the close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Warn user about losing their work
            if (this.topic != null && !submitted)
            {
                if (MessageBoxResult.Yes != MessageBox.Show("Test in progress. Really exit without saving?", "Confirm close", MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
                {
                    e.Cancel = true;
                }
            }
        }
    }

}
