/*
 * ASCII digit bytes naming where a card is moved: reader, mouth, reject bin or magazine.
 */
namespace CyleBex.Dispenser;

/// <summary>Kody komend przesunięcia karty.</summary>
public static class CardMoves
{
    public const byte ToReader = (byte)'0';
    public const byte ToMouth = (byte)'1';
    public const byte ToReject = (byte)'3';
    public const byte ToMagazine = (byte)'4';
}
