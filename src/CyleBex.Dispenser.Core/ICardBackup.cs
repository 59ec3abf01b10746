namespace CyleBex.Dispenser;

/// <summary>Miejsce zapisu kopii oryginalnej zawartości karty.</summary>
public interface ICardBackup
{
    /// <summary>
    /// Takes the saved blocks of one sector of a card, identified by its uid.
    /// </summary>
    void SaveOriginal(string uid, byte sector, IReadOnlyList<SavedBlock> blocks);
}
