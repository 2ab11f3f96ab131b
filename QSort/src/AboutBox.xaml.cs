using System.Reflection;
using System.Windows;

namespace QSort
{
    /// <summary>
    /// Shows the program's name and version and the client id it runs under.
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox(string clientId)
        {
            InitializeComponent();
            AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
            productName.Text = assembly.Name;
            version.Text = "Version " + assembly.Version;
            client.Text = "Client ID: " + clientId;
        }

        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
