/*
 * Defines these types inside the System.Windows.Forms and System.Security.Cryptography namespaces
 * and adds C# extension members to TextBox, FolderBrowserDialog and Application, so calls written
 * against newer .NET resolve here unchanged. Per-control values live in weak tables keyed by the
 * control, and HKDF builds its extract and expand steps from IncrementalHash HMACs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Membros do .NET mais novo que o .NET Framework 4.8 não tem e que o painel usa.
namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class WinFormsCompatibility
    {
        /// <summary>
        /// Weak tables hold a value per control without keeping a closed control alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
        private static readonly ConditionalWeakTable<FolderBrowserDialog, object> titles = new();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        extension(TextBox box)
        {
            // EM_SETCUEBANNER mostra o texto de exemplo enquanto a caixa está vazia.
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    // Add throws on an existing key, so the old text is removed first.
                    placeholders.Remove(box);
                    placeholders.Add(box, value ?? "");
                    // The message needs a window handle. Before one exists, the text is sent when
                    // the handle is created, using the value stored at that moment.
                    if (box.IsHandleCreated) Apply(box);
                    else box.HandleCreated += (_, _) => Apply(box);
                }
            }
        }

        private static void Apply(TextBox box) => SendMessage(box.Handle, 0x1501, new IntPtr(1), box.PlaceholderText);

        extension(FolderBrowserDialog dialog)
        {
            // O diálogo do .NET Framework já mostra a descrição acima da árvore de pastas.
            public bool UseDescriptionForTitle
            {
                get => titles.TryGetValue(dialog, out _);
                // Only records the flag for the getter; the dialog itself is not changed.
                set { titles.Remove(dialog); if (value) titles.Add(dialog, true); }
            }
        }

        extension(Application)
        {
            // Any mode except DpiUnaware makes the process system DPI aware and returns whether
            // that call succeeded.
            public static bool SetHighDpiMode(HighDpiMode mode) => mode == HighDpiMode.DpiUnaware || SetProcessDPIAware();
        }
    }

}

namespace System.Security.Cryptography
{
    // HKDF (RFC 5869) com HMAC, para o envelope do cofre compilado no painel.
    internal static class HKDF
    {
        public static void DeriveKey(HashAlgorithmName hashAlgorithmName, ReadOnlySpan<byte> ikm, Span<byte> output, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info)
        {
            using var extract = IncrementalHash.CreateHMAC(hashAlgorithmName, salt.ToArray());
            extract.AppendData(ikm.ToArray());
            // Extract step: the pseudorandom key is the HMAC of the input keying material under
            // the salt, and it keys every expand block.
            using var expand = IncrementalHash.CreateHMAC(hashAlgorithmName, extract.GetHashAndReset());
            byte[] block = [];
            // Each block is HMAC(previous block, info, counter byte), starting from an empty block
            // and counter 1. With SHA-256 and 42 output bytes, block 1 fills bytes 0 to 31 and
            // block 2 supplies its first 10 bytes, at which point done reaches 42.
            for (int counter = 1, done = 0; done < output.Length; counter++)
            {
                expand.AppendData(block);
                expand.AppendData(info.ToArray());
                expand.AppendData([(byte)counter]);
                block = expand.GetHashAndReset();
                int count = Math.Min(block.Length, output.Length - done);
                block.AsSpan(0, count).CopyTo(output.Slice(done));
                done += count;
            }
        }
    }
}
