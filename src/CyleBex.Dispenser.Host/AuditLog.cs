/*
 * Appends one tab-separated line per operation result to a shared log file under the machine-wide
 * application data folder, creating the folder in the constructor. Results whose operation is
 * "status" are dropped before anything is formatted. The room is written only when it passes a
 * strict character and length check, and a lock serializes the appends made through this instance.
 */
namespace CyleBex.Dispenser.Host;

using System;
using System.IO;

/// <summary>
/// Append-only operation log. Operation/result code/room/uid only; never block
/// data, keys or token material.
/// </summary>
public sealed class AuditLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public AuditLog()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyleBex", "Dispenser");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "dispenser.log");
    }

    public void Write(OperationResult result)
    {
        // Status polls are skipped, so frequent health checks never grow the file.
        if (result.Operation == "status")
        {
            return;
        }

        var room = Sanitize(result.Room);
        var uid = string.IsNullOrWhiteSpace(result.Uid) ? "-" : result.Uid.Trim();
        // Fields are an ISO 8601 round-trip timestamp with offset, then the operation, room=,
        // uid=, ok=true or ok=false, and code=, where a null code becomes "-".
        var line = string.Join(
            '\t',
            DateTimeOffset.Now.ToString("O"),
            result.Operation,
            $"room={room}",
            $"uid={uid}",
            $"ok={result.Ok.ToString().ToLowerInvariant()}",
            $"code={result.Code ?? "-"}");

        // Concurrent requests share this singleton, so the lock stops their lines from
        // interleaving; it does not coordinate other processes writing the same file.
        lock (_gate)
        {
            File.AppendAllText(_path, line + Environment.NewLine);
        }
    }

    private static string Sanitize(string room)
    {
        if (string.IsNullOrWhiteSpace(room))
        {
            return "-";
        }

        var trimmed = room.Trim();
        // The whole value is replaced, not partly stripped: "Room 101" is kept, while "Sala_1"
        // (underscore) or any 17-character name logs as "-".
        if (trimmed.Length > 16)
        {
            return "-";
        }

        foreach (var character in trimmed)
        {
            var allowed = char.IsAsciiLetterOrDigit(character) || character == ' ' || character == '-';
            if (!allowed)
            {
                return "-";
            }
        }

        return trimmed;
    }
}
