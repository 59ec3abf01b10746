/*
 * Unit tests for the pure rules of the host: the key text written to a card and read back, status
 * byte decoding and error names, the listen address guard and serial port name normalisation. None
 * of these tests needs the dispenser or the HTTP host.
 */
namespace CyleBex.Dispenser.Tests;

public sealed class CardMessageTests
{
    /// <summary>
    /// Each case traces the room through KeyText, PayloadFor, ReadText and RoomOf. "Apto 12" keeps
    /// only "Apto", "1.02A" loses its dot, and "1204-B-LONGER" is cut to eight characters. The
    /// guest "José" never appears in the written text.
    /// </summary>
    [Theory]
    [InlineData("Apto 12", "CS|Apto", "Apto")]
    [InlineData("1.02A", "CS|102A", "102A")]
    [InlineData("1204-B-LONGER", "CS|1204-B-L", "1204-B-L")]
    public void KeyText_writes_the_sanitised_room_that_RoomOf_reads_back(string room, string key, string readBack)
    {
        Assert.Equal(key, CardMessage.KeyText(room, "José"));
        Assert.Equal(readBack, CardMessage.RoomOf(CardMessage.ReadText(CardMessage.PayloadFor(key))));
    }

    [Fact]
    public void RoomOf_refuses_text_that_is_not_a_hotel_key()
    {
        // Both the test message and a room made only of dots yield null.
        Assert.Null(CardMessage.RoomOf(CardMessage.Text));
        Assert.Null(CardMessage.RoomOf("CS|.."));
    }

    [Fact]
    public void StayMatches_checks_the_room_and_a_volunteered_guest_with_accents_folded()
    {
        // "1.01" matches room 101, so dots are ignored when comparing rooms. "jose" matches
        // "José", so the guest comparison folds accents and case. An empty guest skips the guest
        // check, and null rooms skip the room check.
        Assert.True(CardMessage.StayMatches("CS|101", ["1.01", "102"], ""));
        Assert.False(CardMessage.StayMatches("CS|101", ["102"], ""));
        Assert.True(CardMessage.StayMatches("CS|101|José", ["101"], "jose"));
        Assert.False(CardMessage.StayMatches("CS|101|José", ["101"], "Maria"));
        Assert.True(CardMessage.StayMatches("CS|101|José", null, ""));
    }

    [Fact]
    public void PayloadFor_refuses_text_over_48_bytes()
    {
        // 48 bytes fill exactly three blocks of 16; one more byte throws.
        Assert.Equal(3, CardMessage.PayloadFor(new string('x', 48)).Length);
        Assert.Throws<InvalidOperationException>(() => CardMessage.PayloadFor(new string('x', 49)));
    }

    [Fact]
    public void ReadText_stops_at_the_padding()
    {
        // A byte placed in the last position of the third block is not read back, so reading stops
        // at the padding after the message. With 48 'x' there is no padding, and all three blocks
        // are read.
        var blocks = CardMessage.Payload();
        blocks[2][15] = (byte)'!';
        Assert.Equal(CardMessage.Text, CardMessage.ReadText(blocks));
        Assert.Equal(new string('x', 48), CardMessage.ReadText(CardMessage.PayloadFor(new string('x', 48))));
    }
}

public sealed class StatusDecoderTests
{
    private static QueryResult Raw(char device, char channel, char magazine, char reject, int code = 0) =>
        new(code, (byte)device, (byte)channel, (byte)magazine, (byte)reject);

    [Fact]
    public void Decode_names_each_byte_and_allows_dispensing_only_when_idle_empty_and_stocked()
    {
        // CanDispense needs the device idle, the channel empty and the magazine enough. The cases
        // below change first the magazine and then the device, and each change turns it false.
        var snapshot = StatusDecoder.Decode(Raw('0', '3', '2', '0'), "COM3", 0, "dll", "fw");
        Assert.Equal(("idle", "empty", "enough", "ok", true),
            (snapshot.Device, snapshot.Channel, snapshot.Magazine, snapshot.RejectBox, snapshot.CanDispense));

        var busy = StatusDecoder.Decode(Raw('3', '4', '0', '1'), "COM3", 0, null, null);
        Assert.Equal(("issuing", "atMouth", "empty", "full", false),
            (busy.Device, busy.Channel, busy.Magazine, busy.RejectBox, busy.CanDispense));

        Assert.False(StatusDecoder.Decode(Raw('0', '3', '0', '0'), "COM3", 0, null, null).CanDispense);
        Assert.False(StatusDecoder.Decode(Raw('1', '3', '2', '0'), "COM3", 0, null, null).CanDispense);
        // Bytes outside each decoded set give "unknown".
        Assert.Equal(("unknown", "unknown", "unknown"),
            (StatusDecoder.DeviceName(0x39), StatusDecoder.ChannelName(0), StatusDecoder.MagazineName((byte)'9')));
    }

    [Fact]
    public void Decode_of_a_failed_query_names_the_code_and_stays_connected()
    {
        // A non-zero code keeps Connected true but makes the channel unknown and CanDispense
        // false, even though the raw channel byte means empty.
        var snapshot = StatusDecoder.Decode(Raw('0', '3', '2', '0', DispenserCodes.AckTimeout), "COM3", 0, null, null);

        Assert.True(snapshot.Connected);
        Assert.False(snapshot.QueryOk);
        Assert.Equal("AckTimeout", snapshot.QueryCode);
        Assert.Equal("A dispensadora não respondeu a tempo", snapshot.QueryError);
        Assert.Equal("unknown", snapshot.Channel);
        Assert.False(snapshot.CanDispense);
    }

    [Fact]
    public void DispenserCodes_names_an_unlisted_code_DeviceError()
    {
        // A code without a name maps to DeviceError, and its message is the generic one.
        Assert.Equal("HaveNoCard", DispenserCodes.Name(164));
        Assert.Equal("DeviceError", DispenserCodes.Name(170));
        Assert.Equal("Falha da dispensadora", DispenserCodes.Message(-300));
    }
}

public sealed class AddressTests
{
    [Theory]
    [InlineData("https://127.0.0.1:5088")]
    [InlineData("http://0.0.0.0:5088")]
    [InlineData(" ")]
    public void ListenAddressGuard_refuses_anything_but_plain_http_on_127_0_0_1(string url)
    {
        Assert.Throws<InvalidOperationException>(() => ListenAddressGuard.EnsureLoopback(url));
    }

    [Fact]
    public void ListenAddressGuard_takes_127_0_0_1()
    {
        ListenAddressGuard.EnsureLoopback("http://127.0.0.1:5088");
    }

    /// <summary>
    /// Normalize trims spaces and adds the \\.\ prefix only to COM10 and above. An existing prefix
    /// is kept, and Linux device paths pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData(" COM9 ", "COM9")]
    [InlineData("COM10", @"\\.\COM10")]
    [InlineData(@"\\.\COM12", @"\\.\COM12")]
    [InlineData("/dev/ttyUSB0", "/dev/ttyUSB0")]
    public void SerialPortName_prefixes_COM10_and_up(string port, string normalized)
    {
        Assert.Equal(normalized, SerialPortName.Normalize(port));
    }
}
