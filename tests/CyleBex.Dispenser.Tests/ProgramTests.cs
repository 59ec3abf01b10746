/*
 * End-to-end tests that launch the host process through ServiceProcess for each test and exercise
 * its HTTP API, its pages, and its log and backup files. Each test's using statement kills the
 * process and removes its temporary data home. The token, log and card backups, however, sit in
 * the machine-wide data folder shared by every run. Several tests depend on card state carried
 * between calls within one process, such as a card that is dispensed, captured and drawn again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace CyleBex.Dispenser.Tests;

/// <summary>
/// Each test starts the built program with --run against the K720 stand-in and calls its HTTP
/// API. Tests in one class run one at a time.
/// </summary>
public sealed class ProgramTests
{
    private const string TestMessage = "Bem vindo ao Hotel Teste CyleBex";

    private static string? Channel(JsonElement result) => result.GetProperty("status").GetProperty("channel").GetString();

    private static string? Text(JsonElement result, string name) => result.GetProperty(name).GetString();

    [Fact]
    public async Task Starts_without_a_port_and_guards_the_api_with_the_token()
    {
        // With port null the program receives an empty Dispenser__Port and still starts.
        // /api/status then answers 503 with code NotConnected.
        using var service = new ServiceProcess(port: null);
        using var plain = new HttpClient { BaseAddress = service.BaseAddress };

        // /health is an open route, so the plain client without a token gets this exact JSON body.
        Assert.Equal("{\"ok\":true,\"service\":\"cylebex-dispenser\"}", await plain.GetStringAsync("/health"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await plain.GetAsync("/api/status")).StatusCode);
        // Appending one character changes the byte length, so the fixed-time comparison in
        // TokenMiddleware fails even though the header starts with the right token.
        plain.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", service.Token + "0");
        var wrong = await plain.GetAsync("/api/status");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("Unauthorized", JsonDocument.Parse(await wrong.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());

        // service.Get sends the correct token, so this 503 comes from the API itself rather than
        // from the middleware.
        var status = await service.Get("/api/status", HttpStatusCode.ServiceUnavailable);
        Assert.Equal("NotConnected", Text(status, "code"));
    }

    [Fact]
    public async Task Reports_the_dispenser_on_the_configured_port()
    {
        using var service = new ServiceProcess();

        var k750 = await service.Get("/api/k750");
        Assert.True(k750.GetProperty("usbPresente").GetBoolean());
        Assert.Equal("COM3", Text(k750, "port"));
        Assert.Equal("enough", Text(k750, "magazine"));

        var status = (await service.Get("/api/status")).GetProperty("status");
        Assert.Equal("empty", Text(status, "channel"));
        Assert.Equal("enough", Text(status, "magazine"));
        Assert.True(status.GetProperty("canDispense").GetBoolean());
    }

    [Fact]
    public async Task Dispenses_a_key_card_and_logs_it()
    {
        using var service = new ServiceProcess();

        var result = await service.Post("/api/dispense", new { room = "101" });
        Assert.Equal("CS|101", Text(result, "written"));
        var uid = Text(result, "uid");
        Assert.Matches("^[0-9A-F]{8}$", uid);
        Assert.Equal("atMouth", Channel(result));
        // The log is tab-separated and lives in the shared data folder. Last() only returns this
        // dispense's line because tests in this class run one at a time.
        var line = File.ReadLines(Path.Combine(ServiceProcess.DataDirectory, "dispenser.log")).Last();
        Assert.Contains($"\tdispense\troom=101\tuid={uid}\tok=true", line);

        var refused = await service.Post("/api/dispense", new { room = "1.0" }, HttpStatusCode.BadRequest);
        Assert.Equal("BadRequest", Text(refused, "code"));
    }

    [Fact]
    public async Task Captures_a_returned_card_of_this_stay_and_hands_back_one_of_another()
    {
        using var service = new ServiceProcess();

        var dispensed = await service.Post("/api/dispense", new { room = "101" });
        // The guest takes the card from the mouth, then hands it back when the front opens.
        for (var poll = 0; poll < 5 && Channel(await service.Get("/api/status")) != "empty"; poll++) { }
        var captured = await service.Post("/api/capture", new { rooms = new[] { "101" } });
        Assert.Equal("101", Text(captured, "room"));
        Assert.Equal(Text(dispensed, "uid"), Text(captured, "uid"));
        Assert.Equal("empty", Channel(captured));

        // The same card is the magazine's top card again, and it carries no key now.
        var drawn = await service.Post("/api/dispense");
        Assert.Equal(Text(dispensed, "uid"), Text(drawn, "uid"));
        var blank = await service.Post("/api/capture", new { rooms = new[] { "101" } }, HttpStatusCode.Conflict);
        Assert.Equal("NotHotelKey", Text(blank, "code"));
        await service.Post("/api/return");

        await service.Post("/api/dispense", new { room = "102" });
        // A card keyed for room 102, offered against stay 101, is refused with WrongStay and stays
        // at the mouth. That lets the next capture, with room 102 and hold, take the same card.
        var other = await service.Post("/api/capture", new { rooms = new[] { "101" } }, HttpStatusCode.Conflict);
        Assert.Equal("WrongStay", Text(other, "code"));
        Assert.Equal("atMouth", Channel(other));
        var again = await service.Post("/api/capture", new { rooms = new[] { "102" }, hold = true });
        Assert.Equal("CS|102", Text(again, "written"));
    }

    [Fact]
    public async Task Holds_a_captured_card_then_reads_and_commits_it()
    {
        using var service = new ServiceProcess();

        await service.Post("/api/dispense", new { room = "101" });
        // With hold the card stays at the reader until /api/capture/commit, which empties the
        // channel. /api/read reads that held card in between.
        var held = await service.Post("/api/capture", new { rooms = new[] { "101" }, hold = true });
        Assert.Equal("Held", Text(held, "code"));
        Assert.Equal("atReader", Channel(held));

        var read = await service.Post("/api/read");
        Assert.Equal("101", Text(read, "room"));

        var committed = await service.Post("/api/capture/commit");
        Assert.Equal("CS|101", Text(committed, "written"));
        Assert.Equal("empty", Channel(committed));
    }

    [Fact]
    public async Task Ejects_returns_and_rejects_the_card_in_the_channel()
    {
        using var service = new ServiceProcess();

        await service.Post("/api/dispense");
        Assert.Equal("atMouth", Channel(await service.Post("/api/eject")));
        Assert.Equal("empty", Channel(await service.Post("/api/return")));
        await service.Post("/api/dispense");
        Assert.Equal("empty", Channel(await service.Post("/api/reject")));

        // With the channel empty, each of the three moves answers 409 HaveNoCard.
        foreach (var move in new[] { "/api/eject", "/api/return", "/api/reject" })
            Assert.Equal("HaveNoCard", Text(await service.Post(move, null, HttpStatusCode.Conflict), "code"));
    }

    [Fact]
    public async Task Resets_the_dispenser()
    {
        using var service = new ServiceProcess();

        Assert.True((await service.Post("/api/reset")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Writes_the_test_message_and_restores_the_backed_up_card()
    {
        using var service = new ServiceProcess();

        var result = await service.Post("/api/card/test-message");
        Assert.Equal(TestMessage, Text(result, "readBack"));
        Assert.True(result.GetProperty("restored").GetBoolean());

        // The backup file is named after the card UID under card-backups. Each stored block is 32
        // hex zeros, that is, sixteen zero bytes.
        var backup = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(ServiceProcess.DataDirectory, "card-backups", Text(result, "uid") + ".json"))).RootElement;
        Assert.Equal(1, backup.GetProperty("sector").GetInt32());
        Assert.All(backup.GetProperty("blocks").EnumerateArray(), block => Assert.Equal(new string('0', 32), Text(block, "data")));
    }

    [Fact]
    public async Task Films_the_card_test_through_every_step_in_the_panel_order()
    {
        using var service = new ServiceProcess();
        // The steps in the order the panel shows them. A step name outside this array gets index
        // -1 from Array.IndexOf.
        string[] order = ["writing", "eject", "remove", "external", "restore", "store", "done"];

        var start = await service.Post("/api/card/film/start");
        Assert.Equal(TestMessage, Text(start, "detail"));
        var seen = new List<string> { Text(start, "step")! };
        var film = start;
        // Polls every 100 ms while phase is running, for at most 1200 polls (about two minutes).
        // seen records a step only when it differs from the last one recorded.
        for (var poll = 0; poll < 1200 && Text(film, "phase") == "running"; poll++)
        {
            await Task.Delay(100);
            film = await service.Get("/api/card/film");
            if (seen[^1] != Text(film, "step"))
                seen.Add(Text(film, "step")!);
        }

        Assert.Equal("done", Text(film, "phase"));
        // Sorting by panel order must leave seen unchanged: steps missed between polls are
        // allowed, but none may appear out of order. Because unknown names sort as -1, an unknown
        // step seen after a known one fails this check.
        Assert.Equal(seen.OrderBy(step => Array.IndexOf(order, step)), seen);
        Assert.Equal(TestMessage, Text(film, "readBack"));
        Assert.True(film.GetProperty("restored").GetBoolean());

        // last-read returns the card read during the film, matched here by UID and text.
        var last = await service.Get("/api/card/last-read");
        Assert.Equal(Text(film, "uid"), Text(last, "uid"));
        Assert.Equal(TestMessage, Text(last, "text"));
    }

    [Fact]
    public async Task Serves_both_pages_without_a_token_with_the_token_inside()
    {
        using var service = new ServiceProcess();
        using var plain = new HttpClient { BaseAddress = service.BaseAddress };

        foreach (var page in new[] { "/painel", "/leitura" })
        {
            var response = await plain.GetAsync(page);
            Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
            // Both pages are open routes in TokenMiddleware and embed the same token that
            // ServiceProcess read from the token file.
            Assert.Contains($"const token = \"{service.Token}\";", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task Answers_cors_preflights_only_for_the_totem_origin()
    {
        using var service = new ServiceProcess();
        using var plain = new HttpClient { BaseAddress = service.BaseAddress };

        // Sends a bare OPTIONS request carrying only an Origin header and no token.
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            using var request = new HttpRequestMessage(HttpMethod.Options, "/api/dispense");
            request.Headers.Add("Origin", origin);
            return await plain.SendAsync(request);
        }

        var allowed = await Preflight("https://totem.vendor.example");
        Assert.Equal(HttpStatusCode.NoContent, allowed.StatusCode);
        Assert.Equal("https://totem.vendor.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", allowed.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        // An origin that merely begins with the allowed one still gets 204. TotemOrigin.IsAllowed
        // compares whole strings, so no Access-Control-Allow-Origin header is sent.
        var other = await Preflight("https://totem.vendor.example.evil");
        Assert.Equal(HttpStatusCode.NoContent, other.StatusCode);
        Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task Reports_the_installed_version_and_a_pending_update()
    {
        using var service = new ServiceProcess();
        // InstallDirectory lies under this instance's XDG_DATA_HOME. Copying the host DLL there as
        // the installed exe gives /api/version a file whose FileVersion the test can compare.
        Directory.CreateDirectory(service.InstallDirectory);
        var installed = Path.Combine(service.InstallDirectory, "CyleBex.Dispenser.exe");
        File.Copy(Path.Combine(ServiceProcess.HostDirectory, "CyleBex.Dispenser.dll"), installed);

        var version = await service.Get("/api/version");
        Assert.Equal(FileVersionInfo.GetVersionInfo(installed).FileVersion, Text(version, "version"));
        Assert.False(version.GetProperty("pending").GetBoolean());

        // A ".new" copy beside the installed exe is what turns pending to true.
        File.Copy(installed, installed + ".new");
        Assert.True((await service.Get("/api/version")).GetProperty("pending").GetBoolean());
    }

    [Fact]
    public async Task Shuts_down_on_request()
    {
        using var service = new ServiceProcess();

        await service.Post("/api/shutdown");
        // Waits up to 100 polls of 100 ms (ten seconds) for the process to exit on its own;
        // Dispose then only has to wait.
        for (var wait = 0; wait < 100 && !service.HasExited; wait++)
            await Task.Delay(100);
        Assert.True(service.HasExited);
    }
}
