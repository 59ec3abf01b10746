/*
 * Unit tests that drive DispenserService through one in-memory class acting as both its transport
 * and its card backup, with switches that make cards unreadable, fail a chosen write or refuse
 * discards. Each test asserts the service's result code and the exact list of move commands it
 * sent, so any change in the order of moves breaks these tests.
 */
namespace CyleBex.Dispenser.Tests;

/// <summary>Branches of DispenserService that the K720 stand-in never takes.</summary>
public sealed class DispenserServiceTests
{
    /// <summary>A dispenser with one card slot whose cards can be made unreadable, unwritable or stuck.</summary>
    private sealed class Transport : IDispenserTransport, ICardBackup
    {
        /// <summary>
        /// Keyed by block number only, because ReadDataBlock and WriteDataBlock ignore the sector.
        /// A block that was never written reads as sixteen zero bytes.
        /// </summary>
        public readonly Dictionary<byte, byte[]> Blocks = new();

        /// <summary>
        /// The channel byte returned by Query. Move rewrites it, so it always reflects the last
        /// move. The starting value '3' decodes as "empty" in StatusDecoder.
        /// </summary>
        public byte Channel = (byte)'3';
        public bool Unreadable;
        public readonly List<byte> Moves = new();
        public int Writes;
        /// <summary>
        /// Writes is incremented before the comparison, so FailingWrite 2 lets the first write land
        /// and throws on the second. The default of 0 never matches.
        /// </summary>
        public int FailingWrite;
        /// <summary>
        /// The number of reject moves that succeed. Move decrements it on each reject and returns 1
        /// once it drops below zero, leaving Channel unchanged. With Discards 1, the first reject
        /// passes and the second fails.
        /// </summary>
        public int Discards = int.MaxValue;

        public bool IsOpen => true;
        public string? Port => "COM3";
        public int? Address => 0;
        public string? DllVersion => null;
        public string? Firmware => null;
        public string? LastConnectError => null;

        public void Connect() { }

        /// <summary>
        /// Reports device '0', magazine '2' and reject box '0', which StatusDecoderTests decode as
        /// idle, enough and ok. Only Channel varies between tests.
        /// </summary>
        public QueryResult Query() => new(0, (byte)'0', Channel, (byte)'2', (byte)'0');

        public int Move(byte command)
        {
            Moves.Add(command);
            if (command == CardMoves.ToReject && --Discards < 0)
                return 1;
            Channel = command switch { CardMoves.ToReader => (byte)'2', CardMoves.ToMouth => (byte)'4', _ => (byte)'3' };
            return 0;
        }

        public int SendCommand(string command) => 0;

        public string? ReadUid() => Unreadable ? throw new DispenserReadException(-201, "ilegível") : "0A0B0C0D";

        public int Reset() => 0;

        public byte[] ReadDataBlock(byte sector, byte block) =>
            Unreadable ? throw new DispenserReadException(-201, "ilegível") : Blocks.GetValueOrDefault(block, new byte[16]);

        public void WriteDataBlock(byte sector, byte block, byte[] data)
        {
            if (++Writes == FailingWrite)
                throw new DispenserReadException(-201, "falha na gravação");
            Blocks[block] = data.ToArray();
        }

        public void SaveOriginal(string uid, byte sector, IReadOnlyList<SavedBlock> blocks) { }
    }

    [Fact]
    public async Task Dispense_rejects_unreadable_cards_and_gives_up_after_three()
    {
        var transport = new Transport { Unreadable = true };

        var result = await new DispenserService(transport).DispenseAsync("101", CancellationToken.None);

        Assert.Equal("Defective", result.Code);
        // The same two moves appear three times in a row, and no fourth attempt follows.
        Assert.Equal(new byte[] { 0x30, 0x33, 0x30, 0x33, 0x30, 0x33 }, transport.Moves);
    }

    [Fact]
    public async Task Dispense_reports_a_defective_card_that_stays_in_the_channel()
    {
        // With Discards 1, the second reject fails, so the unreadable card stays in the channel.
        var transport = new Transport { Unreadable = true, Discards = 1 };

        var result = await new DispenserService(transport).DispenseAsync("101", CancellationToken.None);

        Assert.Equal("NeedsAttendant", result.Code);
    }

    [Fact]
    public async Task Dispense_sends_a_jammed_card_to_the_reject_box_first()
    {
        // Channel '1' makes the service issue one extra move before the usual pair, as the
        // expected list below shows.
        var transport = new Transport { Channel = (byte)'1' };

        var result = await new DispenserService(transport).DispenseAsync("101", CancellationToken.None);

        Assert.True(result.Ok);
        Assert.Equal("CS|101", result.Written);
        Assert.Equal(new byte[] { 0x33, 0x30, 0x31 }, transport.Moves);
    }

    [Fact]
    public async Task Capture_hands_an_unreadable_card_back_at_the_mouth()
    {
        var transport = new Transport { Channel = (byte)'4', Unreadable = true };

        // The card is at the mouth ('4') and unreadable, so the service makes two moves and no
        // writes.
        var result = await new DispenserService(transport).CaptureAsync(CancellationToken.None, expectedRooms: ["101"]);

        Assert.Equal("Unreadable", result.Code);
        Assert.Equal(new byte[] { 0x30, 0x31 }, transport.Moves);
        Assert.Equal(0, transport.Writes);
    }

    [Fact]
    public async Task Test_message_without_a_backup_store_writes_nothing()
    {
        var transport = new Transport();

        // Passing backup: null leaves the service without an ICardBackup. It stops before any
        // write and returns the card with two moves.
        var result = await new DispenserService(transport, backup: null).TestMessageAsync(CancellationToken.None);

        Assert.Equal("BackupFailed", result.Code);
        Assert.Equal(0, transport.Writes);
        Assert.Equal(new byte[] { 0x30, 0x34 }, transport.Moves);
    }

    [Fact]
    public async Task Test_message_restores_a_card_whose_write_fails_midway()
    {
        var transport = new Transport { FailingWrite = 2 };

        // The transport also serves as the backup, but its SaveOriginal keeps nothing. The first
        // block was written before the second write failed, so all-zero blocks afterwards show
        // that the written block was put back.
        var result = await new DispenserService(transport, transport).TestMessageAsync(CancellationToken.None);

        Assert.False(result.Ok);
        Assert.True(result.Restored);
        Assert.All(transport.Blocks.Values, block => Assert.Equal(new byte[16], block));
        Assert.Equal(new byte[] { 0x30, 0x34 }, transport.Moves);
    }
}
