/*
 * Tests the poll telemetry helpers: the Portuguese status message with times shown in BRT, the
 * mapping from a phase and an exception to a reason, which reasons count as failures, and how
 * installation results map to reasons.
 */
using System.Text.Json;

namespace VallaNix.Tests;

public class PollTelemetryTests
{
    [Fact]
    public void MessageShowsTimesAtBrt()
    {
        // 02:30 UTC on 1 March is 23:30 on 28 February in BRT (UTC−3), so the shown date moves
        // back a day. The next poll, 30 minutes later, shows as 00:00 on 1 March.
        var started = new DateTimeOffset(2026, 3, 1, 2, 30, 0, TimeSpan.Zero);
        Assert.Equal(
            "Ultima consulta iniciada: 28/02/2026 23:30:00 BRT. Proxima prevista: 01/03/2026 00:00:00 BRT. Motivo: nenhuma versao superior para os componentes gerenciados.",
            PollTelemetry.Message(started, started.AddMinutes(30), PollReason.UpToDate));
        // With no next time, the text depends on the reason: Checking waits for the query to
        // finish, and Cancelled reports that nothing is scheduled because of shutdown.
        Assert.Contains("Proxima prevista: aguardando fim da consulta.", PollTelemetry.Message(started, null, PollReason.Checking));
        Assert.Contains("Proxima prevista: nao agendada (encerramento).", PollTelemetry.Message(started, null, PollReason.Cancelled));
    }

    [Fact]
    public void ClassifyFailureFollowsItsOrder()
    {
        // Access denied wins in every phase, including an unknown one, so it is checked before the
        // phase.
        foreach (var phase in new[] { "manifest", "download", "install", "other" })
            Assert.Equal(PollReason.LocalAccessDenied, PollTelemetry.ClassifyFailure(phase, new UnauthorizedAccessException()));
        // In the manifest phase, a cancelled task means timeout, a secure-connection error means
        // TLS failure, another HTTP error is a generic HTTP failure, and bad JSON means an invalid
        // manifest.
        Assert.Equal(PollReason.ManifestTimeout, PollTelemetry.ClassifyFailure("manifest", new TaskCanceledException()));
        Assert.Equal(PollReason.ManifestTlsFailure, PollTelemetry.ClassifyFailure("manifest", new HttpRequestException(HttpRequestError.SecureConnectionError)));
        Assert.Equal(PollReason.ManifestHttpFailure, PollTelemetry.ClassifyFailure("manifest", new HttpRequestException(HttpRequestError.ConnectionError)));
        Assert.Equal(PollReason.ManifestInvalid, PollTelemetry.ClassifyFailure("manifest", new JsonException()));
        // The same TimeoutException gives a different reason in each phase: download failure,
        // install timeout, or cycle failure when the phase is unknown.
        Assert.Equal(PollReason.DownloadFailure, PollTelemetry.ClassifyFailure("download", new TimeoutException()));
        Assert.Equal(PollReason.InstallTimeout, PollTelemetry.ClassifyFailure("install", new TimeoutException()));
        Assert.Equal(PollReason.InstallFailure, PollTelemetry.ClassifyFailure("install", new HttpRequestException()));
        Assert.Equal(PollReason.CycleFailure, PollTelemetry.ClassifyFailure("other", new TimeoutException()));
    }

    [Fact]
    public void FailuresAndInstallationResults()
    {
        // Looping over every enum value means that any reason not in this list of five must count
        // as a failure.
        var nonFailures = new[] { PollReason.Checking, PollReason.Cancelled, PollReason.UpToDate, PollReason.TunnelOnly, PollReason.Installed };
        foreach (var reason in Enum.GetValues<PollReason>())
            Assert.Equal(!nonFailures.Contains(reason), PollTelemetry.IsFailure(reason));
        Assert.Equal(PollReason.Installed, PollTelemetry.FromInstallation(UpdateInstallationResult.Installed));
        Assert.Equal(PollReason.PartiallyInstalled, PollTelemetry.FromInstallation(UpdateInstallationResult.Partial));
        Assert.Equal(PollReason.ServiceStopDeferred, PollTelemetry.FromInstallation(UpdateInstallationResult.Deferred));
        Assert.Equal(PollReason.NoCompatiblePackage, PollTelemetry.FromInstallation(UpdateInstallationResult.NoComponents));
    }
}
