using System; 
using System.Threading; 

namespace QSort
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using QsortPCL;
    using QsortPCL.Dao;
    using QsortPCL.Data;
    using QsortPCL.Data.Xml;

    /// <summary>
    /// Chooses between the local and the remote topic stores and keeps the local copy in step with
    /// the server. Every method that reaches the server updates IsOnline, so that flag reflects the
    /// last server call made.
    /// </summary>
    public class TopicManager
    {
        public TopicManager(TopicDAO localTopicDao, TopicDAO remoteTopicDao)
        {
            this.LocalTopicDAO = localTopicDao;
            this.RemoteTopicDAO = remoteTopicDao;
            // Starts in online mode, so the first lookups try the server before the local store.
            this.OnlineMode = true;
        }

        #region properties

        public TopicDAO LocalTopicDAO { get; set; }

        public TopicDAO RemoteTopicDAO { get; set; }

        private bool isOnline = false;
        public bool IsOnline
        {
            get
            {
                return isOnline;
            }
        }

        /// <summary>
        /// Set by CancelAllDownloads and checked before each resource download. Every GetTopic and
        /// RetrieveTopics call sets it back to false.
        /// </summary>
        private bool cancel = false;

        public bool OnlineMode { get; set; }

        #endregion

        #region Download topic

        public delegate void DownloadProgressHandler(Topic topic, string item, double itemProgress, double totalProgress);
        public event DownloadProgressHandler DownloadProgress;
        public delegate void DownloadCompleteHandler(Topic topic);
        public event DownloadCompleteHandler DownloadComplete;
        public delegate void DownloadErrorHandler(string topicId, Exception e);
        public event DownloadErrorHandler DownloadError;
        public delegate void DownloadListCompleteHandler(List<Topic> topics);
        public event DownloadListCompleteHandler DownloadListComplete;

        public const int MAX_STATEMENTS = 80;
        public const int MIN_STATEMENTS = 4;

        /// <summary>
        /// Indexed by statement count, so row n must sum to n. For example, row 4 is {1, 2, 1}, and
        /// row 80 sums to 80. The table has 81 rows (0 to MAX_STATEMENTS), and every row from 4 up
        /// has an odd length so there is a single centre column. Each row is symmetric, with the
        /// tallest column in the middle.
        /// </summary>
        private int[][] LAYOUT_LOOKUP_TABLE = new int[][] { new int[] { }, // for 0 statements, layout is undefined
            new int[] { 1 }, // for 1 statements, etc...
			new int[] { 2 },
			new int[] { 3 },
			new int[] { 1, 2, 1 },
			new int[] { 1, 3, 1 },
			new int[] { 1, 1, 2, 1, 1 },
			new int[] { 1, 1, 3, 1, 1 },
			new int[] { 1, 1, 4, 1, 1 },
			new int[] { 1, 2, 3, 2, 1 },
			new int[] { 1, 2, 4, 2, 1 },
			new int[] { 1, 2, 5, 2, 1 },
			new int[] { 1, 3, 4, 3, 1 },
			new int[] { 1, 3, 5, 3, 1 },
			new int[] { 1, 1, 3, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 5, 3, 1, 1 },
			new int[] { 1, 2, 3, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 5, 3, 2, 1 },
			new int[] { 1, 3, 3, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 5, 3, 3, 1 },
			new int[] { 1, 1, 3, 3, 4, 3, 3, 1, 1 },
			new int[] { 1, 1, 3, 3, 5, 3, 3, 1, 1 },
			new int[] { 1, 2, 3, 3, 4, 3, 3, 2, 1 },
			new int[] { 1, 2, 3, 3, 5, 3, 3, 2, 1 },
			new int[] { 1, 2, 3, 3, 6, 3, 3, 2, 1 },
			new int[] { 1, 2, 3, 4, 5, 4, 3, 2, 1 },
			new int[] { 1, 1, 3, 5, 6, 5, 3, 1, 1 },
			new int[] { 1, 1, 3, 5, 7, 5, 3, 1, 1 },
            new int[] { 1, 2, 3, 5, 6, 5, 3, 2, 1 },
			new int[] { 1, 2, 3, 5, 7, 5, 3, 2, 1 },
			new int[] { 1, 2, 4, 5, 6, 5, 4, 2, 1 },
			new int[] { 1, 2, 4, 5, 7, 5, 4, 2, 1 },
			new int[] { 1, 3, 4, 5, 6, 5, 4, 3, 1 },
			new int[] { 1, 3, 4, 5, 7, 5, 4, 3, 1 },
			new int[] { 1, 3, 5, 5, 6, 5, 5, 3, 1 },
			new int[] { 1, 3, 5, 5, 7, 5, 5, 3, 1 },
			new int[] { 1, 2, 3, 4, 5, 6, 5, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 4, 5, 7, 5, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 5, 5, 6, 5, 5, 3, 2, 1 },
			new int[] { 1, 2, 3, 5, 5, 7, 5, 5, 3, 2, 1 },
			new int[] { 1, 2, 4, 5, 5, 6, 5, 5, 4, 2, 1 },
			new int[] { 1, 2, 4, 5, 5, 7, 5, 5, 4, 2, 1 },
			new int[] { 1, 3, 4, 5, 5, 6, 5, 5, 4, 3, 1 },
			new int[] { 1, 3, 4, 5, 5, 7, 5, 5, 4, 3, 1 },
			new int[] { 1, 1, 3, 4, 5, 5, 6, 5, 5, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 5, 5, 7, 5, 5, 4, 3, 1, 1 },
			new int[] { 1, 2, 3, 4, 5, 5, 6, 5, 5, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 4, 5, 5, 7, 5, 5, 4, 3, 2, 1 },
			new int[] { 1, 2, 4, 4, 5, 5, 6, 5, 5, 4, 4, 2, 1 },
			new int[] { 1, 2, 4, 4, 5, 5, 7, 5, 5, 4, 4, 2, 1 },
			new int[] { 1, 3, 4, 4, 5, 5, 6, 5, 5, 4, 4, 3, 1 },
			new int[] { 1, 3, 4, 4, 5, 5, 7, 5, 5, 4, 4, 3, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 5, 6, 5, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 5, 7, 5, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 2, 3, 4, 4, 5, 5, 6, 5, 5, 4, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 4, 4, 5, 5, 7, 5, 5, 4, 4, 3, 2, 1 },
			new int[] { 1, 3, 3, 4, 4, 5, 5, 6, 5, 5, 4, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 4, 4, 5, 5, 7, 5, 5, 4, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 4, 4, 5, 5, 8, 5, 5, 4, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 4, 4, 5, 6, 7, 6, 5, 4, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 4, 4, 5, 6, 8, 6, 5, 4, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 4, 5, 5, 6, 7, 6, 5, 5, 4, 3, 3, 1 },
			new int[] { 1, 3, 3, 4, 5, 5, 6, 8, 6, 5, 5, 4, 3, 3, 1 },
			new int[] { 1, 3, 4, 4, 5, 5, 6, 7, 6, 5, 5, 4, 4, 3, 1 },
			new int[] { 1, 3, 4, 4, 5, 5, 6, 8, 6, 5, 5, 4, 4, 3, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 5, 6, 7, 6, 5, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 5, 6, 8, 6, 5, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 6, 6, 7, 6, 6, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 6, 6, 8, 6, 6, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 5, 5, 6, 6, 7, 6, 6, 5, 5, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 5, 5, 6, 6, 8, 6, 6, 5, 5, 4, 3, 1, 1 },
			new int[] { 1, 2, 3, 4, 5, 5, 6, 6, 7, 6, 6, 5, 5, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 4, 5, 5, 6, 6, 8, 6, 6, 5, 5, 4, 3, 2, 1 },
			new int[] { 1, 2, 4, 4, 5, 5, 6, 6, 7, 6, 6, 5, 5, 4, 4, 2, 1 },
			new int[] { 1, 2, 4, 4, 5, 5, 6, 6, 8, 6, 6, 5, 5, 4, 4, 2, 1 },
			new int[] { 1, 3, 4, 4, 5, 5, 6, 6, 7, 6, 6, 5, 5, 4, 4, 3, 1 },
			new int[] { 1, 3, 4, 4, 5, 5, 6, 6, 8, 6, 6, 5, 5, 4, 4, 3, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 5, 6, 6, 7, 6, 6, 5, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 1, 3, 4, 4, 5, 5, 6, 6, 8, 6, 6, 5, 5, 4, 4, 3, 1, 1 },
			new int[] { 1, 2, 3, 4, 4, 5, 5, 6, 6, 7, 6, 6, 5, 5, 4, 4, 3, 2, 1 },
			new int[] { 1, 2, 3, 4, 4, 5, 5, 6, 6, 8, 6, 6, 5, 5, 4, 4, 3, 2, 1 } };

        /// <summary>
        /// Retrieves the topic from the server 
        /// </summary>
        /// <returns>The topic</returns>
        public List<Topic> GetTopics()
        {
            // Stays null when offline mode is set or the server call throws. Either way the local
            // list is used.
            List<Topic> topics = null;

            if (this.OnlineMode)
            {
                try
                {
                    topics = this.RemoteTopicDAO.list();
                    this.isOnline = true;
                    Logging.Instance.info("Retrieved {0} topics from server", topics.Count);
                }
                catch (Exception e)
                {
                    this.isOnline = false;
                    Logging.Instance.warn("Error getting topic list from server: {0}", e.Message);
                }
            }

            // An empty server list also falls back to the local store. In that case IsOnline stays
            // true, because the server call itself succeeded.
            if (topics == null || topics.Count == 0)
            {
                topics = this.LocalTopicDAO.list();
                Logging.Instance.info("Found {0} topics on local machine", topics.Count);
            }

            return topics;
        }

        /// <summary>
        /// Retrieves all topics from the server
        /// </summary>
        /// <param name="asynchronous">Perform asynchronously?</param>
        public void RetrieveTopics(bool asynchronous)
        {
            cancel = false;
            // In offline mode this stays null, so the method always ends in the "no topics"
            // exception below.
            List<Topic> topics = null;
            if (this.OnlineMode)
            {
                try
                {
                    topics = this.RemoteTopicDAO.list();
                    this.isOnline = true;
                }
                catch (Exception e)
                {
                    this.isOnline = false;
                    Logging.Instance.warn("Error getting topic list from server: {0}", e.Message);
                    // Unlike GetTopics, a server failure here is not hidden by a local fallback.
                    // The caller gets the exception.
                    throw new Exception("Could not retrieve topics. Server error: ", e);
                }
            }

            if (topics == null || topics.Count == 0)
            {
                throw new Exception("Could not retrieve topics from server. There are no topics available on the server.");
            }

            // Each topic is fetched with the same asynchronous flag. In asynchronous mode, results
            // arrive through the download events, not through return values.
            foreach (Topic topic in topics)
            {
                // GetTopic clears the flag, so a cancel is acted on here before the next topic.
                if (cancel)
                {
                    throw new Exception("Download cancelled");
                }
                this.GetTopic(topic.Id, asynchronous);
            }
        }

        /// <summary>
        /// Gets a topic. First checks that there is an updated copy available on the server
        /// and performs a download, else falls back on an existing copy in case of a network
        /// error.
        /// </summary>
        /// <param name="id">The topic id</param>
        /// <param name="asynchronous">Perform asynchronously?</param>
        /// <returns>The topic or a call to the event parameters if asynchronoincally invoked (in which case you will get null)</returns>
        public Topic GetTopic(string id, bool asynchronous)
        {
            cancel = false;
            // The server copy wins whenever it can be read. Only a failed or skipped server read
            // falls through to the local copy.
            Topic topic = null;

            // retrieve the topic (or at least the XML part) from the server

            if (this.OnlineMode)
            {
                try
                {
                    topic = this.RemoteTopicDAO.Read(id);
                    this.isOnline = true;
                }
                catch (Exception e)
                {
                    this.isOnline = false;
                    Logging.Instance.warn("Error getting topic {0} from server: {1}", id, e.Message);
                }
            }

            // there's a server update, or we're offline so find the topic locally: returns null if not found

            if (topic != null)
            {

                // remove existing version, if any, and save the downloaded topic
                try
                {
                    // A topic with no local copy yet can fail to delete. That is expected, so the
                    // error is swallowed and Create still runs.
                    this.LocalTopicDAO.Delete(topic);
                }
                catch (DAOException)
                {
                    // ignore delete errors
                }
                // Creating the local copy comes before the resource download, because the download
                // reads it back from the local store when it finishes.
                this.LocalTopicDAO.Create(topic);

                // do any necessary setup, and download other media
                this.SetupTopic(topic);

                // Must run after Create. The local resource folder and the final reload both
                // depend on the stored topic, which is what is returned.
                topic = this.SaveRemoteResources(topic, asynchronous);

                if (asynchronous)
                {
                    // Event handler gets the topic
                    return null;
                }
            }
            else
            {
                // The local copy is given the same layout and colour setup as a freshly downloaded
                // one.
                topic = this.LocalTopicDAO.Read(id);
                this.SetupTopic(topic);
            }

            return topic;
        }

        /// <summary>
        /// Cancel all downloads
        /// </summary>
        public void CancelAllDownloads()
        {
            this.cancel = true;
        }

        #endregion

        #region Utils

        /// <summary>
        /// Sets up a topic. This includes checking the layout information and setting default values
        /// where necessary.
        /// </summary>
        /// <param name="topic">The topic</param>
        private void SetupTopic(Topic topic)
        {
            // A layout defined by the topic is kept as is. Only a missing layout is generated, and
            // it fails for fewer than MIN_STATEMENTS or more than MAX_STATEMENTS statements.
            if (topic.Layout == null)
            {
                topic.Layout = this.AutoGenerateLayout(topic.Statements.Count);
            }

            // Colours are filled in for both generated and given layouts. Columns that already
            // have a colour keep it.
            this.AutoGenerateLayoutColours(topic.Layout);
        }

        /// <summary>
        /// Autogenerates the Q-Sort layout from centre to either extreme. The layout is based on a centrally symmetrical
        /// distribution.
        /// </summary>
        /// <param name="numStatements">The number of statements</param>
        /// <returns>An Layout, containing arrays containing the number of columns to the right of the centre column.</returns>
        private Layout AutoGenerateLayout(int numStatements)
        {
            int[] columns = this.LookupQsortLayout(numStatements);
            Layout layout = new XMLLayout();

            for (int i = 0; i < columns.Length; i++)
            {
                // Centres the positions on zero. For example, with 5 columns, index 0 gets 2 - 4 =
                // -2 and index 4 gets 2 - 0 = 2.
                int position = columns.Length / 2 - (columns.Length - i - 1);
                Column column = new Column(position, columns[i], null);
                layout.AddColumn(column);
            }
            return layout;
        }

        /// <summary>
        /// Autogenerates the Q-Sort layout colors from extreme red to centre grey to extreme green. Currently
        /// preserves existing definitions.
        /// </summary>
        /// <param name="layout">The layout definition</param>
        private void AutoGenerateLayoutColours(Layout layout)
        {
            for (int i = 0; i < layout.Columns.Count; i++)
            {
                QsortPCL.Data.Column column = layout.Columns[i];

                if (column.Colour == null)
                {
                    // The left half fades from strong red at the edge to pale red near the centre.
                    // For example, with 5 columns (half = 2), index 0 gives c = 0.5 * 0.6 + 0.4 =
                    // 0.7, so green and blue are 161 (#ffa1a1), and index 1 gives c = 1.0, so they
                    // are 230 (#ffe6e6).
                    if (i < layout.Columns.Count / 2)
                    {
                        double c = ((1.0 * (i + 1)) / (1.0 * (layout.Columns.Count / 2))) * 0.6 + 0.4;
                        column.Colour = string.Format("#{0:x2}{1:x2}{2:x2}", 255, (int)(c * 230), (int)(c * 230));

                    }
                    else if (i > layout.Columns.Count / 2)
                    {
                        double c = ((1.0 * (layout.Columns.Count - i)) / (1.0 * (layout.Columns.Count / 2))) * 0.6 + 0.4;
                        column.Colour = string.Format("#{0:x2}{1:x2}{2:x2}", (int)(c * 230), 255, (int)(c * 230));
                    }
                    else
                    {
                        // Only the column at index Count / 2 falls here. With an even column
                        // count, that is the first column right of the middle, so the green side
                        // is one column shorter.
                        column.Colour = string.Format("#{0:x2}{1:x2}{2:x2}", 238, 238, 246);
                    }
                }
            }
        }

        /// <summary>
        /// Uses a lookup table to calculate a distribution of columns to select from
        /// </summary>
        /// <param name="numStatements">The number of statements</param>
        /// <returns>The number of columns to the left of the centre column (equal number to the right)</returns>
        private int[] LookupQsortLayout(int numStatements)
        {
            // The bounds are checked before the table is indexed, so any count from 4 to 80 maps
            // directly to a row.
            if (numStatements < TopicManager.MIN_STATEMENTS)
            {
                throw new Exception("Can not generate Q sort areas with less than " + MIN_STATEMENTS + " statements");
            }
            if (numStatements > TopicManager.MAX_STATEMENTS)
            {
                throw new Exception("Can not generate Q sort areas with more than " + MAX_STATEMENTS + " statements");
            }
            // Returns the shared row itself, so callers must not change it.
            return this.LAYOUT_LOOKUP_TABLE[numStatements];
        }

        private void TestLayoutLookupTable()
        {
            for (int i = 0; i < MAX_STATEMENTS; i++)
            {
                int columns = 0;
                for (int j = 0; j < LAYOUT_LOOKUP_TABLE[i].Length; j++)
                {
                    columns += LAYOUT_LOOKUP_TABLE[i][j];
                }
                if (columns != i)
                {
                    throw new Exception("Programming error. Layout lookup table error on with numStatements=" + i);
                }
            }
        }

        /// <summary>
        /// Calculates a distribution of columns to select from. Currently
        /// best for between 20 and 80 statements.
        /// </summary>
        /// <param name="numStatements">The number of statements</param>
        /// <returns>The number of columns to the left of the centre column (equal number to the right)</returns>
        private int[] AutoCalculateQsortLayout(int numStatements)
        {
            // distribute along a curve
            int columns = (int)Math.Floor(Math.Sqrt(numStatements + 1) * 2 - 1);
            int[] layout = new int[columns];

            int position = 0;
            int start = 0;
            int end = columns;

            for (int i = 0; i < numStatements; i++)
            {
                layout[position]++;

                position++;
                if (position >= end)
                {
                    position = start + 1;
                    start = position;
                    end--;
                }
            }

            return layout;
        }

        /// <summary>
        /// Saves all remote resources of a topic to the local machine
        /// </summary>
        /// <param name="topic">The topic</param>
        /// <param name="asynchronous">Perform asynchronously?</param>
        /// <returns>The stored topic, or null when asynchronous</returns>
        private Topic SaveRemoteResources(Topic topic, bool asynchronous)
        {
            if (asynchronous)
            {
                // The recursive call with asynchronous set to false does the real work on a pool
                // thread. Any failure, including cancellation, is reported through DownloadError
                // rather than thrown, and all events are raised on that pool thread.
                System.Threading.ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        this.SaveRemoteResources(topic, false);
                    }
                    catch (Exception e)
                    {
                        if (this.DownloadError != null)
                        {
                            this.DownloadError(topic.Id, e);
                        }
                    }
                });
                return null;
            }

            // Sizes are summed before any download starts, so totalProgress reflects bytes across
            // the whole topic.
            List<MediaElement> resources = this.RemoteTopicDAO.listResource(topic);

            long totalBytes = 0;

            // first calculate total size
            foreach (MediaElement resource in resources)
            {
                totalBytes += resource.Size;
            }

            long downloadedBytes = 0;

            // now download
            foreach (MediaElement resource in resources)
            {
                // Checked once per resource. A download already in progress is not interrupted.
                if (cancel)
                {
                    throw new Exception("Download cancelled");
                }
                Uri parent = new Uri(this.RemoteTopicDAO.GetResourcePath(topic));
                // Gives the resource path relative to the topic's remote folder, unescaped so that
                // it can be used as a file name.
                string relativePath = Uri.UnescapeDataString(parent.MakeRelativeUri(resource.Uri).ToString());

                if (this.DownloadProgress != null)
                {
                    this.DownloadProgress(topic, relativePath, 0, (1.0 * downloadedBytes) / (1.0 * totalBytes));
                }

                string localPath = this.LocalTopicDAO.GetResourcePath(topic);
                // Plain concatenation, so localPath is expected to end with a directory separator.
                string fileName = localPath + relativePath;
                // A relative path that climbs out of the topic folder, for example one using "..",
                // aborts the whole download.
                if (!IsInsideFolder(localPath, fileName))
                {
                    throw new Exception("Resource " + relativePath + " is outside the topic folder");
                }
                FileInfo file = new FileInfo(fileName);
                // The download is skipped only when the local file exists, is not older than the
                // server copy, and has the same size.
                if ((!file.Exists) || (file.LastWriteTime < resource.LastModified) || (file.Length != resource.Size))
                {
                    Directory.CreateDirectory(file.DirectoryName);
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(resource.Uri, fileName);
                    }
                }

                // Skipped files still count toward progress, so the total reaches 1.0 whether or
                // not anything was fetched.
                downloadedBytes += resource.Size;
                if (this.DownloadProgress != null)
                {
                    this.DownloadProgress(topic, relativePath, 1.0, (1.0 * downloadedBytes) / (1.0 * totalBytes));
                }
            }

            if (topic != null)
            {
                // load the topic
                topic = this.LocalTopicDAO.Read(topic.Id);

                this.SetupTopic(topic);
            }

            if (this.DownloadComplete != null)
            {
                this.DownloadComplete(topic);
            }

            return topic;

        }

        /// <summary>
        /// Checks whether a path lies within the given folder
        /// </summary>
        /// <param name="folder">The folder (may be empty or relative)</param>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path resolves to a location inside the folder</returns>
        private static bool IsInsideFolder(string folder, string path)
        {
            // An empty folder is treated as the current directory.
            bool emptyFolder = string.IsNullOrEmpty(folder);
            string fullFolder = Path.GetFullPath(emptyFolder ? "." : folder);
            if (emptyFolder || folder.EndsWith(Path.DirectorySeparatorChar.ToString()) || folder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                // The trailing separator is normalised to exactly one, so that "folder\" matches
                // only paths inside it.
                fullFolder = fullFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The path must be strictly longer than the folder, so the folder itself does not
            // count as inside. The prefix comparison ignores case.
            return fullPath.Length > fullFolder.Length && fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
