using System.Windows;

namespace FindWise;

internal enum AppTheme
{
    Light,
    Dark
}

/// <summary>
/// Recolours the app through WPF's application-wide theme mode, which reaches every window, those
/// opened later too.
/// </summary>
internal static class ThemeManager
{
#pragma warning disable WPF0001 // ThemeMode is marked experimental by WPF.
    public static void Apply(AppTheme theme) =>
        Application.Current.ThemeMode = theme == AppTheme.Dark ? ThemeMode.Dark : ThemeMode.Light;
#pragma warning restore WPF0001
}
