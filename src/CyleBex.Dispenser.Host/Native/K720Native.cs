/*
 * Declares P/Invoke entry points into the K720 driver library, which the host uses to open a
 * serial link to the dispenser, query card positions, move cards, and read or write S50 card
 * blocks. Every function except K720_CheckCardPosition and K720_MoveCard takes the handle returned
 * by K720_CommOpenWithBaud, so that call must come first and K720_CommClose last.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CyleBex.Dispenser.Host.Native;

/// <summary>
/// Chamadas à biblioteca do driver da K750: K720.dll no Windows, libK720.so na pasta do programa
/// no Linux.
/// </summary>
internal static class K720Native
{
    /// <summary>
    /// DllImport resolves this bare name using the runtime's platform naming. Without EnsureLoaded,
    /// a missing library would only show up as an exception at the first extern call.
    /// </summary>
    private const string Library = "K720";

    /// <summary>Carrega a biblioteca do driver; lança DllNotFoundException quando ela falta.</summary>
    public static void EnsureLoaded() => NativeLibrary.Load(Library, typeof(K720Native).Assembly, null);

    [DllImport(Library)]
    public static extern IntPtr K720_CommOpenWithBaud(string port, uint baud);

    [DllImport(Library)]
    public static extern int K720_CommClose(IntPtr handle);

    [DllImport(Library)]
    public static extern int K720_AutoTestMac(IntPtr handle, byte mac, StringBuilder record);

    [DllImport(Library)]
    public static extern int K720_GetSysVersion(IntPtr handle, StringBuilder version);

    [DllImport(Library)]
    public static extern int K720_GetVersion(IntPtr handle, byte mac, byte[] version, StringBuilder record);

    /// <summary>
    /// Takes no handle and returns its four status bytes through out parameters.
    /// </summary>
    [DllImport(Library)]
    public static extern int K720_CheckCardPosition(out byte device, out byte channel, out byte magazine, out byte reject);

    /// <summary>
    /// StringBuilder record and byte[] arguments are marshalled as buffers for the native side to
    /// fill, so their capacity or length bounds what it can write.
    /// </summary>
    [DllImport(Library)]
    public static extern int K720_SendCmd(IntPtr handle, byte mac, string command, int length, StringBuilder record);

    [DllImport(Library)]
    public static extern int K720_MoveCard(byte command);

    [DllImport(Library)]
    public static extern int K720_S50DetectCard(IntPtr handle, byte mac, StringBuilder record);

    [DllImport(Library)]
    public static extern int K720_S50GetCardID(IntPtr handle, byte mac, byte[] uid, StringBuilder record);

    [DllImport(Library)]
    public static extern int K720_S50LoadSecKey(IntPtr handle, byte mac, byte sector, byte keyType, byte[] key, StringBuilder record);

    [DllImport(Library)]
    public static extern int K720_S50ReadBlock(IntPtr handle, byte mac, byte sector, byte block, byte[] data, StringBuilder record);

    [DllImport(Library)]
    public static extern int K720_S50WriteBlock(IntPtr handle, byte mac, byte sector, byte block, byte[] data, StringBuilder record);
}
