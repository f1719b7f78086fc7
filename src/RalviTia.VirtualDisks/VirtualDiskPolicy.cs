/*
 * Holds the sizing and validation rules for creating VHD and VHDX images, working only on strings
 * and numbers. ValidateCreate runs the other checks in a fixed order: path, volume label,
 * BitLocker mode, capacity, protection type, drive letter, password and recovery key. It stops at
 * the first failure by throwing. The capacity helpers turn a user amount into a MiB-aligned byte
 * count and cap it by image format, file system and 70% of free space. Recovery keys are generated
 * and checked against matching rules.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RalviTia.VirtualDisks;

internal sealed record VirtualDiskProgress(string Stage, int? Percent = null); // Texto pronto para a interface.
internal sealed record VirtualDiskPage(List<VirtualDiskRecord> Items, bool HasMore); // Uma página da listagem, com aviso quando existem mais discos além do limite.
internal sealed record VirtualDiskStatus(VirtualDiskRecord Record, bool Busy);
internal sealed record DeleteChallenge(string Token, string ImagePath, DateTimeOffset ExpiresAt); // Referência única exigida durante a exclusão sensível.
internal sealed record RepairChallenge(string Token, string ImagePath, long PreviousCapacity, long ActualCapacity, bool IdentifierChanged, DateTimeOffset ExpiresAt, bool IdentifierUpgrade = false);
internal sealed class VirtualDiskMetadataChangedException(string message) : IOException(message);
internal static class VirtualDiskPolicy { // Isola cálculos e validações para teste sem abrir arquivos reais.
    public const long MiB = 1024L * 1024L;
    public const long MinimumCapacity = 128L * MiB;
    public static uint BitLockerEncryptionMethod(string mode) => mode switch { "modern" => 7, "compatible" => 4, _ => throw new ArgumentException("Escolha o modo BitLocker atual ou compatível com Windows 7.") }; // Mapeia apenas modos suportados oficialmente; nunca aceita um valor arbitrário vindo da tela.
    public static int MaximumLabelLength(string fileSystem) => fileSystem == "NTFS" ? 32 : 11; // Compara caracteres, como exigido para Unicode em sistemas UTF-16.
    /// <summary>
    /// FileSystemLimit is called first only to reject unknown file system names. NTFS forbids no
    /// extra symbols here. Length counts UTF-16 units, so a surrogate pair uses two of the 32 or 11
    /// places. The loop skips a valid high-low pair and throws on any lone surrogate.
    /// </summary>
    public static void ValidateVolumeLabel(string label, string fileSystem) { FileSystemLimit(fileSystem); int limit=MaximumLabelLength(fileSystem); string invalid=fileSystem is "FAT" or "FAT32" ? "\"*/:<>?\\|.,;+=[]" : fileSystem=="exFAT" ? "\"*/:<>?\\|" : ""; if(label==null||label.Length>limit||label.Any(c=>char.IsControl(c)||invalid.Contains(c))) throw new ArgumentException($"Nome do volume inválido para {fileSystem}. Use até {limit} caracteres, sem controles ou símbolos proibidos pelo sistema de arquivos. Pode deixar vazio para criar sem nome."); for(int index=0;index<label.Length;index++) { if(char.IsSurrogate(label[index])) { if(char.IsHighSurrogate(label[index])&&++index<label.Length&&char.IsLowSurrogate(label[index])) continue; throw new ArgumentException("O nome do volume contém um caractere Unicode incompleto."); } } }
    /// <summary>
    /// The extension is added when the last dot is at or before the last backslash. For example,
    /// with vhdx, "C:\d.x\a" becomes "C:\d.x\a.vhdx". "C:\a.txt" stays as it is, and
    /// ValidateImagePath then rejects it.
    /// </summary>
    public static string CompleteImagePath(string path, string format) { if(format is not "vhd" and not "vhdx") throw new ArgumentException("Escolha VHD ou VHDX."); path=path.Trim(); if(path.Length>0 && path.LastIndexOf('.')<=path.LastIndexOf('\\')) path += "." + format; return ValidateImagePath(path, format); } // Completa com a extensão correta apenas quando o arquivo ainda não possui outra extensão.
    public static long FileSystemLimit(string fileSystem) => fileSystem switch { "FAT" => 2L << 30, "FAT32" => 32L << 30, "exFAT" or "NTFS" => 64L << 40, _ => throw new ArgumentException("Escolha FAT, FAT32, exFAT ou NTFS.") }; // Limite prático do formatador automático usado pelo Windows 10/11.
    public static string FileSystemHelp(string fileSystem) => fileSystem switch { "FAT" => "FAT (FAT16): imagem de até 2 GB; indicado para compatibilidade com sistemas antigos.", "FAT32" => "FAT32: criação de até 32 GB pelo formatador usado no Windows 10/11. Cada arquivo precisa ter menos de 4 GB.", "exFAT" => "exFAT: aceita arquivos maiores que 4 GB e é útil para intercâmbio de dados.", _ => "NTFS: padrão recomendado no Windows e obrigatório para a criptografia do RalviTia." };
    public static long UnitBytes(string unit) => unit switch { "MB" => MiB, "GB" => 1024L * MiB, "TB" => 1024L * 1024L * MiB, _ => throw new ArgumentException("Escolha MB, GB ou TB.") };
    /// <summary>
    /// The amount is first converted to whole MiB: GB multiplies by 1024, and anything below 1 MiB
    /// is dropped. For example, 1.5 GB gives 1536 MiB, which is 1,610,612,736 bytes, and 0.5 MB
    /// gives 0. Any overflow in the decimal or checked long arithmetic surfaces as
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static long CapacityFrom(decimal amount,string unit) { if(amount<0)throw new ArgumentOutOfRangeException(nameof(amount)); try{return checked((long)decimal.Floor(amount*(UnitBytes(unit)/MiB))*MiB);}catch(OverflowException){throw new ArgumentOutOfRangeException(nameof(amount),"O tamanho informado é grande demais.");} }
    /// <summary>
    /// Truncates, never rounds, to three decimals. For example, 1,610,612,736 bytes in TB is
    /// 0.00146…, which shows as 0.001.
    /// </summary>
    public static decimal MaximumInUnit(long capacity,string unit){return decimal.Floor(capacity/(decimal)UnitBytes(unit)*1000m)/1000m;}
    /// <summary>
    /// Splitting free into hundreds and remainder avoids computing free*70. For free = 1050, the
    /// result is 10*70 + 50*70/100 = 735. The result is floored to a whole MiB, then the smallest
    /// of that, the format limit (2040 GiB for VHD) and the file system limit wins.
    /// </summary>
    public static long MaximumCapacity(long free, string format, string fileSystem = "NTFS") { if(free<0) throw new ArgumentOutOfRangeException(nameof(free)); long formatLimit=format=="vhd" ? (2040L<<30) : format=="vhdx" ? (64L<<40) : throw new ArgumentException("Escolha VHD ou VHDX."); long safe=checked(free/100*70+free%100*70/100); return Math.Min(Math.Min(formatLimit,FileSystemLimit(fileSystem)),safe/MiB*MiB); } // Usa 70% sem estourar em discos muito grandes; limita pelo formato e pelo sistema de arquivos escolhido.
    public static string ValidateImagePath(string path, string? format = null) {
        // The path must start as "X:\" with an ASCII drive letter. This rules out UNC and "\\?\"
        // forms. Any colon after the drive rejects stream syntax. Empty, "." or ".." segments and
        // names ending in a dot or space are refused.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 1024 || path.Length < 7 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' || path[3..].Any(c => c < ' ' || "\"<>|?*:".Contains(c)) || path.Contains('/') || path.Split('\\').Skip(1).Any(x => x is "" or "." or ".." || x.EndsWith('.') || x.EndsWith(' '))) throw new ArgumentException("Escolha um arquivo VHD/VHDX num caminho absoluto de um disco local, sem links ou fluxos adicionais."); // Rejeita extended paths, fluxos e caracteres que podem confundir apps Windows 7/XP.
        // The extension is compared in lowercase. With a null format, either extension is
        // accepted.
        string extension = Path.GetExtension(path).ToLowerInvariant(); if(extension is not ".vhd" and not ".vhdx" || format!=null&&extension!="."+format) throw new ArgumentException("O nome do arquivo precisa terminar no formato escolhido: .vhd ou .vhdx."); return path;
    }
    /// <summary>
    /// A capacity failure throws IOException, while the other failures throw ArgumentException. An
    /// empty letter means no letter is requested. Because &amp;&amp; binds before ||, the recovery
    /// key is checked only against the rule for the chosen protection, and "none" skips both the
    /// password and the recovery key.
    /// </summary>
    public static void ValidateCreate(VirtualDiskRequest request, long available, string password, string recovery) { ValidateImagePath(request.ImagePath, request.Format); ValidateVolumeLabel(request.VolumeLabel, request.FileSystem); BitLockerEncryptionMethod(request.BitLockerMode); if(request.BitLockerMode=="compatible"&&request.Format!="vhd") throw new ArgumentException("O modo compatível com Windows 7 exige o formato VHD. VHDX permanece disponível no modo atual."); if (request.Capacity < MinimumCapacity || request.Capacity % MiB != 0 || request.Capacity > MaximumCapacity(available, request.Format, request.FileSystem)) throw new IOException("O tamanho deve ter ao menos 128 MB, ser alinhado em MB e não ultrapassar 70% do espaço livre atual, respeitando o limite do formato."); if (request.Encryption == "pasta" && request.FileSystem != "NTFS") throw new ArgumentException("O cofre do RalviTia precisa de NTFS. Para outro sistema de arquivos, escolha outra proteção ou Sem criptografia."); if (request.Letter.Length != 0) Letter(request.Letter); if (request.Encryption is not "none" and not "bitlocker" and not "pasta") throw new ArgumentException("Tipo de proteção inválido."); if (request.Encryption != "none" &&(string.IsNullOrWhiteSpace(password) || password.Length < (request.Encryption=="bitlocker" ? 8 : 4))) throw new ArgumentException("Informe e confirme uma senha válida: mínimo de 8 caracteres para BitLocker ou 4 para o nosso cofre."); if (request.Encryption == "bitlocker" && !ValidBitLockerRecovery(recovery) || request.Encryption == "pasta" && !ValidPastaRecovery(recovery)) throw new ArgumentException("Guarde uma chave de recuperação válida antes de criar a unidade."); }
    /// <summary>
    /// A to C are refused. Lowercase input is accepted and returned in uppercase.
    /// </summary>
    public static string Letter(string value) { if (value.Length != 1 || !char.IsAsciiLetter(value[0]) || char.ToUpperInvariant(value[0]) < 'D') throw new ArgumentException("Escolha uma letra disponível de D a Z."); return value.ToUpperInvariant(); }
    /// <summary>
    /// Each group is a random value from 0 to 65,535 times 11, zero-padded to six digits. For
    /// example, 1234 gives "013574". This matches what ValidBitLockerRecovery accepts.
    /// </summary>
    public static string NewBitLockerRecovery() => string.Join('-', Enumerable.Range(0, 8).Select(_ => (RandomNumberGenerator.GetInt32(65_536) * 11).ToString("D6", CultureInfo.InvariantCulture))); // Gera oito grupos no formato reconhecido pela interface do BitLocker.
    /// <summary>
    /// Each of the eight groups must be six ASCII digits and a multiple of 11 below 65,536×11.
    /// "720885" (65,535×11) passes, and "720896" (65,536×11) fails.
    /// </summary>
    public static bool ValidBitLockerRecovery(string key) { string[] parts = key.Split('-'); return parts.Length == 8 && parts.All(p => p.Length == 6 && p.All(char.IsAsciiDigit) && int.TryParse(p, out int value) && value % 11 == 0 && value / 11 < 65_536); }
    /// <summary>
    /// The prefix is matched case-insensitively, so the slice after it is safe. After removing
    /// hyphens and spaces, exactly 64 hex digits must remain.
    /// </summary>
    public static bool ValidPastaRecovery(string key) => key.StartsWith("PP2-", StringComparison.OrdinalIgnoreCase) && key[4..].Replace("-", "").Replace(" ", "") is { Length: 64 } hex && hex.All(Uri.IsHexDigit);
}
