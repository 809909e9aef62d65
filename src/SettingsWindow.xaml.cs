using System.Windows;

namespace FindWise
{
    /// <summary>
    /// Picks the theme. Saving stores it in the settings and hands it to the callback that applies it.
    /// </summary>
    internal partial class SettingsWindow : Window
    {
        private readonly UserSettings _settings;
        private readonly Action<AppTheme> _applyTheme;

        public SettingsWindow(UserSettings settings, Action<AppTheme> applyTheme)
        {
            InitializeComponent();
            _settings = settings;
            _applyTheme = applyTheme;
            (settings.Theme == nameof(AppTheme.Dark) ? DarkRadio : LightRadio).IsChecked = true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var theme = DarkRadio.IsChecked == true ? AppTheme.Dark : AppTheme.Light;
            _settings.Theme = theme.ToString();
            _settings.Save();
            _applyTheme(theme);
            Close();
        }
    }
}
