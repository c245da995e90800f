/*
 * Writes the licence mode and its reason to the log once, when the host starts the service;
 * stopping it does nothing. The text comes from LicenseGate.Reason, so its language follows
 * L.Culture at that moment.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FavoriteActors.Licensing;

/// <summary>Reports the licence mode when the server starts.</summary>
public sealed class LicenseEntryPoint : IHostedService
{
    private readonly ILogger _logger;

    public LicenseEntryPoint(ILoggerFactory loggerFactory) => _logger = loggerFactory.CreateLogger("FavoriteActors");

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("License {Mode}: {Reason}", LicenseGate.Mode, LicenseGate.Reason);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
