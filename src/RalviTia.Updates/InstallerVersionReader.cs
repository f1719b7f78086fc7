/*
 * Walks the PE structures of a Windows executable down to its RT_VERSION resource and returns the
 * major, minor and build numbers plus ProductName. Every read goes through the caller's
 * read(offset, count, token) callback, so the same parser works on HTTP byte ranges or a local
 * file. ReadAsync reads the DOS header, the PE headers, the optional header and the section table.
 * It then follows the resource tree from type to name to language. Any malformed value throws the
 * exception from Invalid.
 */
namespace RalviTia.Updates;

internal sealed record InstallerVersion(Version Version, string ProductName);

/// <summary>
/// Lê a versão e o nome do produto do recurso de versão (RT_VERSION) de um instalador
/// do Windows, pedindo só as partes necessárias ao leitor de intervalos.
/// </summary>
internal static class InstallerVersionReader
{
    /// <summary>
    /// Caps the version resource size taken from the data entry, so a large declared size cannot
    /// force a huge request.
    /// </summary>
    private const int MaximumVersionResource = 64 * 1024;

    public static async Task<InstallerVersion> ReadAsync(Func<long, int, CancellationToken, Task<byte[]>> read, CancellationToken token)
    {
        var dos = await read(0, 64, token);
        if (dos.Length != 64 || dos[0] != 'M' || dos[1] != 'Z') throw Invalid();
        // The DOS header field at 0x3C holds the file offset of the PE signature, which must lie
        // between 64 and 65,536.
        long pe = BitConverter.ToUInt32(dos, 0x3C);
        if (pe is < 64 or > 64 * 1024) throw Invalid();
        var coff = await read(pe, 24, token);
        if (coff.Length != 24 || BitConverter.ToUInt32(coff, 0) != 0x00004550) throw Invalid();
        int sections = BitConverter.ToUInt16(coff, 6), optionalSize = BitConverter.ToUInt16(coff, 20);
        if (sections is < 1 or > 96 || optionalSize is < 96 or > 1024) throw Invalid();
        var optional = await read(pe + 24, optionalSize, token);
        // Magic 0x10b (PE32) puts the data directories at 96 and 0x20b (PE32+) at 112. The
        // resource directory is entry 2, so its RVA is 16 bytes further.
        int directories = BitConverter.ToUInt16(optional, 0) switch { 0x10b => 96, 0x20b => 112, _ => throw Invalid() };
        if (directories + 24 > optional.Length) throw Invalid();
        uint resources = BitConverter.ToUInt32(optional, directories + 16);
        var table = await read(pe + 24 + optionalSize, sections * 40, token);
        if (resources == 0 || table.Length != sections * 40) throw Invalid();

        // Maps an RVA to a file offset through the section containing it, using the larger of
        // virtual and raw size. Example: a section at RVA 0x3000 with raw pointer 0x1400 maps
        // 0x3010 to 0x1410.
        long Offset(uint rva)
        {
            for (int i = 0; i < sections; i++)
            {
                uint address = BitConverter.ToUInt32(table, i * 40 + 12);
                uint size = Math.Max(BitConverter.ToUInt32(table, i * 40 + 8), BitConverter.ToUInt32(table, i * 40 + 16));
                if (rva >= address && rva - address < size) return BitConverter.ToUInt32(table, i * 40 + 20) + (long)(rva - address);
            }
            throw Invalid();
        }
        async Task<byte[]> At(uint rva, int count)
        {
            var bytes = await read(Offset(rva), count, token);
            return bytes.Length == count ? bytes : throw Invalid();
        }
        // Tipo 16 (versão), depois o primeiro nome e o primeiro idioma.
        async Task<uint> Entry(uint directory, int? id)
        {
            // Named entries come before ID entries, so an ID search starts after them. With no ID,
            // the first entry is taken.
            var header = await At(resources + directory, 16);
            int named = BitConverter.ToUInt16(header, 12), total = named + BitConverter.ToUInt16(header, 14);
            if (total is 0 or > 4096) throw Invalid();
            var entries = await At(resources + directory + 16, total * 8);
            for (int i = id is null ? 0 : named; i < total; i++)
                if (id is null || BitConverter.ToUInt32(entries, i * 8) == id)
                    return BitConverter.ToUInt32(entries, i * 8 + 4);
            throw Invalid();
        }
        // The high bit marks a subdirectory. Type and name must point to subdirectories, and the
        // language entry must point to a data entry.
        uint type = await Entry(0, 16), name = await Entry(type & 0x7FFFFFFF, null), language = await Entry(name & 0x7FFFFFFF, null);
        if ((type & name & 0x80000000) == 0 || (language & 0x80000000) != 0) throw Invalid();
        var data = await At(resources + language, 8);
        int length = (int)Math.Min(BitConverter.ToUInt32(data, 4), MaximumVersionResource);
        var version = await At(BitConverter.ToUInt32(data, 0), length);
        // 0xFEEF04BD is the VS_FIXEDFILEINFO signature, found 40 bytes into VS_VERSIONINFO; its
        // version words follow at 48 and 52.
        if (length < 92 || BitConverter.ToUInt32(version, 40) != 0xFEEF04BD) throw Invalid();
        uint major = BitConverter.ToUInt32(version, 48), minor = BitConverter.ToUInt32(version, 52);
        // Example: 0x00030009 and 0x00040000 give 3.9.4, and the low word of the second value is
        // dropped.
        return new InstallerVersion(new Version((int)(major >> 16), (int)(major & 0xFFFF), (int)(minor >> 16)), Text(version, "ProductName"));
    }

    // Um String do StringFileInfo: a chave em UTF-16, alinhamento de 4 bytes e o valor.
    private static string Text(byte[] resource, string key)
    {
        // The search runs in 2-byte steps from 92, past the fixed info. The value starts at the
        // next 4-byte boundary, for example 0x7A rounds up to 0x7C. A missing key yields an empty
        // string.
        var pattern = System.Text.Encoding.Unicode.GetBytes(key + "\0");
        for (int i = 92; i + pattern.Length <= resource.Length; i += 2)
        {
            if (!resource.AsSpan(i, pattern.Length).SequenceEqual(pattern)) continue;
            int start = (i + pattern.Length + 3) & ~3, end = start;
            while (end + 1 < resource.Length && (resource[end] | resource[end + 1]) != 0) end += 2;
            return System.Text.Encoding.Unicode.GetString(resource, start, end - start);
        }
        return "";
    }

    private static InvalidDataException Invalid() => new("O arquivo baixado não é um instalador do Windows com versão reconhecível.");
}
