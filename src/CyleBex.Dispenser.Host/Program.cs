/*
 * Builds and runs the dispenser HTTP API as a Windows service on a configured listen URL, after an
 * install check on the command-line arguments decides whether the host should start at all. The
 * transport, backup, last-read store, dispenser service, token store and audit log are registered
 * as singletons, and a hosted startup service is added. Requests pass through the exception
 * handler, then a CORS and preflight step, then the token middleware, and only then reach the
 * mapped endpoints.
 */
using CyleBex.Dispenser;
using CyleBex.Dispenser.Host;
using Microsoft.AspNetCore.Diagnostics;

internal class Program
{
    private static void Main(string[] args)
    {
        // When ShouldRunHost returns false, Main exits before any host is built or bound.
        if (!DispenserInstall.ShouldRunHost(args))
        {
            return;
        }

        var builder = WebApplication.CreateBuilder(args);

        builder.Host.UseWindowsService(options =>
        {
            options.ServiceName = "CyleBexDispenser";
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", Microsoft.Extensions.Logging.LogLevel.Warning);
        builder.Services.Configure<DispenserOptions>(builder.Configuration.GetSection("Dispenser"));

        var listenUrl = builder.Configuration["Dispenser:ListenUrl"] ?? "http://127.0.0.1:5088";
        ListenAddressGuard.EnsureLoopback(listenUrl);
        builder.WebHost.UseUrls(listenUrl);

        builder.Services.AddSingleton<K720Transport>();
        // The interface resolves to the same K720Transport instance, so consumers of either type
        // share one transport.
        builder.Services.AddSingleton<IDispenserTransport>(provider => provider.GetRequiredService<K720Transport>());
        builder.Services.AddSingleton<ICardBackup, CardBackupFile>();
        builder.Services.AddSingleton<ILastRead, LastReadStore>();
        builder.Services.AddSingleton<DispenserService>();
        // TokenStore.Load runs once here while services are registered, and that single loaded
        // instance is reused.
        builder.Services.AddSingleton(TokenStore.Load());
        builder.Services.AddSingleton<AuditLog>();
        builder.Services.AddHostedService<DispenserStartup>();

        var app = builder.Build();

        // Any unhandled exception is logged and answered with a fixed 500 JSON body, so the
        // exception details are not sent to the client.
        app.UseExceptionHandler(handler => handler.Run(async context =>
        {
            var logger = context.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Dispenser");
            var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
            if (error is not null)
            {
                logger.LogError(error, "Falha nao tratada na API da dispensadora.");
            }

            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new { ok = false, error = "Falha interna da dispensadora", code = "Internal" });
        }));

        app.Use(async (context, next) =>
        {
            var origin = context.Request.Headers.Origin.ToString();
            if (TotemOrigin.IsAllowed(origin))
            {
                // Exact echo only: never "*", so other origins get no CORS
                // headers and the browser cannot read any response from them.
                context.Response.Headers["Access-Control-Allow-Origin"] = origin;
                // Vary: Origin stops caches from reusing a response that echoes one origin for a
                // request from another.
                context.Response.Headers["Vary"] = "Origin";
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Accept";
                // This header lets browsers that apply Private Network Access checks allow an
                // allowed page to call this local address.
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }

            // Every OPTIONS request ends here with 204 before the token middleware and endpoints,
            // whether or not its origin was allowed.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }

            await next();
        });

        app.UseMiddleware<TokenMiddleware>();
        app.MapDispenserEndpoints();
        app.Run();
    }
}
