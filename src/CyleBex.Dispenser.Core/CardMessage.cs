using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyleBex.Dispenser;

/// <summary>A block's worth of data off the card, in block order.</summary>
public readonly record struct SavedBlock(byte Block, byte[] Data);

public sealed record CardMessageResult
{
    /// <summary>
    /// Failures always report the fixed sector and its first data block, so a failed result still
    /// says where the message would have gone.
    /// </summary>
    public static CardMessageResult Fail(string code, string error, string? uid = null,
        string? originalHex = null) => new()
        {
            Ok = false,
            Code = code,
            Error = error,
            Uid = uid,
            OriginalHex = originalHex,
            Sector = CardMessage.Sector,
            Block = CardMessage.DataBlocks[0],
        };

    public bool Ok { get; init; }
    public string? Uid { get; init; }

    /// <summary>The sector the message lives in — always one of ours.</summary>
    public int Sector { get; init; }

    /// <summary>The data block the message was read from and written to.</summary>
    public int Block { get; init; }

    public string? Written { get; init; }
    public string? ReadBack { get; init; }

    /// <summary>The block, written before and as read back. They have to match, or the swap is reported as done when it did not happen.</summary>
    public string? OriginalHex { get; init; }
    public string? RestoredHex { get; init; }

    public bool Restored { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
}

/// <summary>
/// What the card carries. It is a key, not a note: it identifies the guest to
/// hotel management, which reads the room back when the guest later names it at the desk.
/// Hand-held readers get the room and guest name out of the same text.
/// </summary>
public static class CardMessage
{
    public const byte Sector = 1;

    /// <summary>The sector's data blocks, in order.</summary>
    public static readonly byte[] DataBlocks = { 0, 1, 2 };

    public const string Text = "Bem vindo ao Hotel Teste CyleBex";

    /// <summary>One block of the message, zero-padded to a block.</summary>
    public static byte[] BlockBytes(byte block) => PayloadFor(Text)[block];

    /// <summary>The default message, split into zero-padded blocks.</summary>
    public static byte[][] Payload() => PayloadFor(Text);

    /// <summary>
    /// The text written to the card: the room only, no guest name. The name is volunteered on
    /// the guest page and used as a harmless guard; hotel management resolves guest purely
    /// from the room at the desk, so putting the name here would let a room-only match find
    /// nobody. The room is sanitized (ASCII letters/digits/-) to fit the 48-byte field.
    /// </summary>
    public static string KeyText(string room, string guest) =>
        Truncated($"CS|{SanitizeRoom(room)}");

    /// <summary>
    /// Splits arbitrary text into blocks, in order, zero-padded to a block. Text longer than
    /// the sector's capacity is refused.
    /// </summary>
    public static byte[][] PayloadFor(string text)
    {
        // The field is 3 blocks of 16 bytes, 48 bytes in all. Text that fills exactly 48 bytes is
        // kept, but then no zero byte follows it on the card.
        var all = new byte[DataBlocks.Length * 16];
        // Null text is written as all zeros. Encoding.ASCII turns any non-ASCII character into
        // '?', so accented text cannot round-trip.
        var content = Encoding.ASCII.GetBytes(text ?? "");
        if (content.Length > all.Length)
            throw new InvalidOperationException("A mensagem não cabe nos blocos de dados do cartão.");

        content.CopyTo(all, 0);

        return DataBlocks
            .Select(block =>
            {
                var bytes = new byte[16];
                // The block number is used directly as the byte offset into the buffer. This only
                // lines up while DataBlocks runs 0, 1, 2 with no gaps.
                Array.Copy(all, block * 16, bytes, 0, 16);
                return bytes;
            })
            .ToArray();
    }

    static string Truncated(string text)
    {
        var capacity = DataBlocks.Length * 16;
        // This slices characters, not bytes. With the room capped at 8 by SanitizeRoom, KeyText is
        // at most 11 characters, for example "CS|1204-B".
        return text.Length <= capacity ? text : text[..capacity];
    }

    static string FoldAscii(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // FormD splits accented letters into a base letter and a combining mark. The mark falls
        // outside ' '..'~' and is dropped, so "José" becomes "Jose".
        var n = value.Normalize(NormalizationForm.FormD);
        var chars = new char[n.Length];
        var i = 0;
        foreach (var c in n)
            if (c >= ' ' && c <= '~') chars[i++] = c;
        return new string(chars, 0, i).Trim();
    }

    /// <summary>The room the card is keyed to, or null if the text is not ours. Normalised exactly like KeyText so a match on the desk is an exact match on the card.</summary>
    public static string? RoomOf(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Blocks are zero-padded, so everything from the first NUL on is padding.
        var z = text.IndexOf('\0');
        if (z >= 0) text = text[..z];
        if (!text.StartsWith("CS|", StringComparison.Ordinal)) return null;
        var p = text.Split('|');
        if (p.Length < 2) return null;
        // The card's room is re-sanitized so it compares in the same form KeyText wrote and the
        // desk sanitizes.
        var room = SanitizeRoom(p[1]);
        return room.Length == 0 ? null : room;
    }
    /// <summary>The guest name from the optional CS|room|guest payload (guard only; empty if absent).</summary>
    public static string GuestOf(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var z = text.IndexOf('\0');
        if (z >= 0) text = text[..z];
        if (!text.StartsWith("CS|", StringComparison.Ordinal)) return "";
        var p = text.Split('|');
        // The guest name may itself contain '|', so every field after the room is joined back
        // together.
        return p.Length >= 3 ? string.Join("|", p.Skip(2)).Trim() : "";
    }

    /// <summary>
    /// The room is enough (hotel-management recognises the guest). The name is a guard only
    /// when one was volunteered; otherwise it's skipped, so a volunteered mismatch blocks.
    /// </summary>
    public static bool StayMatches(string? written, IReadOnlyList<string>? expectedRooms, string expectedGuest)
    {
        // A null or empty room list skips the room check entirely, and only the guest guard
        // applies.
        if (expectedRooms is { Count: > 0 })
        {
            var cardRoom = RoomOf(written!);
            var roomOk = false;
            if (!string.IsNullOrEmpty(cardRoom))
                foreach (var raw in expectedRooms)
                {
                    var er = SanitizeRoom(raw);
                    // Expected rooms that sanitize to nothing are ignored. The comparison does not
                    // care about case.
                    if (er.Length > 0 && string.Equals(er, cardRoom, StringComparison.OrdinalIgnoreCase)) { roomOk = true; break; }
                }
            if (!roomOk) return false;
        }
        var cardGuest = GuestOf(written!);
        var eg = FoldAscii(expectedGuest);
        // The guard passes if either name is empty. KeyText never writes a guest field, so its
        // cards always pass here.
        return cardGuest.Length == 0 || eg.Length == 0 || string.Equals(FoldAscii(cardGuest), eg, StringComparison.OrdinalIgnoreCase);
    }

    public static string SanitizeRoom(string room)
    {
        // Rooms are cut at 8 characters. A NUL, space or '|' ends the room, while other invalid
        // characters are skipped. For example, "Apto 12" becomes "Apto", "1.02A" becomes "102A",
        // and "12|x" becomes "12".
        var chars = new char[8];
        var n = 0;
        foreach (var c in room ?? "")
        {
            if (c == '\0' || c == ' ' || c == '|') break;
            if (char.IsAsciiLetterOrDigit(c) || c == '-') { chars[n++] = c; if (n == chars.Length) break; }
        }
        return new string(chars, 0, n);
    }

    /// <summary>The message back off the card, with its padding taken off.</summary>
    public static string ReadText(IEnumerable<byte[]> blocks)
    {
        var bytes = blocks.SelectMany(block => block).ToArray();
        var end = 0;
        // If the 48 bytes hold no zero, all of them are read.
        while (end < bytes.Length && bytes[end] != 0)
            end++;
        return Encoding.ASCII.GetString(bytes, 0, end);
    }

    public static string ReadText(byte[] data) => ReadText(new[] { data });
}
