namespace CyleBex.Dispenser;

/// <summary>Błąd odczytu z kodem zwróconym przez urządzenie.</summary>
public sealed class DispenserReadException : Exception
{
    /// <summary>
    /// Keeps the device's raw numeric error code alongside the readable message.
    /// </summary>
    public DispenserReadException(int code, string message) : base(message) => Code = code;
    /// <summary>Surowy kod błędu.</summary>
    public int Code { get; }
}
