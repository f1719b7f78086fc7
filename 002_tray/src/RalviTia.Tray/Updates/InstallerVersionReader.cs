namespace RalviTia.Updates;

internal sealed record InstallerVersion(Version Version, string ProductName);
