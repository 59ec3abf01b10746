/*
 * Turns a raw status query into a MachineSnapshot that carries the given port, address and version
 * details and always reports Connected. A failed query yields only the code's name and message. A
 * successful one maps each ASCII digit status byte to a readable name and works out whether a card
 * can be issued.
 */
namespace CyleBex.Dispenser;

/// <summary>Dekoder surowego statusu do czytelnego modelu.</summary>
public static class StatusDecoder
{
    public static MachineSnapshot Decode(
        QueryResult raw,
        string port,
        int? address,
        string? dllVersion,
        string? firmware)
    {
        // On a failed query, the device, channel, magazine, reject box and CanDispense fields are
        // not set.
        if (!raw.Ok)
        {
            return new MachineSnapshot
            {
                Connected = true,
                QueryOk = false,
                Port = port,
                Address = address,
                DllVersion = dllVersion,
                Firmware = firmware,
                QueryCode = DispenserCodes.Name(raw.Code),
                QueryError = DispenserCodes.Message(raw.Code),
            };
        }

        var device = DeviceName(raw.Device);
        var channel = ChannelName(raw.Channel);
        var magazine = MagazineName(raw.Magazine);
        // Only '1' and '0' are recognized for the reject box; any other byte reads as unknown.
        var rejectBox = raw.Reject == (byte)'1' ? "full" : raw.Reject == (byte)'0' ? "ok" : "unknown";
        // Issuing needs an idle device ('0'), an empty channel flag and a non-empty magazine. For
        // example, idle, empty channel and magazine '1' gives true; magazine '0' gives false.
        var canDispense = raw.Device == (byte)'0' && raw.ChannelEmpty && raw.Magazine != (byte)'0';

        return new MachineSnapshot
        {
            Connected = true,
            QueryOk = true,
            Port = port,
            Address = address,
            DllVersion = dllVersion,
            Firmware = firmware,
            Device = device,
            Channel = channel,
            Magazine = magazine,
            RejectBox = rejectBox,
            CanDispense = canDispense,
        };
    }

    /// <summary>
    /// Any byte outside the listed digits maps to unknown, as in the channel and magazine switches
    /// below.
    /// </summary>
    public static string DeviceName(byte value) => value switch
    {
        (byte)'0' => "idle",
        (byte)'1' => "fault",
        (byte)'2' => "prepareFailed",
        (byte)'3' => "issuing",
        (byte)'4' => "retaining",
        (byte)'5' => "issueFailed",
        (byte)'6' => "retainFailed",
        _ => "unknown",
    };

    public static string ChannelName(byte value) => value switch
    {
        (byte)'0' => "overlap",
        (byte)'1' => "jam",
        (byte)'2' => "atReader",
        (byte)'3' => "empty",
        (byte)'4' => "atMouth",
        _ => "unknown",
    };

    public static string MagazineName(byte value) => value switch
    {
        (byte)'0' => "empty",
        (byte)'1' => "low",
        (byte)'2' => "enough",
        (byte)'3' => "almostFull",
        (byte)'4' => "full",
        _ => "unknown",
    };
}
