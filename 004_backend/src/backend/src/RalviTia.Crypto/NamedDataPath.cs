namespace RalviTia.Crypto;

internal sealed record NamedDataPath(string BaseName, string? StreamName)
{
    public static NamedDataPath Parse(string path)
    {
        path = path.Replace('/', '\\');
        int separator = path.IndexOf(':');
        if (separator < 0)
        {
            VaultStore.Parts(path);
            return new NamedDataPath(path, null);
        }
        if (separator < path.LastIndexOf('\\')) throw new UnauthorizedAccessException("Caminho de fluxo inválido.");
        string user = path[..separator];
        VaultStore.Parts(user);
        string service = path[(separator + 1)..];
        int type = service.IndexOf(':');
        if (type >= 0)
        {
            if (!string.Equals(service[type..], ":$DATA", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Tipo de fluxo inválido.");
            service = service[..type];
            if (service.Length == 0) return new NamedDataPath(user, null);
        }
        if (service.Length == 0 || service.Length > 255 || service.Any(x => x < ' ' || "<>:\"|?*\\/".Contains(x)))
            throw new UnauthorizedAccessException("Nome de fluxo inválido.");
        return new NamedDataPath(user, service);
    }
}
