/*
 * Starts the host with dotnet and --run, passing its listen URL, serial port and data home through
 * environment variables, then waits for /health before reading the token the host uses. Get and
 * Post send authorised JSON requests and assert the status code. Dispose stops the process and
 * deletes the temporary data home. The token, log and backups are read from the machine-wide data
 * folder, which every instance shares.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace CyleBex.Dispenser.Tests;

/// <summary>
/// The built program, started with --run on a free 127.0.0.1 port, with its install folder under
/// a fresh XDG_DATA_HOME. Its token, log and backups live where the program keeps them.
/// </summary>
public sealed class ServiceProcess : IDisposable
{
    /// <summary>
    /// Read from the assembly metadata entry keyed HostDirectory. Single throws during type
    /// initialisation if the entry is missing or repeated.
    /// </summary>
    public static readonly string HostDirectory = typeof(ServiceProcess).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HostDirectory").Value!;

    /// <summary>
    /// The same path that TokenStore.Load builds, so the token file read in the constructor is the
    /// one the host checks against.
    /// </summary>
    public static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleBex", "Dispenser");

    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private readonly string _dataHome;

    public ServiceProcess(string? port = "COM3")
    {
        // Binding to port 0 lets the OS pick a free port, which is then released for the host to
        // listen on.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        }

        _dataHome = Directory.CreateTempSubdirectory("cylebex-").FullName;
        InstallDirectory = Path.Combine(_dataHome, "CyleBex", "Dispenser");
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = HostDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(HostDirectory, "CyleBex.Dispenser.dll"));
        info.ArgumentList.Add("--run");
        // The double underscore maps to the Dispenser:ListenUrl configuration key. The trailing
        // slash that Uri.ToString adds is trimmed off.
        info.Environment["Dispenser__ListenUrl"] = BaseAddress.ToString().TrimEnd('/');
        info.Environment["Dispenser__Port"] = port ?? "";
        info.Environment["XDG_DATA_HOME"] = _dataHome;
        _process = Process.Start(info)!;
        // Both streams are appended under a lock because the handlers run on pool threads. The
        // collected text is used only in the WaitForHealth failure message.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        Client = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromMinutes(3) };
        WaitForHealth();
        // Read only after /health answers, because TokenStore.Load writes a new token at start-up
        // when the file is missing or empty.
        Token = File.ReadAllText(Path.Combine(DataDirectory, "api-token.txt")).Trim();
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    public Uri BaseAddress { get; }
    public string InstallDirectory { get; }
    public string Token { get; }

    /// <summary>Sends the token on every call.</summary>
    public HttpClient Client { get; }

    public bool HasExited => _process.HasExited;

    public Task<JsonElement> Get(string path, HttpStatusCode expected = HttpStatusCode.OK) =>
        Send(HttpMethod.Get, path, null, expected);

    /// <summary>
    /// A null body becomes an empty JSON object, so every POST carries a JSON body; Get sends none.
    /// </summary>
    public Task<JsonElement> Post(string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK) =>
        Send(HttpMethod.Post, path, body ?? new { }, expected);

    private async Task<JsonElement> Send(HttpMethod method, string path, object? body, HttpStatusCode expected)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The failure message includes the method, path, status and body. The body must be JSON,
        // or Parse throws.
        Assert.True(response.StatusCode == expected, $"{method} {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    private void WaitForHealth()
    {
        using var probe = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(2) };
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Probes every 200 ms for up to 60 seconds, with a 2-second timeout per probe, and stops
        // early if the process has exited.
        while (DateTime.UtcNow < deadline && !_process.HasExited)
        {
            try
            {
                // .Result wraps connection failures and timeouts in AggregateException, which the
                // catch swallows so polling continues.
                if (probe.GetAsync("/health").Result.IsSuccessStatusCode)
                    return;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(200);
        }
        // Stops the process and removes the temp folder before throwing, because when the
        // constructor throws, the caller's using never calls Dispose.
        Dispose();
        lock (_output) throw new InvalidOperationException("The program did not answer /health:\n" + _output);
    }

    public void Dispose()
    {
        // Kills the process tree only if it is still running. WaitForExit also covers a process
        // that has already exited after /api/shutdown.
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        Client.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }
}
