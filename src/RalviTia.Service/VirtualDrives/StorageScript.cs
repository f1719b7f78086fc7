/*
 * Shares one StorageProcess across the service, built when the type is first used from the
 * embedded script resource and the system PowerShell path. Run sends requests to it, and StopAsync
 * disposes it.
 */
using System.Text.Json;

namespace RalviTia.Service.VirtualDrives;

internal static class StorageScript
{
    private static string ReadScript()
    {
        using var stream = typeof(StorageScript).Assembly
                               .GetManifestResourceStream("RalviTia.Storage.ps1")
                           ?? throw new IOException("Componente de armazenamento ausente.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static Task<JsonElement> Run(object payload, CancellationToken token,
        Action<string>? progress = null) => host.Run(payload, token, progress);

    public static ValueTask StopAsync() => host.DisposeAsync();
    /// <summary>
    /// A missing resource throws from ReadScript during type initialization, so the first use of
    /// StorageScript fails.
    /// </summary>
    private static readonly StorageProcess host = new(ReadScript(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe"));
}
