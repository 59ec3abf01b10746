/*
 * Persists the most recent card read as camelCase JSON in last-read.json under
 * CommonApplicationData\CyleBex\Dispenser. Each save replaces the previous record.
 */
using System.IO;
using System.Text.Json;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Keeps the latest card read in a JSON file under the common application data folder.
/// </summary>
public sealed class LastReadStore : ILastRead
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _path;
    private readonly object _gate = new();

    /// <summary>
    /// The folder is created up front, so Save can write without checking for it.
    /// </summary>
    public LastReadStore()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyleBex",
            "Dispenser");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "last-read.json");
    }

    public void Save(string uid, string text)
    {
        // Serialization happens outside the lock; only the file write is guarded.
        var value = JsonSerializer.Serialize(new LastCardRead(uid, text), Json);
        lock (_gate)
        {
            File.WriteAllText(_path, value);
        }
    }

    public LastCardRead? Load()
    {
        lock (_gate)
        {
            // Returns null when nothing has been saved yet.
            if (!File.Exists(_path))
            {
                return null;
            }

            var value = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<LastCardRead>(value, Json);
        }
    }
}
