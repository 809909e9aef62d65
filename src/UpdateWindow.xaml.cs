using System.Diagnostics;
using System.Windows;

namespace FindWise
{
    /// <summary>Tells that a newer version is out; Download opens its URL in the browser.</summary>
    public partial class UpdateWindow : Window
    {
        private readonly string _downloadUrl;

        public UpdateWindow(string latestVersion, string downloadUrl)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            MessageText.Text = $"FindWise {latestVersion} is out. You have version {typeof(UpdateWindow).Assembly.GetName().Version?.ToString(3)}.";
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo(_downloadUrl) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Log("[update] couldn't open download: " + ex.Message); }
            Close();
        }
    }
}
