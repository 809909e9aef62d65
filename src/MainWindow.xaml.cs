/*
 * Main search window: it opens the index database, loads user settings and runs fuzzy searches as
 * the user types, showing the hits in a bound list. On load it catches the index up with the file
 * system, then starts a live watcher that keeps applying changes. The startup catch-up and a
 * manual rebuild share the volatile `_fullScanRunning` flag, which the watcher reads through a
 * callback and the Rebuild handler uses to refuse overlapping scans. Closing the window only hides
 * it to the tray; the process ends only through `ExitApp`, which sets `_reallyExit` first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using FindWise.Data;
using FindWise.Indexing;
using FindWise.Licensing;
using FindWise.Search;
using FindWise.Volumes;
namespace FindWise
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created only by `InitializeTray`, so it stays null until that public method is called;
        /// `ExitApp` disposes it and sets it back to null.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// `OnClosing` cancels every close and hides the window unless this is true, and only
        /// `ExitApp` sets it.
        /// </summary>
        private bool _reallyExit = false;

        private readonly DatabaseService _db = new DatabaseService();
        private readonly SearchService _search;
        private readonly UserSettings _settings;
        /// <summary>
        /// Bound as the list's items source in the constructor; `RunSearch` clears and refills this
        /// same instance instead of replacing it, so the binding stays live.
        /// </summary>
        private readonly ObservableCollection<ResultRow> _results = new();

        /// <summary>
        /// Bounds and step for the zoom factor. `ApplyZoom` rounds to two decimals before clamping,
        /// so 2.45 + 0.1 becomes 2.55 and then stops at 2.5.
        /// </summary>
        private const double MinZoom = 0.7, MaxZoom = 2.5, ZoomStep = 0.1;
        /// <summary>
        /// Width the Name column returns to when there are no results; it is also the column's
        /// minimum when results exist.
        /// </summary>
        private const double NameColumnDefault = 340;
        private const double PadChars = 5;
        private GlobalHotkey? _hotkey;
        private LiveWatcher? _liveWatcher;
        /// <summary>
        /// Read by the live watcher through a lambda passed to its constructor, so reads may come
        /// from outside the UI thread; volatile makes each read see the latest write.
        /// </summary>
        private volatile bool _fullScanRunning;
        private DoubleAnimation? _spinAnim;

        /// <summary>
        /// Restarted on every keystroke, so a search runs only after typing pauses for 200 ms.
        /// </summary>
        private DispatcherTimer? _searchDebounce;
        private AppTheme _currentTheme;

        /// <summary>
        /// Blocks a second logout from starting while the first is still awaiting network calls.
        /// </summary>
        private bool _logoutBusy;

        public MainWindow()
        {
            InitializeComponent();
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _searchDebounce.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once per pause instead of every 200 ms while
                // idle.
                _searchDebounce.Stop();
                RunSearch();
            };
            // Uses the size set by the XAML and must run after `InitializeComponent`.
            ClampToScreen();
            _db.Initialize();
            _search = new SearchService(_db);
            _settings = UserSettings.Load();
            // If the saved theme name doesn't parse, no theme is applied here and `_currentTheme`
            // keeps its default value.
            if (Enum.TryParse<AppTheme>(_settings.Theme, out var t))
            {
                _currentTheme = t;
                ThemeManager.Apply(_currentTheme);
            }
            ResultsList.ItemsSource = _results;
            // The saved zoom goes through the same round-and-clamp path, so an out-of-range value
            // in the settings file is corrected on load.
            ApplyZoom(_settings.Zoom);

            // The drive tiles show the existing index before catch-up runs. The update check
            // starts only after catch-up and is not awaited, so the handler finishes without
            // waiting on it.
            Loaded += async (_, _) =>
            {
                RefreshDriveTiles();
                SearchBox.Focus();
                await RunCatchUpAsync();
                _ = CheckForUpdatesOnStartupAsync();
            };
            PreviewKeyDown += OnPreviewKeyDown;
            SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
            ResultsList.PreviewKeyDown += ResultsList_PreviewKeyDown;
            // Hotkey registration waits for `SourceInitialized`, the point at which the window's
            // native handle exists.
            SourceInitialized += (_, _) =>
            {
                _hotkey = new GlobalHotkey(this);
                _hotkey.Pressed += OnHotkeyPressed;
                _hotkey.Register();
            };
        }
        private async Task CheckForUpdatesOnStartupAsync()
        {
            // Only the `UpdateAvailable` status opens a dialog; every other status is ignored
            // without telling the user.
            var result = await UpdateChecker.CheckAsync();

            if (result.Status == UpdateStatus.UpdateAvailable)
            {
                var win = new UpdateWindow(result.LatestVersion, result.DownloadUrl)
                {
                    Owner = this
                };
                win.ShowDialog();
            }
        }

        // ---- App-start state checks ----

        private bool IsIndexEmpty()
        {
            try
            {
                // Counts rows in the `volumes` table. Any failure, including the cast of the
                // scalar to long, returns false, so an unreadable database leads to the light
                // catch-up rather than the first-build overlay.
                using var conn = _db.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM volumes;";
                return (long)cmd.ExecuteScalar()! == 0L;
            }
            catch
            {
                return false;
            }
        }

        private void ClampToScreen()
        {
            // Shrinks the window to the work area less 20 units and centres it. Example: a
            // 1040-high work area at top 0 and a 1100-high window give a height of 1020 and a top
            // of (1040 − 1020) / 2 = 10.
            double workW = SystemParameters.WorkArea.Width;
            double workH = SystemParameters.WorkArea.Height;

            double maxH = workH - 20;
            double maxW = workW - 20;
            if (Height > maxH) Height = maxH;
            if (Width > maxW) Width = maxW;

            Left = (workW - Width) / 2 + SystemParameters.WorkArea.Left;
            Top = (workH - Height) / 2 + SystemParameters.WorkArea.Top;
        }

        private void OnHotkeyPressed()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Setting and then clearing `Topmost` lifts the window above other applications
            // without leaving it pinned on top.
            Topmost = true;
            Topmost = false;
            SearchBox.Focus();
            // Selecting the old query lets the next keystrokes replace it.
            SearchBox.SelectAll();
        }

        // ---- Column auto-sizing ----

        private void AutoSizeColumns()
        {
            // With no rows the Name column goes back to its default width and the Path column is
            // left as it was.
            if (_results.Count == 0)
            {
                NameColumn.Width = NameColumnDefault;
                return;
            }

            double longestName = 0;
            double longestPath = 0;
            foreach (var row in _results)
            {
                // Widths are measured in these font families and sizes, so they must match the
                // list's text styles for the columns to fit.
                double w = MeasureText(row.Name, "Segoe UI", 14);
                double p = MeasureText(row.Path, "Consolas", 13);
                if (w > longestName) longestName = w;
                if (p > longestPath) longestPath = p;
            }

            // Name column: widest name plus padding
            double nameWidth = 26 + longestName + 40;
            // Example: a longest name of 300 gives 26 + 300 + 40 = 366, which beats the 340 floor,
            // while 200 gives 266 and falls back to 340. The Path column has no floor: a longest
            // path of 500 gives 547.75.
            NameColumn.Width = Math.Max(NameColumnDefault, nameWidth);

            // Path column: widest path plus padding
            PathColumn.Width = longestPath + 35.75 + 12;
        }

        private double MeasureText(string text, string fontFamily, double fontSize)
        {
            // Returns the rendered width of one line of text in device-independent units, using
            // the window's current DPI; null text is measured as empty and gives 0.
            var typeface = new Typeface(
                new FontFamily(fontFamily),
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal);

            var ft = new FormattedText(
                text ?? "",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            return ft.Width;
        }

        // ---- Keyboard shortcuts ----

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Checked before the Control-only test below, which would reject it because the
            // modifiers are not exactly Control.
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.C)
            {
                CopySelectedPath();
                e.Handled = true;
                return;
            }

            // The modifier test is exact equality, so Ctrl+Alt or Ctrl+Shift with plus, minus or 0
            // is ignored.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            switch (e.Key)
            {
                case Key.Add:
                case Key.OemPlus:
                    AdjustZoom(+ZoomStep);
                    e.Handled = true;
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    AdjustZoom(-ZoomStep);
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    // Ctrl+0 resets to 100% and saves it, the same way the step keys do.
                    ApplyZoom(1.0);
                    SaveZoom();
                    e.Handled = true;
                    break;
            }
        }

        // ---- Keyboard shortcuts ----

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down moves from the box into the list. `ContainerFromIndex` can return null if the
            // row's container has not been generated yet; then only the selection changes.
            if (e.Key == Key.Down && _results.Count > 0)
            {
                ResultsList.SelectedIndex = 0;
                var item = ResultsList.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.ListViewItem;
                item?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Clearing the text fires `TextChanged`, which restarts the debounce; the empty
                // query then resets the view to idle.
                SearchBox.Clear();
                e.Handled = true;
            }
        }

        private void ResultsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up on the first row hands focus back to the search box with the caret at the end of
            // the text.
            if (e.Key == Key.Up && ResultsList.SelectedIndex == 0)
            {
                SearchBox.Focus();
                SearchBox.CaretIndex = SearchBox.Text.Length;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // With nothing selected, Enter is left unhandled.
                var sel = Selected;
                if (sel != null)
                {
                    if (sel.IsDirectory) OpenInExplorer(sel.Path);
                    else OpenFile(sel.Path);
                    e.Handled = true;
                }
            }
            else if(e.Key == Key.Escape)
            {
                // Escape in the list returns to the search box and selects the query.
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        }

        // ---- Zoom ----

        private void AdjustZoom(double delta) { ApplyZoom(_settings.Zoom + delta); SaveZoom(); }

        private void ApplyZoom(double zoom)
        {
            // `AdjustZoom` adds the step to the stored, already clamped value, so repeated presses
            // stop at the bounds. Rounding stops float drift: 1.0 + 0.1 + 0.1 + 0.1 gives
            // 1.3000000000000003, which stores as 1.3 and shows as "130%".
            zoom = Math.Clamp(Math.Round(zoom, 2), MinZoom, MaxZoom);
            _settings.Zoom = zoom;
            ZoomScale.ScaleX = zoom;
            ZoomScale.ScaleY = zoom;
            if (ZoomText != null) ZoomText.Text = $"{zoom * 100:0}%";
        }


        /// <summary>
        /// Saves the whole settings object, not only the zoom.
        /// </summary>
        private void SaveZoom() => _settings.Save();

        // ---- Drive tiles ----

        private void RefreshDriveTiles()
        {
            // Builds one tile per drive from the per-drive file counts, formatted with the current
            // culture's thousands separators; the totals line sums the same counts.
            var tiles = new List<DriveTileVm>();
            long totalItems = 0;

            foreach (var d in IndexQueries.GetDriveFileCounts(_db))
            {
                tiles.Add(new DriveTileVm(d.Letter, d.FileCount.ToString("N0")));
                totalItems += d.FileCount;
            }

            DriveTiles.ItemsSource = tiles;

            long indexBytes = IndexSizeBytes();
            IdleCount.Text = $"{totalItems:N0} items indexed" +
                             $"        Index size: {FormatSize(indexBytes)}";
        }
        private static long IndexSizeBytes()
        {
            // Adds the database file and its "-wal" sidecar file; a file that is missing or can't
            // be read adds 0, so the figure may be low but never throws.
            long total = 0;
            try { total += new FileInfo(AppInfo.DatabasePath).Length; } catch { }
            try
            {
                var walPath = AppInfo.DatabasePath + "-wal";
                if (File.Exists(walPath)) total += new FileInfo(walPath).Length;
            }
            catch { }
            return total;
        }

        // ---- Search-as-you-type ----

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is completely empty; whitespace alone hides
            // it.
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            _searchDebounce?.Stop();
            // Stop followed by Start restarts the 200 ms countdown from zero.
            _searchDebounce?.Start();
        }

        /// <summary>
        /// Filter and sort changes search at once, without the debounce.
        /// </summary>
        private void Filter_Changed(object sender, RoutedEventArgs e) { RunSearch(); }

        private void Sort_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { RunSearch(); }

        private void RankToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Smart ranking disables the sort selector. `SortCombo` is null-checked in case this
            // fires while the XAML is still loading; `RunSearch` also returns before `Loaded`.
            bool smart = SmartRankCheck.IsChecked == true;
            if (SortCombo != null) SortCombo.IsEnabled = !smart;
            RunSearch();
        }

        private void RunSearch()
        {
            // Events raised during construction arrive before `Loaded` and are ignored here.
            if (!IsLoaded) return;

            var query = SearchBox.Text;
            // Queries under 3 characters after trimming don't search. For example, "  ab " trims
            // to 2 and shows the prompt; an empty or all-space query shows "Ready.".
            if (query.Trim().Length < 3)
            {
                _results.Clear();
                ResultsList.Visibility = Visibility.Collapsed;
                IdlePanel.Visibility = Visibility.Visible;
                StatusText.Text = query.Trim().Length == 0 ? "Ready." : "Type at least 3 characters.";
                return;
            }

            bool includeExcluded = ShowExcludedCheck.IsChecked == true;
            bool smartRank = SmartRankCheck.IsChecked == true;
            // The 150-hit limit applies before the Files/Folders filter below, so with a tab
            // checked fewer than 150 rows can appear even when more items of that kind match.
            var result = _search.Search(query, limit: 150, includeExcluded, smartRank, CurrentSortMode());

            _results.Clear();
            foreach (var h in result.Hits)
            {
                // Files drops folders and Folders drops files; with neither checked, both kinds
                // are kept.
                if ((TabFiles.IsChecked == true) && h.IsDirectory) continue;
                if ((TabFolders.IsChecked == true) && !h.IsDirectory) continue;

                // Size and modified time are fetched per kept hit with `FileDetails.Get`, on the
                // UI thread.
                var (size, modified) = FileDetails.Get(h.Path, h.IsDirectory);
                _results.Add(new ResultRow(h.Name, h.Path, h.IsDirectory, size, modified, query.Trim()));
            }
            IdlePanel.Visibility = Visibility.Collapsed;
            ResultsList.Visibility = Visibility.Visible;
            StatusText.Text = $"{_results.Count} result(s)  ·  found in {result.ElapsedMs} ms" +
                              (smartRank ? "  ·  smart ranking" : "  ·  raw fuzzy") +
                              (includeExcluded ? "  ·  showing excluded" : "");

            // Columns are resized after every search to fit the new rows.
            AutoSizeColumns();
        }

        // ---- Background catch-up (startup) ----

        private async Task RunCatchUpAsync()
        {
            // An empty index means a full first build, which gets the blocking overlay; otherwise
            // only the status text changes.
            bool heavyScan = IsIndexEmpty();
            // Either kind of catch-up holds the full-scan flag and the Rebuild button, so a rebuild
            // from the button or the tray can't write the index beside it.
            _fullScanRunning = true;
            // Disabled here and re-enabled in the finally block, whichever path is taken.
            RebuildButton.IsEnabled = false;
            if (heavyScan)
            {
                Logger.Log("[scan-guard] Startup heavy scan (empty index) — flag SET");
                StatusText.Text = "Building index for the first time…";
                ShowScanOverlay("Building index for the first time…");
            }
            else
            {
                StatusText.Text = "Catching up on changes…";
            }
            try
            {
                var service = new CatchUpService(_db);
                // The catch-up runs on the thread pool. The code after the await resumes on the UI
                // thread, so it can touch controls.
                await Task.Run(() => service.CatchUpAll());
                RefreshDriveTiles();
                RunSearch();
                StatusText.Text = "Ready.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Catch-up failed: " + ex.Message;
            }
            finally
            {
                // The flag and the button are released after either kind; the overlay is hidden
                // only if this method showed it. The live watcher starts after catch-up even when
                // catch-up throws.
                _fullScanRunning = false;
                RebuildButton.IsEnabled = true;
                if (heavyScan)
                {
                    Logger.Log("[scan-guard] Startup heavy scan finished — flag CLEARED");
                    HideScanOverlay();
                }
                StartLiveWatcher();
            }
        }

        /// <summary>
        /// Maps the sort selector's index to a mode; a null selector, no selection (-1) or an
        /// unknown index gives raw fuzzy order.
        /// </summary>
        private SortMode CurrentSortMode() => (SortCombo?.SelectedIndex) switch
        {
            0 => SortMode.RawFuzzy,
            1 => SortMode.NameAsc,
            2 => SortMode.NameDesc,
            3 => SortMode.PathAsc,
            4 => SortMode.PathDesc,
            5 => SortMode.ShortestName,
            _ => SortMode.RawFuzzy
        };

        /// <summary>
        /// Null when nothing is selected; every action below checks for that and does nothing.
        /// </summary>
        private ResultRow? Selected => ResultsList.SelectedItem as ResultRow;

        private void Result_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var row = Selected;
            if (row == null) return;
            // Same open rule as Enter in the list: folders open in Explorer, files with their
            // associated application.
            if (row.IsDirectory) OpenInExplorer(row.Path);
            else OpenFile(row.Path);
        }

        private void Menu_Open_Click(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            if (row == null) return;
            if (row.IsDirectory) OpenInExplorer(row.Path);
            else OpenFile(row.Path);
        }
        private void Menu_OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            if (row == null) return;
            SelectInExplorer(row.Path); // always selects the item in its parent folder
        }
        private void Menu_CopyPath_Click(object sender, RoutedEventArgs e) => CopySelectedPath();

        private void Menu_CopyName_Click(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            if (row != null) TrySetClipboard(row.Name);
        }

        private void CopySelectedPath()
        {
            var row = Selected;
            if (row != null) TrySetClipboard(row.Path);
        }

        private void OpenFile(string fullPath)
        {
            try
            {
                // Paths come from the index, which may be stale, so existence is checked first and
                // reported in the status bar.
                if (!File.Exists(fullPath))
                {
                    StatusText.Text = "That file no longer exists at its indexed location.";
                    return;
                }
                // `UseShellExecute` lets the shell pick the application registered for the file
                // type.
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
            }
            catch (Exception ex) { StatusText.Text = "Couldn't open: " + ex.Message; }
        }

        private void OpenInExplorer(string fullPath)
        {
            try
            {
                if (!Directory.Exists(fullPath))
                {
                    StatusText.Text = "That folder no longer exists at its indexed location.";
                    return;
                }
                // A folder path given to the shell with `UseShellExecute` opens in Explorer.
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
            }
            catch (Exception ex) { StatusText.Text = "Couldn't open folder: " + ex.Message; }
        }

        private void SelectInExplorer(string fullPath)
        {
            try
            {
                // Accepts both files and folders. The path is quoted because the argument goes to
                // Explorer as a single `/select,` string and may contain spaces.
                if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                {
                    StatusText.Text = "That item no longer exists at its indexed location.";
                    return;
                }
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + fullPath + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { StatusText.Text = "Couldn't open folder: " + ex.Message; }
        }

        private void TrySetClipboard(string text)
        {
            // The clipboard can be held by another process, so a failed `SetText` is caught and
            // shown instead of thrown.
            try { System.Windows.Clipboard.SetText(text); StatusText.Text = "Copied: " + text; }
            catch (Exception ex) { StatusText.Text = "Copy failed: " + ex.Message; }
        }

        // ---- Rebuild Index ----

        private async void Rebuild_Click(object sender, RoutedEventArgs e)
        {
            // This flag also tells the live watcher that a full scan is under way. A second click
            // while a rebuild or the startup catch-up is going returns here without doing anything.
            if (_fullScanRunning) return;
            // Every exit from the method goes through the finally block, which clears the flag
            // again.
            _fullScanRunning = true;
            Logger.Log("[scan-guard] Rebuild started — full scan flag SET");

            RebuildButton.IsEnabled = false;
            StatusText.Text = "Rebuilding index — reading all drives…";
            ShowScanOverlay("Rebuilding index…");

            // The watcher is disposed for the whole rebuild and the field is nulled, so
            // `StartLiveWatcher` in the finally block creates a fresh one.
            _liveWatcher?.Dispose();
            _liveWatcher = null;

            try
            {
                var indexer = new VolumeIndexer(_db);
                // Volumes are indexed one at a time in enumeration order, and the trigrams are
                // rebuilt once after all of them. An exception on any volume skips the remaining
                // volumes and the trigram step.
                foreach (var vol in VolumeEnumerator.Enumerate())
                {
                    StatusText.Text = "Indexing " + vol.DriveLetter + "…";
                    await Task.Delay(20);
                    await Task.Run(() => indexer.IndexVolume(vol));
                }

                StatusText.Text = "Building search index…";
                await Task.Delay(20);
                await Task.Run(() => indexer.RebuildTrigrams());

                RefreshDriveTiles();
                StatusText.Text = "Index rebuilt. Start typing to search.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Rebuild failed: " + ex.Message;
            }
            finally
            {
                _fullScanRunning = false;
                Logger.Log("[scan-guard] Rebuild finished — full scan flag CLEARED");
                HideScanOverlay();
                RebuildButton.IsEnabled = true;
                StartLiveWatcher();
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // The settings dialog gets the theme callback, so a theme change there is applied to
            // this window immediately.
            var win = new SettingsWindow(_settings, ApplyThemeFromSettings) { Owner = this };
            win.ShowDialog();
        }

        private void ApplyThemeFromSettings(AppTheme theme)
        {
            _currentTheme = theme;
            ThemeManager.Apply(theme);
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            if (_logoutBusy) return;
            _logoutBusy = true;
            try
            {
                StatusText.Text = "Checking connection…";
                // Logout goes ahead only if the ping returns `Ok`; any other result leaves the
                // stored license untouched.
                if (await LicenseApi.PingAsync() != ApiResult.Ok)
                {
                    System.Windows.MessageBox.Show("You need an internet connection to log out. Please connect and try again.",
                        "FindWise", MessageBoxButton.OK, MessageBoxImage.Information);
                    StatusText.Text = "Ready.";
                    return;
                }
                if (System.Windows.MessageBox.Show("Log out of FindWise? You'll need to re-enter your activation key to use it again.",
                        "Log Out", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Ready.";
                    return;
                }

                // With no stored license an empty key is sent.
                var key = LicenseStore.Load()?.ActivationKey ?? "";
                StatusText.Text = "Logging out…";
                ApiResult result = await LicenseApi.LogoutAsync(key);

                // Only a `Lock` result wipes the local license and closes the app; every other
                // result keeps the license and reports failure.
                if (result == ApiResult.Lock)
                {
                    LicenseStore.Wipe();
                    System.Windows.MessageBox.Show("You've been logged out. FindWise will now close.",
                        "FindWise", MessageBoxButton.OK, MessageBoxImage.Information);
                    ExitApp();
                    return;
                }
                if (result == ApiResult.NoConnection)
                {
                    System.Windows.MessageBox.Show("Couldn't reach the server to log out. Please try again.",
                        "FindWise", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show("Logout didn't complete. Please try again.",
                        "FindWise", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                StatusText.Text = "Ready.";
            }
            finally
            {
                _logoutBusy = false;
            }
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            var win = new FaqWindow { Owner = this };
            win.ShowDialog();
        }


        private void About_Click(object sender, RoutedEventArgs e)
        {
            var win = new AboutWindow { Owner = this };
            win.ShowDialog();
        }

        private void Coming(string what) =>
            System.Windows.MessageBox.Show(what + " — coming in a later step.", "FindWise",
                MessageBoxButton.OK, MessageBoxImage.Information);

        // ---- Helpers ----

        private static string FormatSize(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or TB is reached. B, KB and MB show no
            // decimals; GB and TB show one. Example: 1,500,000 bytes → 1464.8 KB → 1.43 MB, shown
            // as "1 MB".
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double s = bytes;
            int u = 0;
            while (s >= 1024 && u < units.Length - 1) { s /= 1024; u++; }
            return u < 3 ? $"{s:0} {units[u]}" : $"{s:0.#} {units[u]}";
        }
        public void InitializeTray()
        {
            // Public so the caller decides when a tray icon exists. Until it runs, closing still
            // hides the window but there is no tray icon to bring it back.
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Text = "FindWise",
                Visible = true
            };

            _trayIcon.DoubleClick += (_, _) => ShowFromTray();

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open FindWise", null, (_, _) => ShowFromTray());
            // The tray rebuild shows the window first, then goes through the same handler as the
            // button, so the full-scan guard still applies.
            menu.Items.Add("Rebuild index", null, async (_, _) =>
            {
                ShowFromTray();
                await RebuildFromTray();
            });
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitApp());

            _trayIcon.ContextMenuStrip = menu;
        }

        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                // If the embedded icon is missing or unreadable, the generic application icon is
                // used instead.
                var stream = System.Windows.Application
                    .GetResourceStream(new Uri("pack://application:,,,/Assets/findwise.ico"))?.Stream;
                if (stream != null) return new System.Drawing.Icon(stream);
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        public void ShowFromTray()
        {
            Show();
            // Restores to Normal even when the window was maximized before it was hidden.
            WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            SearchBox.Focus();
        }

        private async Task RebuildFromTray()
        {
            // `Rebuild_Click` is async void, so this call returns at the handler's first await;
            // the returned task completes before the rebuild ends.
            Rebuild_Click(this, new RoutedEventArgs());
            await Task.CompletedTask;
        }

        private void ExitApp()
        {
            // Set before `Shutdown` so that `OnClosing` lets the close go through instead of
            // hiding the window.
            _reallyExit = true;
            // Disposing the icon removes it from the notification area at once.
            _trayIcon?.Dispose();
            _trayIcon = null;
            _liveWatcher?.Dispose();
            _hotkey?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A normal close (title-bar X or Alt+F4) is cancelled and the window is hidden; the
            // app keeps running in the tray.
            if (!_reallyExit)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        private void StartLiveWatcher()
        {
            // Does nothing while a watcher exists, so calling it after both catch-up and rebuild
            // never creates two.
            if (_liveWatcher != null) return;
            // The watcher gets the UI dispatcher and a lambda that reads the full-scan flag.
            _liveWatcher = new LiveWatcher(_db, Dispatcher, () => _fullScanRunning);
            _liveWatcher.Syncing += () => StatusText.Text = "Syncing changes…";
            _liveWatcher.Synced += (int applied) =>
            {
                RefreshDriveTiles();
                // After a sync the search re-runs only for a query of at least 3 trimmed
                // characters, the same threshold `RunSearch` uses, so idle results aren't
                // disturbed.
                if (!string.IsNullOrWhiteSpace(SearchBox.Text) && SearchBox.Text.Trim().Length >= 3)
                    RunSearch();
                StatusText.Text = applied > 0 ? $"Synced {applied:N0} change(s)." : "Up to date.";
            };
            _liveWatcher.Start();
        }

        private void ShowScanOverlay(string heading)
        {
            // The overlay disables the search box and clears keyboard focus, so no searches or
            // shortcuts reach the list while the index is being written.
            OverlayHeading.Text = heading;
            ScanOverlay.Visibility = Visibility.Visible;
            SearchBox.IsEnabled = false;
            ScanOverlay.Focusable = true;
            Keyboard.ClearFocus();

            // One full turn per second, repeated until `HideScanOverlay` removes the animation.
            _spinAnim = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, _spinAnim);
        }

        private void HideScanOverlay()
        {
            // Passing null removes the animation from the rotation, so the angle goes back to its
            // base value.
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            _spinAnim = null;
            ScanOverlay.Visibility = Visibility.Collapsed;
            SearchBox.IsEnabled = true;
            SearchBox.Focus();
        }
    }
}
