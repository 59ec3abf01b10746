namespace CyleBex.Dispenser;

/// <summary>Estado atual da máquina para a tela.</summary>
public sealed record MachineSnapshot
{
    public bool Connected { get; init; }
    public bool QueryOk { get; init; }
    public string? Port { get; init; }
    public int? Address { get; init; }
    public string? DllVersion { get; init; }
    public string? Firmware { get; init; }
    public string? ConnectError { get; init; }
    public string? QueryError { get; init; }
    public string? QueryCode { get; init; }
    public string Device { get; init; } = "unknown";        // full | shortage | empty | unknown
    public string Channel { get; init; } = "unknown";        // empty | reader | mouth | reject | jammed | unknown
    public string Magazine { get; init; } = "unknown";       // ok | empty | unknown
    public string RejectBox { get; init; } = "unknown";      // ok | full | opened | unknown
    public bool CanDispense { get; init; }

    /// <summary>
    /// Builds the disconnected state: the same error fills both ConnectError and QueryError,
    /// QueryCode is "NotConnected", the positions stay "unknown" and CanDispense stays false.
    /// </summary>
    public static MachineSnapshot Offline(string? port, string error) => new()
    {
        Connected = false, QueryOk = false, Port = port, ConnectError = error,
        QueryError = error, QueryCode = "NotConnected",
    };
}
