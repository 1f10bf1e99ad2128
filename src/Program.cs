/*
 * Builds the host from the three registrations, creates the database schema when missing,
 * registers error reporting, then runs.
 */
using ALDENO.DI;
using ALDENO.Services.Abstractions;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddActions(builder.Configuration);
builder.Services.AddTelegramBotEngine(builder.Configuration);
builder.Services.AddHostServices();

using var host = builder.Build();
host.Services.EnsureDatabaseCreated();
host.Services.GetRequiredService<IErrorReporting>().Register();
await host.RunAsync();
