using System.Security.Cryptography;
using System.Text;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Exige "Authorization: Bearer &lt;token&gt;" em toda rota, menos /health e as duas páginas, que
/// já levam o token dentro delas.
/// </summary>
public sealed class TokenMiddleware
{
    private static readonly string[] RotasAbertas = ["/health", "/painel", "/leitura"];

    private readonly RequestDelegate _next;
    private readonly byte[] _token;

    public TokenMiddleware(RequestDelegate next, ApiToken token)
    {
        _next = next;
        _token = Encoding.UTF8.GetBytes(token.Value);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        if (RotasAbertas.Any(rota => path.Equals(rota)) || TokenConfere(context.Request.Headers.Authorization.ToString()))
        {
            await _next(context);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { ok = false, error = "Token inválido", code = "Unauthorized" });
    }

    private bool TokenConfere(string header)
    {
        const string prefixo = "Bearer ";
        if (!header.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Comparação em tempo fixo, para o tempo da resposta não revelar o token.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header[prefixo.Length..].Trim()), _token);
    }
}
