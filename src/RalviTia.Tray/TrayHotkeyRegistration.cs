namespace RalviTia.Tray;

/// <summary>
/// Registra o atalho da bandeja. Uma troca registra o novo atalho antes de liberar o
/// anterior, em identificadores alternados, para que uma falha mantenha o atalho atual.
/// </summary>
internal sealed class TrayHotkeyRegistration(Func<int, TrayHotkeySettings, bool> register, Action<int> unregister)
{
    private TrayHotkeySettings current = TrayHotkeySettings.Default;

    public bool Registered { get; private set; }
    /// <summary>
    /// ActiveId alternates between TrayHotkeyId and TrayHotkeyId + 1.
    /// </summary>
    public int ActiveId { get; private set; } = ForegroundHelper.TrayHotkeyId;
    public string Current => current.ToString();

    public void Start(TrayHotkeySettings value)
    {
        // Start reuses the current id after releasing it. If registration fails, Registered stays
        // false.
        Release();
        current = value;
        Registered = register(ActiveId, value);
    }

    public bool Change(TrayHotkeySettings value, bool save)
    {
        if (!value.Valid) return false;
        // The other id lets the new hotkey register while the old one still holds the active id.
        int next = ActiveId == ForegroundHelper.TrayHotkeyId ? ForegroundHelper.TrayHotkeyId + 1 : ForegroundHelper.TrayHotkeyId;
        if (!register(next, value)) return false;
        if (Registered) unregister(ActiveId);
        ActiveId = next;
        Registered = true;
        current = value;
        // Preferences are saved only after the new hotkey has registered.
        if (save)
        {
            var preferences = UserInterfacePreferences.Load();
            preferences.TrayHotkey = value;
            preferences.Save();
        }
        return true;
    }

    public void Release()
    {
        if (Registered) unregister(ActiveId);
        Registered = false;
    }
}
