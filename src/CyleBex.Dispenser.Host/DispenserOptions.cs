using Microsoft.Extensions.Options;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Configuração do dispensador. The operator can edit appsettings.json when automatic detection misses the hardware.
/// </summary>
public sealed class DispenserOptions
{
    /// <summary>Porta serial da dispensadora; o instalador procura a K750 e grava aqui.</summary>
    public string Port { get; set; } = "";

    public int BaudRate { get; set; } = 9600;

    /// <summary>
    /// Uses the same port that PortaAberta probes for the installer's health check.
    /// </summary>
    public string ListenUrl { get; set; } = "http://127.0.0.1:5088";

    /// <summary>URLs dos manifestos de atualização.</summary>
    public string[] UpdateManifests { get; set; } = DispenserUpdate.ManifestosDoSite;
}
