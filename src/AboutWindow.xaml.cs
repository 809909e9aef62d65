/*
 * Shows the app's version and data folder in the About window.
 */
using System.Windows;

namespace FindWise
{
    /// <summary>Name, version and the data folder.</summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + typeof(AboutWindow).Assembly.GetName().Version?.ToString(3);
            DataFolderText.Text = AppInfo.DataFolder;
        }
    }
}
