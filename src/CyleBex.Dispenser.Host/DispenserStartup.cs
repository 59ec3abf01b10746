/*
 * Hosted service that runs once at host start: it logs where the local API token came from,
 * connects the transport, and, if the transport opened on a named port, writes that port into the
 * installed appsettings.json. On stop it disposes the transport.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyleBex.Dispenser.Host;

/// <summary>Ensures the serial port is open before the first request — not on the first click.</summary>
public sealed class DispenserStartup : IHostedService
{
    private readonly K720Transport _transport;
    private readonly ApiToken _token;
    private readonly ILogger<DispenserStartup> _logger;

    public DispenserStartup(K720Transport transport, ApiToken token, ILogger<DispenserStartup> logger)
    {
        _transport = transport;
        _token = token;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Token da API local em {Source}.", _token.Source);

        _transport.Connect();
        // An open transport with a blank port matches neither branch, so nothing is written and no
        // warning is logged.
        if (_transport.IsOpen && !string.IsNullOrWhiteSpace(_transport.Port))
        {
            K750PortSearch.Gravar(Path.Combine(DispenserInstall.InstallDirectory, "appsettings.json"), _transport.Port);
        }
        else if (!_transport.IsOpen)
        {
            _logger.LogWarning("Dispensadora offline: {Error}", _transport.LastConnectError);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _transport.Dispose();
        return Task.CompletedTask;
    }
}
