namespace CyleBex.Dispenser.Host;

/// <summary>Origens do site que podem chamar a API pelo navegador do totem.</summary>
public static class TotemOrigin
{
    // As mesmas origens dos manifestos de DispenserUpdate.ManifestosDoSite.
    private static readonly string[] Permitidas = ["https://www.vendor.example", "https://totem.vendor.example"];

    public static bool IsAllowed(string origin) => Permitidas.Contains(origin, StringComparer.OrdinalIgnoreCase);
}
