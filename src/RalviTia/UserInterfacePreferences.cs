/*
 * Loads and saves this user's panel preferences as JSON under the local application data folder.
 * Load falls back to defaults when the file is missing, oversized or unreadable, and replaces an
 * invalid tray hotkey. Save writes through a temporary file and refuses to run when the last Load
 * hit a read error, so a passing failure cannot overwrite stored settings with defaults.
 */
using System.Text.Json;

namespace RalviTia;

/// <summary>Preferências do painel deste usuário. O serviço lê StartWithWindows deste mesmo arquivo.</summary>
internal sealed class UserInterfacePreferences
{
    public bool ShowProtectConfirmation { get; set; } = true;
    public bool ShowUnprotectConfirmation { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public TrayHotkeySettings TrayHotkey { get; set; } = TrayHotkeySettings.Default;
    public UpdateFrequency UpdateFrequency { get; set; } = UpdateFrequency.Daily;
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public bool MandatoryUpdatePending { get; set; }
    /// <summary>
    /// Load sets this only when reading failed with an I/O or access error. Malformed JSON leaves
    /// it false, so a later save may replace that file.
    /// </summary>
    private bool unread;

    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviTiaWinFsp");

    public static string FilePath => Path.Combine(DirectoryPath, "interface.json");

    public static UserInterfacePreferences Load(string? file = null)
    {
        try
        {
            var path = file ?? FilePath;
            // Files over 64 KiB are ignored and defaults are used.
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return new();
            var loaded = JsonSerializer.Deserialize<UserInterfacePreferences>(File.ReadAllBytes(path)) ?? new();
            if (loaded.TrayHotkey is null || !loaded.TrayHotkey.Valid) loaded.TrayHotkey = TrayHotkeySettings.Default;
            return loaded;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new() { unread = exception is not JsonException };
        }
    }

    public void Save(string? file = null)
    {
        if (unread) throw new IOException("As preferências guardadas não puderam ser lidas agora; nada foi alterado.");
        var path = file ?? FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent saves from sharing one temporary file, and CreateNew
        // fails rather than reuse an existing one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, this);
                stream.Flush(true);
            }
            // The finished file replaces the old one in a single move, so readers see either the
            // old content or the complete new content. If anything throws before that, the finally
            // block removes the temporary file.
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>Atalho global do painel: modificadores de RegisterHotKey (Alt 1, Ctrl 2, Shift 4, Windows 8) e tecla virtual.</summary>
internal sealed class TrayHotkeySettings
{
    /// <summary>
    /// 0xD is Alt, Shift and Windows together, so ToString shows this default as
    /// Alt+Shift+Windows+P.
    /// </summary>
    public static TrayHotkeySettings Default => new() { Modifiers = 0xD, Key = 0x50 };
    public uint Modifiers { get; init; }
    public uint Key { get; init; }

    // Ctrl ou Alt é obrigatório, e a tecla é uma letra, um dígito ou F1 a F12.
    public bool Valid => (Modifiers & ~0xFu) == 0 && (Modifiers & 0x3u) != 0
        && (Key is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x70 and <= 0x7B);

    public override string ToString()
    {
        var parts = new List<string>();
        if ((Modifiers & 0x2) != 0) parts.Add("Ctrl");
        if ((Modifiers & 0x1) != 0) parts.Add("Alt");
        if ((Modifiers & 0x4) != 0) parts.Add("Shift");
        if ((Modifiers & 0x8) != 0) parts.Add("Windows");
        // Modifier names always come out in the order Ctrl, Alt, Shift, Windows. Keys 0x70 to 0x7B
        // print as F1 to F12, and any other key is cast to its character.
        parts.Add(Key is >= 0x70 and <= 0x7B ? "F" + (Key - 0x6F) : ((char)Key).ToString());
        return string.Join("+", parts);
    }
}
