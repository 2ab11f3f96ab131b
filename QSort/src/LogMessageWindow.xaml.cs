using System.Windows;

namespace QSort
{
    /// <summary>
    /// Shows a block of messages, such as topic file validation errors, in a read-only box.
    /// </summary>
    public partial class LogMessageWindow : Window
    {
        public LogMessageWindow(string text)
        {
            InitializeComponent();
            messages.Text = text;
        }

        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
