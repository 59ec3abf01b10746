/*
 * Normalizes serial port names so that high-numbered COM ports get the device-path prefix.
 */
namespace CyleBex.Dispenser;

/// <summary>Normalizacja nazw portów szeregowych; COM10 i wyżej dostają prefiks \\.\.</summary>
public static class SerialPortName
{
    public static string Normalize(string port)
    {
        var trimmed = port.Trim();
        if (trimmed.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)) return trimmed;
        // For example, " COM12 " trims to COM12, parses 12 and becomes \\.\COM12; COM3, or a name
        // whose suffix is not a number, comes back only trimmed.
        if (trimmed.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(trimmed[3..], out var number) && number >= 10)
            return @"\\.\" + trimmed;
        return trimmed;
    }
}
