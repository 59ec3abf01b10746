/*
 * Holds the state of a single filming run behind one lock and hands readers immutable FilmStatus
 * copies. TryBegin claims the run and clears earlier results. Set then moves the step and title
 * forward during the run. Complete or Fail ends the run by clearing the running flag. Snapshot
 * reads every field under the same lock, so a reader never sees a mix of old and new values.
 */
namespace CyleBex.Dispenser;

public sealed record FilmStatus
{
    public bool   Running   { get; init; }
    public string Phase     { get; init; } = "idle";   // idle | running | done | error
    public string Step      { get; init; } = "idle";   // preparing | holding | writing | moving | readback | restoring | ready | done | error
    public string Title     { get; init; } = "Pronto para filmar";
    public string? Detail   { get; init; }
    public string? Uid      { get; init; }
    public string? ReadBack { get; init; }
    public bool    Restored { get; init; }
    public string? Error    { get; init; }
}

public sealed class FilmSession
{
    private readonly object _sync = new();
    private string  _phase   = "idle";
    private string  _step    = "idle";
    private string  _title   = "Pronto para filmar";
    private string? _detail;
    private string? _uid;
    private string? _readBack;
    private bool    _restored;
    private string? _error;
    private bool    _running;

    public bool IsRunning { get { lock (_sync) return _running; } }

    public bool TryBegin()
    {
        lock (_sync)
        {
            // A second caller gets false and changes nothing, so an active run's uid or read-back
            // is never reset partway through.
            if (_running) return false;
            _running = true; _phase = "running"; _step = "writing";
            _title = "Gravando a mensagem no cartão";
            _detail = CardMessage.Text;
            // Clears the previous run's results so a snapshot taken now shows no stale uid,
            // read-back or error.
            _uid = null; _readBack = null; _restored = false; _error = null;
            return true;
        }
    }

    public void Set(string step, string title, string? detail = null, string? uid = null, string? readBack = null)
    {
        lock (_sync)
        {
            _step = step; _title = title;
            // A null argument keeps the earlier value, so Set cannot clear these fields. For
            // example, Set("moving", t) keeps a uid passed by an earlier Set.
            if (detail != null)   _detail = detail;
            if (uid != null)      _uid = uid;
            if (readBack != null) _readBack = readBack;
        }
    }

    public void Complete(string title, string? uid, string? readBack)
    {
        lock (_sync)
        {
            _running = false; _phase = "done"; _step = "done"; _title = title;
            _detail = "O cartão voltou ao estado original e está no magazine.";
            // Unlike Set, Complete overwrites uid and readBack even with null.
            _uid = uid; _readBack = readBack; _restored = true; _error = null;
        }
    }

    public void Fail(string title, string error, bool restored = false)
    {
        lock (_sync)
        {
            _running = false; _phase = "error"; _step = "error"; _title = title;
            // The message fills both Detail and Error.
            _detail = error; _error = error; _restored = restored;
        }
    }

    public FilmStatus Snapshot()
    {
        lock (_sync) return new FilmStatus
        {
            Running = _running, Phase = _phase, Step = _step, Title = _title,
            Detail = _detail, Uid = _uid, ReadBack = _readBack, Restored = _restored, Error = _error,
        };
    }
}
