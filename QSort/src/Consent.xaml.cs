using System.Windows;

namespace QSort
{
    /// <summary>
    /// Asks the participant to agree to a topic's consent text before the test starts. The texts
    /// may hold markup, so they are shown as HTML.
    /// </summary>
    public partial class Consent : Window
    {
        private bool consent = false;

        public Consent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The consent text, shown when the window opens.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Shown after a disagree, when there is one.
        /// </summary>
        public string DisagreeMessage { get; set; }

        /// <summary>
        /// Shows the window modally. True only after agree; disagree, or closing the window,
        /// gives false.
        /// </summary>
        public bool GetConsent()
        {
            ShowDialog();
            return consent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            message.NavigateToString(Message);
        }

        private void Button_AgreeClick(object sender, RoutedEventArgs e)
        {
            consent = true;
            Close();
        }

        private void Button_DisagreeClick(object sender, RoutedEventArgs e)
        {
            consent = false;
            if (string.IsNullOrEmpty(DisagreeMessage))
            {
                Close();
                return;
            }

            // The disagree text takes the place of the consent text until the window is closed.
            message.NavigateToString(DisagreeMessage);
            agree.Visibility = Visibility.Collapsed;
            disagree.Visibility = Visibility.Collapsed;
            close.Visibility = Visibility.Visible;
        }

        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
