/*
 * Makes the user confirm before protecting a path when some cloud client's configuration could not
 * be checked. CloudDiscoveryNotes gathers those client names: creating one starts a scope for the
 * current async flow, Mark adds names to it, and Providers is passed to Demand before the scope is
 * disposed.
 */
namespace RalviTia;

internal sealed class CloudRiskConsentRequiredException(string message) : IOException(message);

internal static class CloudRiskPolicy
{
    public const int ConfirmationRequiredCode = 73;

    public static void Demand(string path, IEnumerable<string> providers,
        bool acknowledged)
    {
        // Duplicates are removed, ignoring case, and at most eight names are listed in the
        // message.
        var names = providers.Distinct(StringComparer.OrdinalIgnoreCase).Take(8)
            .ToArray();
        if (acknowledged || names.Length == 0) return;
        throw new CloudRiskConsentRequiredException(
            "Não foi possível garantir que esta pasta esteja fora de uma área sincronizada com a nuvem.\r\n\r\nPasta: " + path
            + "\r\nConferência incompleta: " + string.Join(", ", names) + ".\r\n\r\nSe ela estiver espelhada, proteger ou mover seus dados pode interromper a sincronização ou propagar remoções para a nuvem. Ao continuar, você assume esse risco. Confira as preferências do cliente antes de prosseguir.\r\n\r\nDeseja continuar mesmo assim?");
    }
}

internal sealed class CloudDiscoveryNotes : IDisposable
{
    /// <summary>
    /// AsyncLocal lets nested scopes and parallel async flows each see their own innermost scope.
    /// </summary>
    private static readonly AsyncLocal<CloudDiscoveryNotes?> current = new();
    private readonly CloudDiscoveryNotes? previous;
    private readonly HashSet<string> providers = new(StringComparer.OrdinalIgnoreCase);

    public CloudDiscoveryNotes() { previous = current.Value; current.Value = this; }
    public string[] Providers { get { lock (providers) return providers.ToArray(); } }
    public static void Mark(string provider)
    {
        // Does nothing when no scope is open, so a read outside a scope leaves no trace.
        if (current.Value is { } scope) lock (scope.providers) scope.providers.Add(provider);
    }
    public void Dispose()
    {
        // The previous scope is restored only if this one is still current, so disposing out of
        // order leaves the current scope as it is.
        if (ReferenceEquals(current.Value, this)) current.Value = previous;
    }
}
