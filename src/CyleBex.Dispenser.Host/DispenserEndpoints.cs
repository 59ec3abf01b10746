/*
 * Maps the dispenser's local HTTP routes onto DispenserService and turns each service result into
 * a JSON response. Most machine routes hand their service call to Finish, which awaits it and
 * writes the OperationResult to the AuditLog; ToHttp then picks the HTTP status from that result.
 * The test-message route and the informational routes call the service directly without Finish.
 * Capture and dispense bodies are trimmed and checked by IsRoom first, so a bad room gets a 400
 * before the service or the audit log is reached.
 */
namespace CyleBex.Dispenser.Host;

/// <summary>
/// Rotas HTTP locais do dispenser.
/// Rotas: /health /api/version /api/shutdown /api/k750 /painel /leitura
/// /api/card/last-read /api/card/film /api/card/film/start /api/status
/// /api/capture /api/capture/commit /api/dispense /api/read /api/eject
/// /api/return /api/reject /api/reset /api/card/test-message
///
/// Toda operação na máquina é gravada no AuditLog.
/// </summary>
public static class DispenserEndpoints
{
    public static void MapDispenserEndpoints(this WebApplication app)
    {
        app.MapGet("/health", () =>
            Results.Json(new { ok = true, service = "cylebex-dispenser" }));

        // The pending flag only reports whether a file exists at DispenserUpdate.PendingExe.
        app.MapGet("/api/version", () => Results.Json(new
        {
            ok = true,
            version = DispenserUpdate.VersaoLocal().ToString(),
            pending = File.Exists(DispenserUpdate.PendingExe),
        }));

        // Encerra o serviço pela API
        app.MapPost("/api/shutdown", (IHostApplicationLifetime lifetime) =>
        {
            // StopApplication only signals the host to stop, so this handler still returns its
            // JSON reply.
            lifetime.StopApplication();
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/k750", async (DispenserService service, CancellationToken cancellationToken) =>
        {
            var presente = await service.K750PresentAsync(cancellationToken);
            string? magazine = null;
            // The status query runs only when the device is present. If it is absent, or
            // StatusAsync returns no Status, magazine is sent as null.
            if (presente.Present)
            {
                magazine = (await service.StatusAsync(cancellationToken)).Status?.Magazine;
            }
            return Results.Json(new
            {
                ok = true,
                usbPresente = presente.Present,
                port = presente.Port,
                magazine,
            });
        });

        // Painel do operador, com o token embutido na página
        app.MapGet("/painel", (ApiToken token) =>
            Results.Content(OperatorPanel.Html(token.Value), "text/html; charset=utf-8"));

        // Página de leitura, com o token embutido na página
        app.MapGet("/leitura", (ApiToken token) =>
            Results.Content(ReadoutPage.Html(token.Value), "text/html; charset=utf-8"));

        // Última leitura gravada; 204 se não houver
        app.MapGet("/api/card/last-read", (ILastRead lastRead) =>
        {
            // When nothing is saved, the route answers 204 with no body instead of a JSON null.
            var saved = lastRead.Load();
            return saved is null ? Results.NoContent() : Results.Json(saved);
        });

        // Estado do filme e início do filme
        app.MapGet("/api/card/film", (DispenserService service) => Results.Json(service.FilmStatus()));
        app.MapPost("/api/card/film/start", (DispenserService service) => Results.Json(service.StartFilm()));

        app.MapGet("/api/status", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.StatusAsync(cancellationToken), audit)));

        app.MapPost("/api/capture", async (CaptureRequest? body, DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
        {
            // Room e Rooms somam-se na lista de quartos aceitos
            var requested = new List<string>();
            // Room goes into the list first, then every non-blank entry of Rooms, all trimmed.
            // Duplicates are kept. For example, Room " 101 " and Rooms ["102", " "] give ["101",
            // "102"].
            if (!string.IsNullOrWhiteSpace(body?.Room))
            {
                requested.Add(body!.Room!.Trim());
            }
            if (body?.Rooms is not null)
            {
                foreach (var room in body.Rooms)
                {
                    if (!string.IsNullOrWhiteSpace(room))
                    {
                        requested.Add(room.Trim());
                    }
                }
            }

            // Every room is checked before the service is called. One invalid entry rejects the
            // whole request with 400, and nothing is written to the audit log.
            foreach (var room in requested)
            {
                if (!IsRoom(room))
                {
                    return Results.Json(OperationResult.Fail("capture", "BadRequest", "Quarto inválido"), statusCode: 400);
                }
            }

            // An empty list becomes a null expectedRooms. Hold is false when the body or its Hold
            // field is missing.
            return ToHttp(await Finish(service.CaptureAsync(
                cancellationToken: cancellationToken,
                expectedRooms: requested.Count == 0 ? null : requested,
                expectedGuest: body?.Guest,
                hold: body?.Hold ?? false), audit));
        });

        app.MapPost("/api/capture/commit", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.CommitCaptureAsync(cancellationToken), audit)));

        app.MapPost("/api/dispense", async (DispenseRequest? body, DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
        {
            var room = body?.Room?.Trim();
            // A missing, empty or all-whitespace room trims to empty and is passed on as null.
            // Only a non-empty room goes through IsRoom.
            if (!string.IsNullOrEmpty(room) && !IsRoom(room))
            {
                return Results.Json(OperationResult.Fail("dispense", "BadRequest", "Quarto inválido"), statusCode: 400);
            }

            return ToHttp(await Finish(service.DispenseAsync(string.IsNullOrEmpty(room) ? null : room, cancellationToken, body?.Guest), audit));
        });

        app.MapPost("/api/read", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.ReadAsync(cancellationToken), audit)));

        app.MapPost("/api/eject", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.EjectAsync(cancellationToken), audit)));

        app.MapPost("/api/return", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.ReturnAsync(cancellationToken), audit)));

        app.MapPost("/api/reject", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.RejectAsync(cancellationToken), audit)));

        app.MapPost("/api/reset", async (DispenserService service, AuditLog audit, CancellationToken cancellationToken) =>
            ToHttp(await Finish(service.ResetAsync(cancellationToken), audit)));

        app.MapPost("/api/card/test-message", async (DispenserService service, CancellationToken cancellationToken) =>
        {
            var result = await service.TestMessageAsync(cancellationToken);
            // This follows the same 503 rule as ToHttp, but BadRequest maps to 409 here rather
            // than 400. The result is not written to the audit log.
            int status = result.Ok ? 200 : result.Code is "NotConnected" or "BadCommOpen" ? 503 : 409;
            return Results.Json(result, statusCode: status);
        });
    }

    private static async Task<OperationResult> Finish(Task<OperationResult> call, AuditLog audit)
    {
        // The audit write happens only after the call completes. If the awaited task throws,
        // nothing is logged and the exception propagates.
        var result = await call;
        audit.Write(result);
        return result;
    }

    private static IResult ToHttp(OperationResult result)
    {
        if (result.Ok)
        {
            return Results.Json(result);
        }

        // Any failure code not listed maps to 409. For example, NotConnected gives 503, BadRequest
        // gives 400, and any other code gives 409.
        int status = result.Code switch
        {
            "NotConnected" or "BadCommOpen" => 503,
            "BadRequest" => 400,
            _ => 409,
        };
        return Results.Json(result, statusCode: status);
    }

    // Alfanumérico ASCII, espaço e hífen; de 1 a 16 caracteres.
    private static bool IsRoom(string room)
    {
        // The length check runs first, and each character is then tested. "A-12 B" passes, "12_A"
        // fails on the underscore, and a 17-character name fails on length. Accented letters are
        // rejected because only ASCII letters and digits are allowed.
        if (room.Length is < 1 or > 16)
        {
            return false;
        }

        foreach (var c in room)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != ' ' && c != '-')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Both fields are nullable, so a missing JSON field binds as null and the handler decides what
    /// that means.
    /// </summary>
    private sealed record DispenseRequest(string? Room, string? Guest);

    /// <summary>
    /// Hold is nullable so that an absent value can default to false in the capture handler.
    /// </summary>
    private sealed record CaptureRequest(string? Room, string[]? Rooms, string? Guest, bool? Hold);
}
