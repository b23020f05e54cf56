/*
 * Builds a host that can run as a Windows service, registers the updater's shared singletons and
 * the engine recovery worker, then runs it.
 */
using VallaNix;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.AddSingleton(builder.Configuration.GetSection("Updater").Get<UpdaterOptions>() ?? new UpdaterOptions());
builder.Services.AddSingleton<RuntimeMaintenance>();
builder.Services.AddSingleton<ServiceControl>();
builder.Services.AddSingleton<UpdateTelemetryClient>();
builder.Services.AddHostedService<EngineRecoveryWorker>();
builder.Build().Run();
