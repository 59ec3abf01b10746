/*
 * Abstracts the link to the card dispenser: connection state and identifying details, status
 * query, card moves, raw commands, UID reading, reset, and per-sector block reads and writes.
 */
namespace CyleBex.Dispenser;

public interface IDispenserTransport
{
    bool IsOpen { get; }
    string? Port { get; }
    int? Address { get; }
    string? DllVersion { get; }
    string? Firmware { get; }
    string? LastConnectError { get; }

    void Connect();

    QueryResult Query();
    int Move(byte command);
    int SendCommand(string command);
    string? ReadUid();
    int Reset();
    byte[] ReadDataBlock(byte sector, byte block);
    void WriteDataBlock(byte sector, byte block, byte[] data);
}
