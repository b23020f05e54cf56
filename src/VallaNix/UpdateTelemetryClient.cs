using System.Net.Http.Json;

namespace VallaNix;

public sealed class UpdateTelemetryClient
{
    private readonly HttpClient http = new HttpClient();
    private readonly UpdaterOptions options;

    public UpdateTelemetryClient(UpdaterOptions options)
    {
        this.options = options;
    }

    /// <summary>
    /// Posts one event as JSON to the configured endpoint; without an endpoint nothing is sent.
    /// </summary>
    public async Task SendAsync(string eventName, string status, string step, string component, string? errorMessage = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(options.TelemetryEndpoint)) return;
        var value = new { eventName, status, step, component, errorMessage, occurredAt = DateTimeOffset.UtcNow };
        using var response = await http.PostAsJsonAsync(options.TelemetryEndpoint, value, cancellationToken);
    }
}
