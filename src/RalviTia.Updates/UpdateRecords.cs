using System.Text.Json;

namespace RalviTia.Updates;

internal sealed record UpdateCandidate(Uri Source, Version Version, long Length, string? EntityTag, DateTimeOffset? Modified, UpdateRelease? Release)
{
    // Only the publisher's instructions can make an update mandatory.
    public bool Mandatory => Release?.Mandatory == true;
}

internal sealed record UpdateProbe(UpdateCandidate? Candidate, int Responding, int Failed);

internal sealed record DownloadedUpdate(string Path, Version Version, string Sha256);

/// <summary>RalviTia-WinFsp-Atualizacao.json: versão, tamanho e SHA-256 do instalador, e se a versão é obrigatória.</summary>
internal sealed record UpdateRelease(Version Version, long Length, string Sha256, bool Mandatory)
{
    public const int MaximumSize = 16 * 1024;

    public static UpdateRelease Parse(byte[] json)
    {
        // The size is checked before any parsing.
        if (json.Length > MaximumSize) throw new InvalidDataException("O arquivo de atualização ultrapassa o tamanho permitido.");
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (root.ValueKind != JsonValueKind.Object
                || !Version.TryParse(Text("Version"), out var version) || version.Build < 0 || version.Revision > 0
                || !root.TryGetProperty("Length", out var length) || !length.TryGetInt64(out var bytes) || bytes is < 1024 or > 512L * 1024 * 1024
                || Text("Sha256") is not { Length: 64 } digest || !digest.All(Uri.IsHexDigit))
                throw new InvalidDataException("As instruções de atualização estão incompletas ou inválidas.");
            // An absent Mandatory means false. A present one must be a JSON boolean, not a string
            // or a number.
            bool present = root.TryGetProperty("Mandatory", out var flag);
            if (present && flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException("As instruções de atualização estão incompletas ou inválidas.");
            return new(new Version(version.Major, version.Minor, version.Build), bytes, digest.ToUpperInvariant(), present && flag.GetBoolean());
        }
        catch (JsonException e) { throw new InvalidDataException("As instruções de atualização estão incompletas ou inválidas.", e); }
    }
}

internal static class UpdateSchedule
{
    private static readonly TimeSpan Retry = TimeSpan.FromHours(1), MandatorySpacing = TimeSpan.FromMinutes(30);

    // Manual só procura quando pedido, salvo uma obrigatória pendente de antes do reinício, consultada
    // de novo em até uma hora. Uma falha é tentada de novo após uma hora. As demais procuram ao iniciar
    // ou quando o prazo venceu; o mensal vence no mesmo dia do mês seguinte, ou no último dia dele.
    public static bool Due(UpdateFrequency frequency, DateTimeOffset? last, DateTimeOffset now, bool startup,
        DateTimeOffset? failed = null, bool mandatoryPending = false)
    {
        // The order matters. Manual without a pending mandatory never checks, and a recorded
        // failure overrides every schedule.
        if (frequency == UpdateFrequency.Manual && !mandatoryPending) return false;
        if (failed is { } failure) return now - failure >= Retry;
        if (mandatoryPending && (last is null || now - last.Value >= Retry)) return true;
        return frequency switch
        {
            UpdateFrequency.Manual => false,
            UpdateFrequency.OnStartup => startup,
            _ => last is null || last.Value > now || now >= frequency switch
            {
                UpdateFrequency.Daily => last.Value.AddDays(1),
                UpdateFrequency.Weekly => last.Value.AddDays(7),
                _ => last.Value.AddMonths(1)
            }
        };
    }

    // Uma nova tentativa automática de instalar uma obrigatória espera 30 minutos.
    public static bool MandatoryAttemptDue(DateTimeOffset? last, DateTimeOffset now) => last is null || now - last.Value >= MandatorySpacing;
}

/// <summary>Apaga as pastas de download que sobraram de verificações anteriores.</summary>
internal static class UpdateDownloadCache
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(2);

    public static void Cleanup(string root, DateTime utcNow)
    {
        if (!Directory.Exists(root)) return;
        foreach (var directory in new DirectoryInfo(root).EnumerateDirectories())
        {
            try
            {
                // Only folders named as "N"-format GUIDs, older than two days and not reparse
                // points are deleted. An error on one folder does not stop the others.
                if ((directory.Attributes & FileAttributes.ReparsePoint) == 0 && Guid.TryParseExact(directory.Name, "N", out _)
                    && utcNow - directory.LastWriteTimeUtc >= Retention)
                    directory.Delete(true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
