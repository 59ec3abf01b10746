namespace CyleBex.Dispenser;

/// <summary>Zapamiętany wynik ostatniego odczytu karty.</summary>
public interface ILastRead
{
    void Save(string uid, string text);
    /// <summary>
    /// Returns the uid and text last stored through Save.
    /// </summary>
    LastCardRead Load();
}
