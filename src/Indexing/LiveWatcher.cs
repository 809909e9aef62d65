using System.Windows.Threading;
using FindWise.Data;

namespace FindWise.Indexing;

/// <summary>
/// Polls each indexed drive's change journal while the window is up. When a journal has moved past
/// its stored position it raises Syncing, catches up on a worker thread and raises Synced with the
/// number of changes applied; both events are raised on the window's dispatcher.
/// </summary>
internal sealed class LiveWatcher : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly DatabaseService _db;
    private readonly Dispatcher _dispatcher;
    private readonly Func<bool> _fullScanRunning;
    private Timer? _timer;
    private volatile bool _disposed;

    public event Action? Syncing;
    public event Action<int>? Synced;

    public LiveWatcher(DatabaseService db, Dispatcher dispatcher, Func<bool> fullScanRunning)
    {
        _db = db;
        _dispatcher = dispatcher;
        _fullScanRunning = fullScanRunning;
    }

    /// <summary>The timer fires once per interval and is re-armed after each check, so checks never overlap.</summary>
    public void Start() => _timer = new Timer(_ => Tick(), null, Interval, Timeout.InfiniteTimeSpan);

    private void Tick()
    {
        try
        {
            if (_disposed || _fullScanRunning() || !JournalMoved()) return;
            _dispatcher.Invoke(() => Syncing?.Invoke());
            var summaries = new CatchUpService(_db).CatchUpAll();
            int applied = summaries.Sum(s => s.Added + s.Removed + s.Repathed + s.Updated);
            if (!_disposed) _dispatcher.Invoke(() => Synced?.Invoke(applied));
        }
        catch (Exception ex)
        {
            Logger.Log("[live-watcher] " + ex.Message);
        }
        finally
        {
            if (!_disposed) _timer?.Change(Interval, Timeout.InfiniteTimeSpan);
        }
    }

    private bool JournalMoved()
    {
        foreach (var (drive, stored) in IndexQueries.GetJournalPositions(_db))
        {
            var (journalId, nextUsn) = MftReader.QueryJournal(drive);
            // A failed query (journal ID 0) is not a move; the next check tries again.
            if (journalId != 0 && (journalId != stored.JournalId || nextUsn > stored.NextUsn)) return true;
        }
        return false;
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }
}
