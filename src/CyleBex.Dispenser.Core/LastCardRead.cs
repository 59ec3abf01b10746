namespace CyleBex.Dispenser;

/// <summary>
/// Leitura de cartão observada na última conexão.
/// </summary>
public sealed record LastCardRead(string Uid, string? Text);
