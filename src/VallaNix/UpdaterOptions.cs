namespace VallaNix;

/// <summary>
/// Settings of the updater service, bound from the configuration section "Updater".
/// </summary>
public sealed class UpdaterOptions
{
    public string ServiceName { get; set; } = "GarrobexEngine";

    public string InstallDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Garrobex");

    public string CacheDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garrobex");

    public bool EngineRecoveryEnabled { get; set; } = true;

    public bool TunnelOnly { get; set; }

    /// <summary>
    /// Address that receives the telemetry events; with none set, nothing is sent.
    /// </summary>
    public string? TelemetryEndpoint { get; set; }
}
