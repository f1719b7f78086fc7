/*
 * Reads the machine-wide settings file and clamps the password timeout to 5 to 90 seconds, for
 * example 120 becomes 90. A missing, unreadable or malformed file gives the default of 30 seconds.
 */
using System.Text.Json;

namespace RalviTia;

internal sealed class AppSettings
{
    public const int DefaultPasswordTimeoutSeconds = 30;
    public const int MinimumPasswordTimeoutSeconds = 5;
    public const int MaximumPasswordTimeoutSeconds = 90;
    public int PasswordTimeoutSeconds { get; set; } = DefaultPasswordTimeoutSeconds;

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RalviTiaWinFsp",
        "settings.json");

    public static AppSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(
                JsonFiles.ReadText(FilePath)) ?? new();
            settings.PasswordTimeoutSeconds = Math.Clamp(
                settings.PasswordTimeoutSeconds,
                MinimumPasswordTimeoutSeconds,
                MaximumPasswordTimeoutSeconds);
            return settings;
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException
            || exception is JsonException) { return new(); }
    }
}
