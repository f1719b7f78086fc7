/*
 * Describes one unlock prompt for a path, with an optional object and process that triggered it
 * and an expiry.
 */
namespace RalviTia;

internal sealed class UnlockRequest
{
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public string? AttemptedObject { get; set; }
    public string? ProcessName { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}
