/*
 * Validates a listen URL and throws InvalidOperationException unless it is an absolute http URL
 * with host exactly 127.0.0.1.
 */
namespace CyleBex.Dispenser;

public static class ListenAddressGuard
{
    public static void EnsureLoopback(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("ListenUrl inválida. Use http://127.0.0.1:5088.");
        }

        if (!string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("O servico local aceita somente HTTP em 127.0.0.1.");

        // The host is compared as a literal string, so "localhost" is rejected.
        if (!string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("ListenUrl precisa ser 127.0.0.1. A dispensadora não abre porta na rede.");

        // With no explicit port, Uri reports http's default of 80.
        var port = uri.Port;
        if (port is < 1 or > 65535)
            throw new InvalidOperationException("Porta de escuta inválida.");
    }
}
