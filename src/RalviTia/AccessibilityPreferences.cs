/*
 * Keeps one user's speech and help preferences as JSON under local application data. Load and Save
 * both pass values through Normalize, so the values held in memory stay within the ranges it sets.
 * Load also upgrades files that lack the help marker. Save writes a uniquely named temporary file
 * first and then moves it over the real one, so a reader finds either the old file or the new one,
 * never a half-written file.
 */
using System.Text.Json;

namespace RalviTia;

internal sealed class AccessibilityPreferences
{
    public bool SpeechEnabled { get; set; }
    public bool SpeechActivationAsked { get; set; }
    public string Voice { get; set; } = "";
    public int Rate { get; set; }
    public int Pitch { get; set; }
    public int SpeechParameter { get; set; } = 1;
    public int HelpDelayMilliseconds { get; set; } = 650;
    public bool EchoWords { get; set; }
    public bool HelpEnabled { get; set; }
    // Files written by older releases lack this marker; when such a file is
    // loaded, the help preference is turned off once and the marker is set.
    public bool HelpPreferenceInitialized { get; set; }

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalviTiaWinFsp", "accessibility.json");

    /// <summary>
    /// Brings each field into its allowed range, for example Rate 15 becomes 10 and a 20 ms help
    /// delay becomes 100. A null Voice, which JSON can supply, becomes empty.
    /// </summary>
    public void Normalize()
    {
        Voice ??= "";
        Rate = Math.Clamp(Rate, -10, 10);
        Pitch = Math.Clamp(Pitch, -5, 5);
        SpeechParameter = Math.Clamp(SpeechParameter, 0, 2);
        HelpDelayMilliseconds = Math.Clamp(HelpDelayMilliseconds, 100, 5000);
    }

    public static AccessibilityPreferences Load(string? file = null)
    {
        try
        {
            var path = file ?? FilePath;
            if (!File.Exists(path)) return new();
            // Any file larger than 64 KiB is ignored and defaults are returned without reading it.
            if (new FileInfo(path).Length > 64 * 1024) return new();
            // A file holding only the JSON literal null deserializes to null, and defaults are
            // used instead.
            var loaded = JsonSerializer.Deserialize<AccessibilityPreferences>(File.ReadAllBytes(path)) ?? new();
            if (!loaded.HelpPreferenceInitialized)
            {
                loaded.HelpEnabled = false;
                loaded.HelpPreferenceInitialized = true;
            }
            loaded.Normalize();
            return loaded;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed files give defaults rather than an error, so a damaged file
            // never blocks startup.
            return new();
        }
    }

    public void Save(string? file = null)
    {
        Normalize();
        // Marks the file as current, so the next Load keeps the saved help choice.
        HelpPreferenceInitialized = true;
        var path = file ?? FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing temporary file, and Flush(true) pushes
            // the data to disk before the move replaces the target.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, this);
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // This only finds the temporary file when writing or moving failed, and then removes
            // the leftover.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
