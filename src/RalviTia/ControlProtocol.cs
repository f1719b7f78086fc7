/*
 * Frames the JSON messages sent over the control pipe and checks which process is at the other
 * end. ControlRequest and ControlResponse are the payloads. WriteAsync sends one framed message
 * and ReadAsync reads one back, both capped at MaximumMessage. PipePeer asks Windows for the
 * process id on the far side of the pipe. It compares that id with the process the Service Control
 * Manager reports for the running service, or with a given client id.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using RalviTia.VirtualDisks;

namespace RalviTia;

// Shared by the panel, the service and the administrative component.
internal sealed class ControlRequest
{
    /// <summary>
    /// String properties start empty, so a request whose JSON omits them deserializes with empty
    /// strings rather than null.
    /// </summary>
    public string Command { get; set; } = "";
    public string Path { get; set; } = "";
    public string Password { get; set; } = "";
    public string NewFolderPassword { get; set; } = "";
    public string RecoveryKey { get; set; } = "";
    public string RequestId { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public int IdleTimeoutMinutes { get; set; }
    public bool Encrypt { get; set; }
    public bool EconomizeSpace { get; set; }
    public bool DeleteRemnants { get; set; }
    public bool CloudRiskAcknowledged { get; set; }
    public int PasswordTimeoutSeconds { get; set; }
    public VirtualDiskRequest? VirtualDisk { get; set; }
}

internal sealed record ControlResponse(int Code, string Message);

internal sealed record FolderRemovalPreview(string Token, string Path, string StoragePath, string StagingPath, bool DeleteRemnants, string Note);

// Each message is a little-endian Int32 length followed by that many bytes of UTF-8 JSON.
internal static class ControlProtocol
{
    /// <summary>
    /// The same 1 MiB cap is enforced on send and on receive.
    /// </summary>
    public const int MaximumMessage = 1024 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(value);
        if (body.Length > MaximumMessage) throw new InvalidDataException("Mensagem de controle grande demais.");
        // Header and body go out in one buffer with one write. A 300-byte body gives a 304-byte
        // frame whose header bytes are 2C 01 00 00.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, 0, frame.Length, token);
        await stream.FlushAsync(token);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before the body buffer is allocated, so a zero, negative or
        // oversized header fails without allocating. A stream that ends early makes
        // ReadExactlyAsync throw.
        if (length is <= 0 or > MaximumMessage) throw new InvalidDataException("Mensagem de controle inválida.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        // A body holding the JSON literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("Mensagem de controle vazia.");
    }
}

internal static class PipePeer
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenService(IntPtr scm, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);

    // The control pipe must be served by the installed RalviTiaWinFsp service,
    // never by another process that took its name first.
    public static void VerifyService(SafePipeHandle pipe)
    {
        if (!GetNamedPipeServerProcessId(pipe, out uint server)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // ServiceProcessId yields 0 when the service is not running. A server id of 0 is refused
        // outright, so it can never count as a match.
        if (server == 0 || server != ServiceProcessId())
            throw new UnauthorizedAccessException("O canal de controle não pertence ao serviço RalviTia.");
    }

    /// <summary>
    /// A failed query counts as a different client.
    /// </summary>
    public static bool IsClientProcess(SafePipeHandle pipe, int processId)
        => GetNamedPipeClientProcessId(pipe, out uint client) && client == (uint)processId;

    private static uint ServiceProcessId()
    {
        var scm = OpenSCManager(null, null, 1);
        if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var service = OpenService(scm, "RalviTiaWinFsp", 4u);
            if (service == IntPtr.Zero) throw new UnauthorizedAccessException("O serviço RalviTia não está instalado.");
            try
            {
                if (!QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatusProcess>(), out _))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Only the running state (4) gives a process id. Any other state returns 0, which
                // VerifyService rejects.
                return status.State == 4 ? status.ProcessId : 0;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Field order and types must match the native SERVICE_STATUS_PROCESS layout, because
    /// marshalling fills the struct field by field.
    /// </summary>
    private struct ServiceStatusProcess { public uint Type, State, Controls, Exit, SpecificExit, Checkpoint, WaitHint, ProcessId, Flags; }
}
