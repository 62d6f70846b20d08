namespace DaldeTia.Core.Models;

/// <summary>
/// Represents a browser executable together with the switch that launches it in private mode.
/// </summary>
public sealed record PrivateBrowserCandidate(string DisplayName, string ExecutableName, string PrivateSwitch);
