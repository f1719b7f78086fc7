/*
 * Keeps per-user aliases in a JSON file, keyed first by item kind and then by id, with ids
 * compared case-insensitively. The constructor loads the file. Set reloads it, changes one entry
 * and writes the whole map back through a temporary file, so aliases written meanwhile by another
 * instance are kept.
 */
using System.Text.Json;

namespace RalviTia.Tray;

/// <summary>Apelidos que este usuário deu às pastas e unidades, guardados ao lado das preferências de acessibilidade.</summary>
internal sealed class ItemAliasStore
{
    public const int MaximumLength = 200;
    public static string DefaultAlias => "";
    private readonly string file;
    private Dictionary<ListedItemKind, Dictionary<string, string>> aliases = [];
    private bool unread;

    public ItemAliasStore(string? file = null)
    {
        this.file = file ?? Path.Combine(Path.GetDirectoryName(AccessibilityPreferences.FilePath)!, "aliases.json");
        Reload();
    }

    // Espaços repetidos viram um só; vazio remove o apelido.
    public static string? Normalize(string value)
    {
        // Only spaces and tabs separate words, so "  Minha   pasta\t" becomes "Minha pasta". A
        // line break survives this step and is rejected as a control character. The length limit
        // applies after collapsing.
        var text = string.Join(" ", (value ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries));
        if (text.Length == 0) return null;
        if (text.Any(char.IsControl)) throw new ArgumentException("O apelido não pode conter quebras de linha ou caracteres de controle.");
        if (text.Length > MaximumLength) throw new ArgumentException($"O apelido pode ter até {MaximumLength} caracteres.");
        return text;
    }

    public string Get(ListedItemKind kind, string id)
        => aliases.TryGetValue(kind, out var items) && items.TryGetValue(id, out var alias) ? alias : DefaultAlias;

    public string Display(ListedItemKind kind, string id, string path)
    {
        var alias = Get(kind, id);
        return alias.Length == 0 ? path : alias;
    }

    public void Set(ListedItemKind kind, string id, string? alias)
    {
        var value = Normalize(alias ?? "");
        Reload();
        // A read failure other than bad JSON stops the write, so a file that could not be read now
        // is not replaced by a map holding only this change.
        if (unread) throw new IOException("Os apelidos guardados não puderam ser lidos agora; tente novamente.");
        if (!aliases.TryGetValue(kind, out var items)) aliases[kind] = items = new(StringComparer.OrdinalIgnoreCase);
        if (value is null) items.Remove(id);
        else items[id] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(aliases));
            // Move with overwrite replaces the file in one step; the finally deletes the temporary
            // file only when the write or the move failed.
            File.Move(temporary, file, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public void Reload()
    {
        unread = false;
        try
        {
            // A file over one mebibyte is treated as having no aliases, without an error.
            aliases = File.Exists(file) && new FileInfo(file).Length <= 1024 * 1024
                ? JsonSerializer.Deserialize<Dictionary<ListedItemKind, Dictionary<string, string>>>(File.ReadAllBytes(file)) ?? []
                : [];
            // Rebuilds each inner map with the case-insensitive comparer, which the deserializer
            // does not apply, and turns a null inner map into an empty one.
            foreach (var kind in aliases.Keys.ToArray())
                aliases[kind] = new(aliases[kind] ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            aliases = [];
            unread = exception is not JsonException;
        }
    }
}
