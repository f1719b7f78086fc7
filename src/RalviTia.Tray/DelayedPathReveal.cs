namespace RalviTia.Tray;

/// <summary>
/// Revela o caminho completo de um item depois de dois segundos sobre ele. Observe
/// acompanha o item atual e informa se ele mudou; Take devolve o caminho uma única vez.
/// </summary>
internal sealed class DelayedPathReveal
{
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(2);
    private string? id, path;
    private DateTimeOffset since;
    private bool pending;

    /// <summary>
    /// Returns true only when the id or path changed. restart resets the timer on the same item
    /// without reporting a change. A null path never becomes pending.
    /// </summary>
    public bool Observe(string? id, string? path, DateTimeOffset now, bool restart = false)
    {
        bool changed = id != this.id || path != this.path;
        if (!changed && !restart) return false;
        this.id = id;
        this.path = path;
        since = now;
        pending = path is not null;
        return changed;
    }

    public string? Take(DateTimeOffset now)
    {
        // Nothing is returned before two seconds have passed. Example: observed at t=0, Take at
        // 1.9 s returns null and at 2.0 s returns the path.
        if (!pending || now - since < Delay) return null;
        // The path is handed out once; later calls return null until Observe restarts the timer.
        pending = false;
        return path;
    }

    public void Cancel() => pending = false;

    public void Clear()
    {
        id = path = null;
        pending = false;
    }
}
