/*
 * Immutable outcome of one named operation. Success can carry UID, room and written text; failure
 * carries a code and message. Either kind may attach a machine status snapshot.
 */
namespace CyleBex.Dispenser;

/// <summary>Wynik operacji.</summary>
public sealed record OperationResult
{
    public bool Ok { get; init; }
    public string Operation { get; init; } = "";
    public string? Uid { get; init; }
    public string? Room { get; init; }
    public string? Written { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public MachineSnapshot? Status { get; init; }

    /// <summary>
    /// Sets Ok to false and fills Operation, Code and Error from the arguments; Uid and Written
    /// stay null.
    /// </summary>
    public static OperationResult Fail(string operation, string code, string error,
        MachineSnapshot? status = null, string? room = null)
        => new()
        {
            Ok = false,
            Operation = operation,
            Code = code,
            Error = error,
            Room = room,
            Status = status,
        };
}
