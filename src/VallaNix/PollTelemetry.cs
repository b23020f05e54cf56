/*
 * Builds Portuguese status text for each update-poll cycle and maps outcomes to a reason code.
 * PollReason lists cycle phases, query results, install results and classified failures.
 * FromInstallation and ClassifyFailure turn an install result or a caught exception into a reason.
 * Describe, IsFailure and Message then render that reason for display.
 */
using System.Globalization;
using System.Net.Http;

namespace VallaNix;

/// <summary>
/// The groups below are only ordering by comment. Which reasons count as failures is decided by
/// IsFailure, not by position.
/// </summary>
public enum PollReason
{
    // Fases de execução (não são resultado operacional)
    Checking,
    Cancelled,
    // Resultados operacionais da consulta
    UpToDate,
    ManifestNotConfigured,
    EmptyManifest,
    UnsupportedProduct,
    NoCompatiblePackage,
    TunnelOnly,
    // Resultados de instalação
    Installed,
    ServiceStopDeferred,
    PartiallyInstalled,
    // Falhas classificadas
    ManifestHttpFailure,
    ManifestTlsFailure,
    ManifestTimeout,
    ManifestInvalid,
    DownloadFailure,
    LocalAccessDenied,
    InstallTimeout,
    InstallFailure,
    CycleFailure
}

public enum UpdateInstallationResult
{
    NoComponents,
    Deferred,
    Partial,
    Installed
}

public static class PollTelemetry
{
    public static string Message(DateTimeOffset startedAt, DateTimeOffset? nextAt, PollReason reason)
    {
        // Times are shown at a fixed UTC-3 offset with no daylight rule. For example, 15:00:00 UTC
        // renders as 12:00:00 BRT.
        static string Time(DateTimeOffset at) => at
            .ToOffset(TimeSpan.FromHours(-3))
            .ToString("dd/MM/yyyy HH:mm:ss 'BRT'", CultureInfo.InvariantCulture);

        // Without a next time, Checking means the cycle has not finished scheduling, and any other
        // reason is treated as shutdown.
        var next = nextAt is { } at
            ? Time(at)
            : reason == PollReason.Checking ? "aguardando fim da consulta" : "nao agendada (encerramento)";
        return $"Ultima consulta iniciada: {Time(startedAt)}. Proxima prevista: {next}. Motivo: {Describe(reason)}";
    }

    /// <summary>
    /// CycleFailure has no arm of its own and falls to the default text, as would any unlisted
    /// value.
    /// </summary>
    public static string Describe(PollReason reason) => reason switch
    {
        PollReason.Checking => "consulta em andamento; ainda sem resultado.",
        PollReason.Cancelled => "servico encerrando; consulta cancelada.",
        PollReason.UpToDate => "nenhuma versao superior para os componentes gerenciados.",
        PollReason.ManifestNotConfigured => "endereco do manifesto nao configurado.",
        PollReason.EmptyManifest => "manifesto sem conteudo; nenhuma instalacao tentada.",
        PollReason.UnsupportedProduct => "produto do manifesto nao gerenciado.",
        PollReason.NoCompatiblePackage => "sem pacote compativel com este sistema.",
        PollReason.TunnelOnly => "modo exclusivo Tunnel; demais componentes nao consultados.",
        PollReason.Installed => "instalacao concluida e servicos iniciados; nao comprova resultado fiscal.",
        PollReason.ServiceStopDeferred => "instalacao adiada: nenhum servico elegivel parou.",
        PollReason.PartiallyInstalled => "instalacao parcial: componente com parada bloqueada; confira eventos.",
        PollReason.ManifestHttpFailure => "consulta do manifesto falhou por HTTP ou comunicacao.",
        PollReason.ManifestTlsFailure => "consulta do manifesto falhou na conexao TLS.",
        PollReason.ManifestTimeout => "consulta do manifesto excedeu o tempo de espera.",
        PollReason.ManifestInvalid => "manifesto rejeitado ou formato invalido.",
        PollReason.DownloadFailure => "download ou validacao do pacote falhou; instalacao nao iniciada.",
        PollReason.LocalAccessDenied => "acesso local negado ao consultar ou preparar arquivos.",
        PollReason.InstallTimeout => "tempo excedido na manutencao ou instalacao; confira eventos.",
        PollReason.InstallFailure => "instalacao nao concluida; confira eventos de recuperacao.",
        _ => "ciclo interrompido antes de concluir; nenhuma causa especifica confirmada."
    };

    /// <summary>
    /// Only these five reasons are non-failures. Every other reason, including ServiceStopDeferred,
    /// PartiallyInstalled, NoCompatiblePackage and ManifestNotConfigured, returns true.
    /// </summary>
    public static bool IsFailure(PollReason reason) => reason switch
    {
        PollReason.Checking or PollReason.Cancelled or PollReason.UpToDate
            or PollReason.TunnelOnly or PollReason.Installed => false,
        _ => true
    };

    public static PollReason FromInstallation(UpdateInstallationResult result) => result switch
    {
        UpdateInstallationResult.Installed => PollReason.Installed,
        UpdateInstallationResult.Partial => PollReason.PartiallyInstalled,
        UpdateInstallationResult.Deferred => PollReason.ServiceStopDeferred,
        _ => PollReason.NoCompatiblePackage
    };

    /// <summary>
    /// Checks run in order, and the first match wins. Phases other than "manifest", "download" and
    /// "install" only reach LocalAccessDenied or CycleFailure.
    /// </summary>
    public static PollReason ClassifyFailure(string phase, Exception ex)
    {
        // Access denial is checked before any phase test. An UnauthorizedAccessException during
        // "download" therefore gives LocalAccessDenied, not DownloadFailure.
        if (ex is UnauthorizedAccessException) return PollReason.LocalAccessDenied;
        // This also catches TaskCanceledException, since it derives from
        // OperationCanceledException.
        if (phase == "manifest" && (ex is OperationCanceledException || ex is TimeoutException))
            return PollReason.ManifestTimeout;
        if (ex is HttpRequestException httpEx)
        {
            if (phase == "manifest" && httpEx.HttpRequestError == HttpRequestError.SecureConnectionError)
                return PollReason.ManifestTlsFailure;
            // Outside the manifest phase, an HttpRequestException falls through to the phase
            // checks. During "download" it becomes DownloadFailure.
            if (phase == "manifest") return PollReason.ManifestHttpFailure;
        }
        // Parsing or validation errors count as a rejected manifest only in the manifest phase.
        // Elsewhere they fall through to the phase checks.
        if (phase == "manifest" && (ex is System.Text.Json.JsonException
                                    || ex is ArgumentException
                                    || ex is InvalidOperationException))
            return PollReason.ManifestInvalid;
        if (phase == "download") return PollReason.DownloadFailure;
        // The timeout test must come before the generic install case, or install timeouts would
        // report InstallFailure.
        if (phase == "install" && ex is TimeoutException) return PollReason.InstallTimeout;
        if (phase == "install") return PollReason.InstallFailure;
        return PollReason.CycleFailure;
    }
}
