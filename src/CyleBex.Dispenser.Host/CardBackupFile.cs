/*
 * Writes a JSON snapshot of a card's sector number and block contents to one file per UID under a
 * card-backups folder in the machine-wide application data directory.
 */
namespace CyleBex.Dispenser.Host;

using System;
using System.IO;
using System.Text.Json;

public sealed class CardBackupFile : ICardBackup
{
    private readonly string _directory;

    public CardBackupFile()
    {
        _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleBex", "Dispenser", "card-backups");
        Directory.CreateDirectory(_directory);
    }

    public void SaveOriginal(string uid, byte sector, IReadOnlyList<SavedBlock> blocks)
    {
        // The file name is the UID, so saving the same card again overwrites the earlier backup.
        var path = Path.Combine(_directory, $"{uid}.json");
        var payload = new
        {
            uid,
            sector,
            blocks = blocks.Select(block => new { block = block.Block, data = Convert.ToHexString(block.Data) }),
            savedAt = DateTimeOffset.Now
        };

        File.WriteAllText(path, JsonSerializer.Serialize(payload) + Environment.NewLine);
    }
}
