using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using CyleBex.Dispenser.Host.Native;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Encontra em qual porta COM a K750 está e grava a resposta para as próximas vezes.
/// </summary>
internal static class K750PortSearch
{
    // Percorre as portas conhecidas pelo Windows, em ordem numérica, e devolve a primeira em que a
    // K750 responde no endereço 0.
    public static string? Procurar()
    {
        // Without the DLL no port can be probed, so the search gives up and returns null.
        try
        {
            K720Native.EnsureLoaded();
        }
        catch (Exception)
        {
            return null;
        }

        foreach (var porta in Portas())
        {
            var handle = K720Native.K720_CommOpenWithBaud(SerialPortName.Normalize(porta), 9600);
            // Same validity rule as the transport: zero or negative means the port did not open.
            if (handle == IntPtr.Zero || handle.ToInt64() <= 0)
            {
                continue;
            }

            try
            {
                var record = new StringBuilder(256);
                // Mesma sonda que o transporte usa ao abrir a porta.
                if (K720Native.K720_AutoTestMac(handle, 0, record) == 0)
                {
                    return porta;
                }
            }
            catch (Exception)
            {
                // A driver exception stops the whole search instead of moving on; the finally
                // still closes the handle.
                return null;
            }
            finally
            {
                try { K720Native.K720_CommClose(handle); } catch (Exception) { }
            }

            // Pause between ports, the same 300 ms spacing the transport keeps between calls.
            System.Threading.Thread.Sleep(300);
        }

        return null;
    }

    /// <summary>
    /// Grava a porta no arquivo de configuração indicado, deixando intocado o resto do arquivo.
    /// </summary>
    public static void Gravar(string caminho, string porta)
    {
        try
        {
            // Only an existing file is changed; a missing file or a root that is not a JSON object
            // is left alone.
            if (!File.Exists(caminho))
            {
                return;
            }

            var raiz = JsonNode.Parse(File.ReadAllText(caminho)) as JsonObject;
            if (raiz is null)
            {
                return;
            }

            var dispenser = raiz["Dispenser"] as JsonObject;
            if (dispenser is null)
            {
                dispenser = new JsonObject();
                raiz["Dispenser"] = dispenser;
            }

            // Skips rewriting when the port is already stored (case-insensitive), avoiding
            // needless writes.
            if (string.Equals(dispenser["Port"]?.ToString(), porta, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            dispenser["Port"] = porta;
            // The whole file is rewritten indented, so the original formatting and comments are
            // not kept. Any error is swallowed.
            File.WriteAllText(caminho, raiz.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Os nomes que o Windows conhece, sem abrir nenhum.
    /// </summary>
    private static List<string> Portas()
    {
        var lista = new List<string>();
        try
        {
            using var chave = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (chave is null)
            {
                return lista;
            }

            foreach (var nome in chave.GetValueNames())
            {
                if (chave.GetValue(nome) is string valor && valor.Trim().Length > 0)
                {
                    lista.Add(valor.Trim());
                }
            }
        }
        catch (Exception)
        {
            return lista;
        }

        lista.Sort(Comparar);
        return lista;
    }

    private static int Comparar(string a, string b)
    {
        return Numero(a).CompareTo(Numero(b));
    }

    private static int Numero(string porta)
    {
        return porta.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(porta[3..], out var numero)
            ? numero
            : int.MaxValue;
    }
}
