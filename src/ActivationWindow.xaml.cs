using System.Windows;
using FindWise.Licensing;

namespace FindWise
{
    /// <summary>
    /// Asks for the activation key and activates it with the FindWise API. Only an Ok answer stores
    /// the licence and closes the window with DialogResult true; any other answer keeps it open.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => KeyBox.Focus();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            var key = KeyBox.Text.Trim();
            ActivateButton.IsEnabled = false;
            MessageText.Text = "Activating…";
            var result = await LicenseApi.ActivateAsync(key);
            ActivateButton.IsEnabled = true;

            if (result == ApiResult.Ok)
            {
                LicenseStore.Save(new LicenseRecord { ActivationKey = key, ActivatedUtc = DateTimeOffset.UtcNow });
                DialogResult = true;
                return;
            }
            MessageText.Text = result switch
            {
                ApiResult.Deny => "That activation key was not accepted.",
                ApiResult.Lock => "That activation key is locked. Contact support.",
                ApiResult.NoConnection => "Couldn't reach the server. Check your internet connection and try again.",
                _ => "The server gave an unexpected answer. Please try again.",
            };
        }
    }
}
