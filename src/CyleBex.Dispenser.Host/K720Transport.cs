/*
 * Drives the K750 card dispenser through the native K720 functions. Connect scans the candidate
 * serial ports and probes each for the device. After that, the query, command, move, UID, block
 * and reset methods each take the same lock, check that the port is open and call the native
 * library. Each call that talks to the device once a port is open goes through Pace, which spaces
 * calls at least 300 ms apart. TryOpen sets the handle, Address and IsOpen together, and
 * CloseHandle clears them together. Until Connect succeeds, calls that would reach the device
 * return or throw BadCommOpen instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CyleBex.Dispenser.Host.Native;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Talks to the K750 dispenser through the native K720 driver.
///
/// The native handle is kept scoped here and every call is serialized and paced.
/// </summary>
public sealed class K720Transport : IDispenserTransport, IDisposable
{
    private readonly ILogger<K720Transport> _logger;
    /// <summary>
    /// Serializes every public operation that touches the device. A multi-step sequence such as
    /// detect, load key and read therefore cannot interleave with another thread's calls.
    /// </summary>
    private readonly object _callGate = new();
    private IntPtr _handle = IntPtr.Zero;
    /// <summary>
    /// Environment.TickCount64 of the last paced call. Zero means no call yet, so the first call
    /// never waits.
    /// </summary>
    private long _lastCall;
    /// <summary>
    /// Tick of the last Connect scan, used to allow at most one scan every 5 seconds. Zero means no
    /// attempt has been made yet.
    /// </summary>
    private long _lastConnectAttempt;
    /// <summary>
    /// Once Dispose sets this, Connect returns at once and never reopens the port.
    /// </summary>
    private bool _disposed;

    public K720Transport(IOptions<DispenserOptions> options, ILogger<K720Transport> logger)
    {
        // The options snapshot is taken once here and reused by every Connect.
        Options = options.Value;
        _logger = logger;
    }

    public DispenserOptions Options { get; }
    public bool IsOpen { get; private set; }
    /// <summary>
    /// TryOpen sets this as soon as a port is tried, so after a failed scan it names the last port
    /// attempted.
    /// </summary>
    public string? Port { get; private set; }
    /// <summary>
    /// The device address found by the probe. It is null whenever the port is closed, and
    /// SendCommand, ReadUid, Reset and block access check it alongside IsOpen.
    /// </summary>
    public int? Address { get; private set; }
    public string? DllVersion { get; private set; }
    public string? Firmware { get; private set; }
    /// <summary>
    /// Message of the last failed scan. A successful TryOpen clears it to null.
    /// </summary>
    public string? LastConnectError { get; private set; }

    /// <summary>
    /// Does nothing when already open or disposed. It also skips the scan if the last one started
    /// less than 5000 ms ago: an attempt at tick 10000 blocks a retry at 13000 but not one at
    /// 15000.
    /// </summary>
    public void Connect()
    {
        lock (_callGate)
        {
            if (_disposed || IsOpen)
            {
                return;
            }

            var now = Environment.TickCount64;
            if (_lastConnectAttempt != 0 && now - _lastConnectAttempt < 5_000)
            {
                return;
            }

            _lastConnectAttempt = now;
            try
            {
                K720Native.EnsureLoaded();
                // Falls back to 9600 baud when the configured rate is zero or negative.
                var baud = (uint)(Options.BaudRate > 0 ? Options.BaudRate : 9600);
                var ports = CandidatePorts();

                // With no candidate ports the error is recorded and nothing is opened.
                if (ports.Count == 0)
                {
                    LastConnectError = "Nenhuma porta serial encontrada neste computador.";
                    _logger.LogWarning("{Error}", LastConnectError);
                    return;
                }

                _logger.LogInformation("Procurando a K750 nas portas {Ports}.", string.Join(", ", ports));
                // Ports are tried in CandidatePorts order and the first that answers wins. TryOpen
                // closes a port that does not answer before the next one is tried.
                foreach (var candidate in ports)
                {
                    // Only address 0 is probed on each port.
                    if (TryOpen(candidate, baud, 0, 0))
                    {
                        return;
                    }
                }

                // Reached only when no port answered, so IsOpen stays false.
                LastConnectError = $"A K750 não respondeu nas portas {string.Join(", ", ports)}.";
                _logger.LogWarning("{Error}", LastConnectError);
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or FileNotFoundException)
            {
                // Only library-loading failures are caught here; any other exception from the scan
                // reaches the caller. The handle is closed so a partly opened port does not stay
                // assigned.
                CloseHandle();
                LastConnectError = ex.Message;
                _logger.LogError(ex, "Não foi possível carregar a DLL da K750.");
            }
        }
    }

    /// <summary>
    /// When the port is closed, returns BadCommOpen with every position zero. Otherwise the code
    /// and the four position values come straight from K720_CheckCardPosition.
    /// </summary>
    public QueryResult Query()
    {
        lock (_callGate)
        {
            if (!IsOpen)
            {
                return new QueryResult(DispenserCodes.BadCommOpen, 0, 0, 0, 0);
            }

            Pace();
            var code = K720Native.K720_CheckCardPosition(
                out var device,
                out var channel,
                out var magazine,
                out var reject);

            return new QueryResult(code, device, channel, magazine, reject);
        }
    }

    /// <summary>
    /// Only the three listed commands are accepted. Anything else returns BadParameter before the
    /// lock is taken or the device is touched.
    /// </summary>
    public int SendCommand(string command)
    {
        if (command is not ("FC8" or "BF" or "BG"))
        {
            return DispenserCodes.BadParameter;
        }

        lock (_callGate)
        {
            if (!IsOpen || Address is null)
            {
                return DispenserCodes.BadCommOpen;
            }

            Pace();
            var record = new StringBuilder(4096);
            // The 4096-character buffer receives the driver's record text, which is discarded;
            // only the return code is passed back.
            return K720Native.K720_SendCmd(_handle, (byte)Address.Value, command, command.Length, record);
        }
    }

    public int Move(byte command)
    {
        lock (_callGate)
        {
            if (!IsOpen)
            {
                return DispenserCodes.BadCommOpen;
            }

            Pace();
            return K720Native.K720_MoveCard(command);
        }
    }

    /// <summary>
    /// Detects a card and then reads its ID. If either native step returns non-zero, it throws
    /// DispenserReadException carrying that code.
    /// </summary>
    public string ReadUid()
    {
        lock (_callGate)
        {
            if (!IsOpen || Address is null)
            {
                throw new DispenserReadException(DispenserCodes.BadCommOpen, "Dispensadora indisponível");
            }

            var record = new StringBuilder(4096);
            Pace();

            var detect = K720Native.K720_S50DetectCard(_handle, (byte)Address.Value, record);
            if (detect != 0)
            {
                _logger.LogWarning("S50DetectCard falhou com código {Code}.", detect);
                throw new DispenserReadException(detect, "Cartão MIFARE não detectado");
            }

            var uid = new byte[8];
            record.Clear();
            Pace();
            var get = K720Native.K720_S50GetCardID(_handle, (byte)Address.Value, uid, record);
            if (get != 0)
            {
                _logger.LogWarning("S50GetCardID falhou com código {Code}.", get);
                throw new DispenserReadException(get, "Falha ao ler o UID");
            }

            // Only the first 4 of the 8 bytes are returned, as uppercase hex: bytes 1A 2B 3C 4D
            // give "1A2B3C4D".
            return Convert.ToHexString(uid, 0, 4);
        }
    }

    /// <summary>
    /// Reads one 16-byte data block after the sector key has been loaded.
    /// </summary>
    public byte[] ReadDataBlock(byte sector, byte block)
    {
        // The read runs inside AccessDataBlock, so it happens under the lock, after the card is
        // detected and its key is loaded. The caller receives a copy of the 16-byte buffer.
        return AccessDataBlock(sector, block, (mac, record) =>
        {
            var data = new byte[16];
            Pace();
            var read = K720Native.K720_S50ReadBlock(_handle, mac, sector, block, data, record);
            if (read != 0)
            {
                throw new DispenserReadException(read, "Falha ao ler o bloco do cartão");
            }

            return data.ToArray();
        });
    }

    /// <summary>
    /// Writes one 16-byte data block after the sector key has been loaded.
    /// </summary>
    public void WriteDataBlock(byte sector, byte block, byte[] data)
    {
        // The length is checked before the lock or any device call, so a wrong-sized array fails
        // without touching the card.
        if (data == null || data.Length != 16)
        {
            throw new DispenserReadException(DispenserCodes.BadParameter, "O bloco precisa ter 16 bytes");
        }

        AccessDataBlock(sector, block, (mac, record) =>
        {
            Pace();
            var written = K720Native.K720_S50WriteBlock(
                _handle, mac, sector, block, data, record);
            if (written != 0)
            {
                throw new DispenserReadException(written, "Falha ao gravar o bloco do cartão");
            }

            // The dummy 0 only fits the generic Func signature; write failures surface as
            // exceptions.
            return 0;
        });
    }

    /// <summary>
    /// Sends the two-character "RS" command to the found address and returns the driver's code.
    /// </summary>
    public int Reset()
    {
        lock (_callGate)
        {
            if (!IsOpen || Address is null)
            {
                return DispenserCodes.BadCommOpen;
            }

            Pace();
            var record = new StringBuilder(4096);
            return K720Native.K720_SendCmd(_handle, (byte)Address.Value, "RS", 2, record);
        }
    }

    /// <summary>
    /// Runs under the lock, so it waits for any call in progress to finish before closing the port.
    /// </summary>
    public void Dispose()
    {
        lock (_callGate)
        {
            _disposed = true;
            CloseHandle();
        }
    }

    /// <summary>Loads the sector key for one data block and runs the action on it.</summary>
    private T AccessDataBlock<T>(byte sector, byte block, Func<byte, StringBuilder, T> action)
    {
        // Every step, including the caller's action, runs under one hold of the lock. No other
        // call can slip between detection, key loading and the block access.
        lock (_callGate)
        {
            if (!IsOpen || Address is null)
            {
                throw new DispenserReadException(DispenserCodes.BadCommOpen, "Dispensadora indisponível");
            }

            // Only sectors 1 to 15 and blocks 0 to 2 pass. For example, sector 0 with any block,
            // or sector 4 with block 3, throws BadParameter before the card is touched.
            if (sector < 1 || sector > 15 || block > 2)
            {
                throw new DispenserReadException(
                    DispenserCodes.BadParameter,
                    "Bloco protegido: setor 0 e a trilha de chaves não são gravados");
            }

            var record = new StringBuilder(4096);
            var mac = (byte)Address.Value;
            Pace();
            record.Clear();
            var detect = K720Native.K720_S50DetectCard(_handle, mac, record);
            if (detect != 0)
            {
                throw new DispenserReadException(detect, "Cartão MIFARE não detectado para gravar ou ler");
            }

            // Both key types are tried, each with the blank factory key.
            byte[] keys = [0x30, 0x31];
            byte[] blankKeyBytes = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
            var loaded = DispenserCodes.BadParameter;
            // Key types are tried in array order, and the action runs after the first load that
            // returns 0. If both fail, the last native code is thrown.
            foreach (var keyType in keys)
            {
                record.Clear();
                Pace();
                loaded = K720Native.K720_S50LoadSecKey(
                    _handle, mac, sector, keyType, blankKeyBytes, record);
                if (loaded == 0)
                {
                    return action(mac, record);
                }
            }

            throw new DispenserReadException(loaded, "O cartão não aceitou a chave de fábrica");
        }
    }

    /// <summary>
    /// Opens the port, probes addresses from firstAddress to lastAddress inclusive and keeps the
    /// first that answers. With no answer, the port is closed and false is returned.
    /// </summary>
    private bool TryOpen(string port, uint baud, int firstAddress, int lastAddress)
    {
        Port = port;
        var handle = K720Native.K720_CommOpenWithBaud(SerialPortName.Normalize(port), baud);
        if (!IsValidHandle(handle))
        {
            _logger.LogInformation("Porta {Port} não abriu.", port);
            return false;
        }

        // Assigned before probing because the native calls below and CloseHandle read the field.
        _handle = handle;
        var record = new StringBuilder(4096);
        byte? mac = null;
        for (var candidate = firstAddress; candidate <= lastAddress; candidate++)
        {
            Pace();
            record.Clear();
            if (K720Native.K720_AutoTestMac(_handle, (byte)candidate, record) == 0)
            {
                mac = (byte)candidate;
                break;
            }
        }

        if (!mac.HasValue)
        {
            CloseHandle();
            _logger.LogInformation("A K750 não respondeu em {Port}.", port);
            return false;
        }

        // The version and firmware reads below are best effort. A failing read keeps the previous
        // DllVersion or Firmware value and does not stop the open.
        Address = mac.Value;
        var version = new StringBuilder(128);
        Pace();
        if (K720Native.K720_GetSysVersion(_handle, version) == 0)
        {
            DllVersion = version.ToString().Trim();
        }

        var rawFirmware = new byte[20];
        record.Clear();
        Pace();
        if (K720Native.K720_GetVersion(_handle, mac.Value, rawFirmware, record) == 0)
        {
            // The 20-byte buffer is decoded as ASCII, with leading and trailing NULs, spaces and
            // line breaks trimmed.
            Firmware = Encoding.ASCII.GetString(rawFirmware).Trim('\0', ' ', '\r', '\n');
        }

        // Set only after the probe and version reads, so threads waiting on the lock see a fully
        // prepared transport.
        IsOpen = true;
        LastConnectError = null;
        _logger.LogInformation(
            "K750 pronta em {Port}, endereço {Address}, DLL {DllVersion}, firmware {Firmware}.",
            port,
            mac.Value,
            DllVersion,
            Firmware);
        return true;
    }

    /// <summary>
    /// The configured port comes first, then the registry ports. Names are trimmed, blanks skipped
    /// and duplicates dropped case-insensitively: with Options.Port "com3" and registry COM1 and
    /// COM3, the result is com3 then COM1.
    /// </summary>
    private List<string> CandidatePorts()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ports = new List<string>();
        void add(string? name)
        {
            var value = (name ?? string.Empty).Trim();
            if (value.Length == 0 || !seen.Add(value))
            {
                return;
            }

            ports.Add(value);
        }

        add(Options.Port);
        foreach (var port in ListSerialPorts())
        {
            add(port);

        }

        return ports;
    }

    /// <summary>
    /// Reads port names from the SERIALCOMM registry map. A missing key or an error yields whatever
    /// was collected so far, and that list is still sorted by port number.
    /// </summary>
    private List<string> ListSerialPorts()
    {
        var ports = new List<string>();
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key is null)
            {
                return ports;
            }

            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is string value)
                {
                    ports.Add(value.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Não foi possível listar as portas seriais.");
        }

        ports.Sort((a, b) => SerialNumber(a).CompareTo(SerialNumber(b)));
        return ports;
    }

    /// <summary>
    /// Numeric sort key: "COM2" gives 2 and "COM10" gives 10, so COM2 sorts before COM10. Names not
    /// of the COMn form get int.MaxValue and sort last.
    /// </summary>
    private static int SerialNumber(string port)
    {
        return port.StartsWith("COM", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(port[3..], out var number)
            ? number
            : int.MaxValue;
    }

    /// <summary>
    /// Close failures are only logged. The state is reset whether or not the close succeeded, so
    /// IsOpen and Address never outlive the handle.
    /// </summary>
    private void CloseHandle()
    {
        if (_handle != IntPtr.Zero)
        {
            try
            {
                K720Native.K720_CommClose(_handle);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Falha ao fechar a porta da K750.");
            }
        }

        _handle = IntPtr.Zero;
        IsOpen = false;
        Address = null;
    }

    /// <summary>
    /// Sleeps so consecutive device calls are at least 300 ms apart: if the last call was at tick
    /// 1000 and now is 1120, it sleeps 180 ms. Every caller already holds the lock.
    /// </summary>
    private void Pace()
    {
        var elapsed = Environment.TickCount64 - _lastCall;
        if (_lastCall != 0 && elapsed < 300)
        {
            Thread.Sleep((int)(300 - elapsed));
        }

        // Stamped after any sleep, which is the moment the native call is about to start.
        _lastCall = Environment.TickCount64;
    }

    /// <summary>
    /// Both zero and negative handle values count as a failed open.
    /// </summary>
    private static bool IsValidHandle(IntPtr handle)
    {
        return handle != IntPtr.Zero && handle.ToInt64() > 0;
    }
}
