using System.Security.Cryptography;

namespace CyleBex.Dispenser.Host;

/// <summary>Token da API local e o arquivo de onde ele veio.</summary>
public sealed record ApiToken(string Value, string Source);

/// <summary>
/// Guarda o token em api-token.txt, na mesma pasta do log; um arquivo ausente ou vazio ganha um
/// token novo.
/// </summary>
public static class TokenStore
{
    public static ApiToken Load()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyleBex", "Dispenser");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "api-token.txt");

        var value = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (value.Length == 0)
        {
            value = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(path, value);
        }

        return new ApiToken(value, path);
    }
}
