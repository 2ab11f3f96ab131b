using System;
using System.Threading;
using System.Windows;
using QsortPCL.Data;

namespace QSort
{
    /// <summary>
    /// Shows the progress of topic downloads run by a TopicManager. The manager raises its events
    /// on a pool thread, so the handlers touch the window only through its Dispatcher.
    /// </summary>
    public partial class DownloadProgress : Window
    {
        private TopicManager topicManager;
        private Topic downloadedTopic;
        private Exception downloadError;

        public DownloadProgress(TopicManager topicManager)
        {
            InitializeComponent();
            this.topicManager = topicManager;
        }

        /// <summary>
        /// Gives the topic at once when the manager has it without a download (the local copy);
        /// else shows the progress until the download ends. A failed download closes the window
        /// and throws its error.
        /// </summary>
        public Topic DownloadTopic(string id)
        {
            downloadedTopic = null;
            downloadError = null;
            topicManager.DownloadProgress += topicManager_DownloadProgress;
            topicManager.DownloadComplete += topicManager_DownloadComplete;
            topicManager.DownloadError += topicManager_DownloadError;
            try
            {
                Topic topic = topicManager.GetTopic(id, true);
                if (topic != null)
                {
                    return topic;
                }

                // The complete and error handlers close the window, which ends ShowDialog.
                ShowDialog();
            }
            finally
            {
                topicManager.DownloadProgress -= topicManager_DownloadProgress;
                topicManager.DownloadComplete -= topicManager_DownloadComplete;
                topicManager.DownloadError -= topicManager_DownloadError;
            }

            if (downloadError != null)
            {
                throw downloadError;
            }
            return downloadedTopic;
        }

        /// <summary>
        /// Downloads every topic of the server off the UI thread while showing the progress, and
        /// throws the error if that failed.
        /// </summary>
        public void DownloadAllTopics()
        {
            downloadError = null;
            topicManager.DownloadProgress += topicManager_DownloadProgress;
            try
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        topicManager.RetrieveTopics(false);
                    }
                    catch (Exception e)
                    {
                        downloadError = e;
                    }
                    Dispatcher.BeginInvoke(new Action(Close));
                });
                ShowDialog();
            }
            finally
            {
                topicManager.DownloadProgress -= topicManager_DownloadProgress;
            }

            if (downloadError != null)
            {
                throw downloadError;
            }
        }

        private void topicManager_DownloadProgress(Topic topic, string item, double itemProgress, double totalProgress)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Title = "Downloading " + topic.Title;
                itemName.Text = item;
                this.itemProgress.Value = itemProgress;
                this.totalProgress.Value = totalProgress;
            }));
        }

        private void topicManager_DownloadComplete(Topic topic)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                downloadedTopic = topic;
                Close();
            }));
        }

        private void topicManager_DownloadError(string topicId, Exception e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                downloadError = e;
                Close();
            }));
        }

        private void Button_CancelClick(object sender, RoutedEventArgs e)
        {
            topicManager.CancelAllDownloads();
        }
    }
}
