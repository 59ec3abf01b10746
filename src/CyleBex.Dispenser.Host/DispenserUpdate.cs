using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyleBex.Dispenser.Host;

internal static class DispenserUpdate
{
    /// <summary>Manifestos publicados no site, em ordem: www → totem → loopback (dev, só no build Debug).</summary>
    public static readonly string[] ManifestosDoSite =
    [
        "https://www.vendor.example/downloads/CyleBex.Dispenser.version.json",
        "https://totem.vendor.example/downloads/CyleBex.Dispenser.version.json",
#if DEBUG
        "http://127.0.0.1/cylebex/downloads/CyleBex.Dispenser.version.json",
        "http://localhost/cylebex/downloads/CyleBex.Dispenser.version.json",
#endif
    ];

    public sealed class Manifesto
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "0.0.0.0";

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("file")]
        public string File { get; set; } = "CyleBex.Dispenser.exe";

        /// <summary>Qual URL entregou este manifesto — o arquivo baixa do mesmo lugar.</summary>
        [JsonIgnore]
        public string Origem { get; set; } = "";
    }

    public static string WatchdogExe => Path.Combine(DispenserInstall.InstallDirectory, "CyleBex.Watchdog.exe");

    /// <summary>Atualização baixada — entra quando o programa estiver parado.</summary>
    public static string PendingExe => DispenserInstall.InstalledExe + ".new";

    public static string WorkerPidFile => Path.Combine(DispenserInstall.InstallDirectory, "worker.pid");

    public const uint MB_OK = 0x00000000;
    public const uint MB_YESNO = 0x00000004;
    public const uint MB_ICONQUESTION = 0x00000020;
    public const uint MB_ICONINFORMATION = 0x00000040;
    public const uint MB_ICONWARNING = 0x00000030;
    public const uint MB_SETFOREGROUND = 0x00010000;
    public const uint MB_TOPMOST = 0x00040000;
    public const uint MB_SYSTEMMODAL = 0x00001000;
    public const int IDYES = 6;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

    public static Version VersaoDoArquivo(string path)
    {
        if (!System.IO.File.Exists(path))
        {
            return new Version(0, 0, 0, 0);
        }

        return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var v)
            ? v
            : new Version(0, 0, 0, 0);
    }

    /// <summary>Versão real instalada (pasta fixa) ou o executável em andamento.</summary>
    public static Version VersaoLocal()
    {
        var instalada = VersaoDoArquivo(DispenserInstall.InstalledExe);
        var aberta = VersaoDoArquivo(Environment.ProcessPath ?? "");
        return instalada > aberta ? instalada : aberta;
    }

    /// <summary>Guarda o executável aberto para trocar sem IOException na pasta instalada.</summary>
    public static bool GuardarAtualizacao(string origem)
    {
        if (string.IsNullOrWhiteSpace(origem) || !System.IO.File.Exists(origem))
        {
            return false;
        }

        System.IO.Directory.CreateDirectory(DispenserInstall.InstallDirectory);
        try
        {
            System.IO.File.Copy(origem, PendingExe, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Aplica a atualização pendente na pasta instalada, parando o que estiver em execução.</summary>
    public static bool AplicarPendente()
    {
        if (!System.IO.File.Exists(PendingExe))
        {
            return false;
        }

        PararParaAtualizar();
        var destino = DispenserInstall.InstalledExe;
        for (var t = 0; t < 20; t++)
        {
            try
            {
                System.IO.File.Copy(PendingExe, destino, overwrite: true);
                CopiarWatchdog(destino);
                try
                {
                    System.IO.File.Delete(PendingExe);
                }
                catch
                {
                    // o pendente fica para a próxima volta
                }

                return true;
            }
            catch (IOException)
            {
                System.Threading.Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException)
            {
                System.Threading.Thread.Sleep(250);
            }
        }

        return false;
    }

    public static void CopiarWatchdog(string origem)
    {
        if (string.IsNullOrWhiteSpace(origem) || !System.IO.File.Exists(origem))
        {
            return;
        }

        // Este processo é o próprio watchdog: não copia sobre o arquivo em execução.
        var atual = Environment.ProcessPath ?? "";
        if (System.IO.File.Exists(WatchdogExe)
            && string.Equals(
                Path.GetFullPath(atual),
                Path.GetFullPath(WatchdogExe),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (System.IO.File.Exists(WatchdogExe) && VersaoDoArquivo(WatchdogExe) >= VersaoDoArquivo(origem))
        {
            return;
        }

        CopiarComRetry(origem, WatchdogExe);
    }

    /// <summary>
    /// Arquivo aberto mais novo que o instalado ou o watchdog: pergunta e instala por cima.
    /// </summary>
    public static void InstalarArquivoAbertoSePrecisar()
    {
        // Duplo clique na área de trabalho (processo interativo).
        if (!Environment.UserInteractive)
        {
            return;
        }

        var atual = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(atual) || !System.IO.File.Exists(atual))
        {
            return;
        }

        var vAberta = VersaoDoArquivo(atual);
        var vInstalada = VersaoDoArquivo(DispenserInstall.InstalledExe);
        var vWatchdog = VersaoDoArquivo(WatchdogExe);

        if (vAberta <= vInstalada && vAberta <= vWatchdog)
        {
            return;
        }

        var pergunta =
            $"Esta máquina já tem o programa da máquina.\n\nInstalada: {vInstalada}\nArquivo aberto: {vAberta}\n\nDeseja atualizar agora?";
        if (Caixa(pergunta, MB_YESNO | MB_ICONQUESTION) != IDYES)
        {
            return;
        }

        if (!InstalarPorCima(atual))
        {
            Caixa(
                "Não foi possível substituir o programa que já está em execução. Feche o CyleBex.Dispenser e abra o arquivo outra vez.",
                MB_OK | MB_ICONWARNING);
            return;
        }

        Caixa(
            $"O programa foi atualizado para a versão {vAberta} e já pode ficar em execução nesta máquina.",
            MB_OK | MB_ICONINFORMATION);
    }

    /// <summary>Para host e watchdog para não segurar o .exe ao trocar por cima.</summary>
    public static bool InstalarPorCima(string origem)
    {
        if (string.IsNullOrWhiteSpace(origem) || !System.IO.File.Exists(origem))
        {
            return false;
        }

        PararParaAtualizar();

        // Se o arquivo aberto já é o instalado, não copia sobre si mesmo.
        var origemFull = Path.GetFullPath(origem);
        var destinoFull = Path.GetFullPath(DispenserInstall.InstalledExe);
        var appOk = string.Equals(origemFull, destinoFull, StringComparison.OrdinalIgnoreCase)
            || CopiarComRetry(origem, DispenserInstall.InstalledExe);
        var wdOk = CopiarComRetry(origem, WatchdogExe);
        return appOk && wdOk;
    }

    /// <summary>Watchdog mais antigo que o host instalado: dispara a adoção em outro processo.</summary>
    public static void AgendarAdocaoDoWatchdogSeAtrasado()
    {
        try
        {
            if (!System.IO.File.Exists(DispenserInstall.InstalledExe))
            {
                return;
            }

            if (VersaoDoArquivo(WatchdogExe) >= VersaoDoArquivo(DispenserInstall.InstalledExe))
            {
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = DispenserInstall.InstalledExe,
                Arguments = "--adotar-watchdog",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = DispenserInstall.InstallDirectory,
            });
        }
        catch
        {
            // Sem host ainda no disco (primeira instalação): sem renovação mesmo.
        }
    }

    public static void AdotarWatchdog()
    {
        using var mutex = new Mutex(true, @"Local\CyleBex.Dispenser.Adotar", out var livre);
        if (!livre)
        {
            return;
        }

        PararProcessos("CyleBex.Watchdog");

        if (!CopiarComRetry(DispenserInstall.InstalledExe, WatchdogExe))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = WatchdogExe,
                Arguments = "--watch",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = DispenserInstall.InstallDirectory,
            });
        }
        catch
        {
            // Sem watchdog por agora; não bloqueia o host.
        }
    }

    /// <summary>Libera arquivos para substituição in-place: worker, watchdog e outras cópias em execução.</summary>
    public static void PararParaAtualizar()
    {
        EncerrarWorker();
        PararProcessos("CyleBex.Dispenser");
        PararProcessos("CyleBex.Watchdog");
        for (var t = 0; t < 20 && DispenserInstall.PortaAberta(); t++)
        {
            System.Threading.Thread.Sleep(250);
        }
    }

    private static void PararProcessos(string nome)
    {
        var meuId = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName(nome))
        {
            try
            {
                if (p.Id == meuId)
                {
                    continue;
                }

                p.Kill(entireProcessTree: true);
                p.WaitForExit(4000);
            }
            catch
            {
                // já fechou ou sem permissão — segue o próximo
            }
            finally
            {
                p.Dispose();
            }
        }
    }

    private static bool CopiarComRetry(string origem, string destino)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        for (var t = 0; t < 40; t++)
        {
            try
            {
                System.IO.File.Copy(origem, destino, overwrite: true);
                return true;
            }
            catch (IOException)
            {
                System.Threading.Thread.Sleep(250);
            }
            catch (UnauthorizedAccessException)
            {
                System.Threading.Thread.Sleep(250);
            }
        }

        return false;
    }

    /// <summary>Caixa de mensagem em primeiro plano, acima das outras janelas.</summary>
    private static int Caixa(string texto, uint tipo)
    {
        return MessageBox(
            IntPtr.Zero,
            texto,
            "CyleBex — atualização",
            tipo | MB_TOPMOST | MB_SETFOREGROUND | MB_SYSTEMMODAL);
    }

    public static void IniciarWatchdog()
    {
        if (!System.IO.File.Exists(WatchdogExe))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = WatchdogExe,
                Arguments = "--watch",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = DispenserInstall.InstallDirectory,
            });
        }
        catch
        {
            // segue sem watchdog
        }
    }

    public static void IniciarWorker()
    {
        if (DispenserInstall.PortaAberta())
        {
            return;
        }

        if (!System.IO.File.Exists(DispenserInstall.InstalledExe))
        {
            return;
        }

        var info = new ProcessStartInfo
        {
            FileName = DispenserInstall.InstalledExe,
            Arguments = "--run",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = DispenserInstall.InstallDirectory,
        };
        var p = Process.Start(info);
        if (p is not null)
        {
            System.IO.File.WriteAllText(WorkerPidFile, p.Id.ToString());
        }
    }

    /// <summary>Encerra o host antes de trocar o EXE.</summary>
    public static void EncerrarWorker()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            http.DefaultRequestHeaders.Authorization = new("Bearer", TokenStore.Load().Value);
            _ = http.PostAsync("http://127.0.0.1:5088/api/shutdown", null).GetAwaiter().GetResult();
        }
        catch
        {
            // segue para matar pelo PID
        }

        if (System.IO.File.Exists(WorkerPidFile) && int.TryParse(System.IO.File.ReadAllText(WorkerPidFile).Trim(), out var pid))
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (!p.HasExited && p.ProcessName == "CyleBex.Dispenser")
                {
                    p.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // já encerrado / sem permissão
            }
        }

        for (var tentativa = 0; tentativa < 20 && DispenserInstall.PortaAberta(); tentativa++)
        {
            System.Threading.Thread.Sleep(200);
        }
    }

    public static bool WorkerVivo() => DispenserInstall.PortaAberta();

    /// <summary>
    /// Pergunta ao operador quando o site tem versão maior que a instalada.
    /// Sem insistir, não repete a pergunta de uma versão que o operador adiou.
    /// </summary>
    public static void PerguntarSeOSiteEstiverMaisNovo(bool insistir)
    {
        if (!Environment.UserInteractive)
        {
            return;
        }

        // Uma pergunta por vez: não empilha caixas de mensagem.
        if (!insistir && PerguntaEmAndamento())
        {
            return;
        }

        Manifesto? melhor;
        try
        {
            melhor = OfertaMaisNova(ManifestosDoSite, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch
        {
            return;
        }

        if (melhor is null || !Version.TryParse(melhor.Version, out var versaoSite))
        {
            return;
        }

        if (!insistir && VersaoAdiada() >= versaoSite)
        {
            return;
        }

        MarcarPergunta();
        try
        {
            var local = VersaoLocal();
            var pergunta =
                $"Há uma versão mais nova do programa da máquina no site.\n\nInstalada: {local}\nNo site: {versaoSite}\n\nDeseja atualizar agora?";
            if (MessageBox(IntPtr.Zero, pergunta, "CyleBex — atualização", MB_YESNO | MB_ICONQUESTION | MB_TOPMOST | MB_SETFOREGROUND) != IDYES)
            {
                GuardarAdiada(versaoSite);
                return;
            }

            var baixado = false;
            try
            {
                baixado = BaixarManifesto(melhor, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch
            {
                baixado = false;
            }

            if (!baixado)
            {
                MessageBox(
                    IntPtr.Zero,
                    "Não foi possível baixar a atualização do site. Tente de novo em alguns minutos.",
                    "CyleBex — atualização",
                    MB_OK | MB_ICONWARNING | MB_TOPMOST | MB_SETFOREGROUND);
                return;
            }

            LimparAdiada();
            if (AplicarPendente())
            {
                IniciarWatchdog();
                IniciarWorker();
                Caixa($"O programa foi atualizado para a versão {versaoSite}.", MB_OK | MB_ICONINFORMATION);
            }
            else
            {
                IniciarWatchdog();
                IniciarWorker();
                MessageBox(
                    IntPtr.Zero,
                    "A atualização foi baixada. Ela entra assim que este programa fechar.",
                    "CyleBex — atualização",
                    MB_OK | MB_ICONINFORMATION | MB_TOPMOST | MB_SETFOREGROUND);
            }
        }
        finally
        {
            LimparPergunta();
        }
    }

    public static async Task<bool> BaixarSeHouverNova(IEnumerable<string> manifests, CancellationToken cancellationToken)
    {
        var melhor = await OfertaMaisNova(manifests, cancellationToken);
        return melhor is not null && await BaixarManifesto(melhor, cancellationToken);
    }

    public static async Task<Manifesto?> OfertaMaisNova(IEnumerable<string> manifests, CancellationToken cancellationToken)
    {
        var local = VersaoLocal();
        Manifesto? melhor = null;

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        foreach (var url in manifests)
        {
            try
            {
                var remoto = await client.GetFromJsonAsync<Manifesto>(url, cancellationToken);
                if (remoto is null || !Version.TryParse(remoto.Version, out var versaoSite))
                {
                    continue;
                }

                if (versaoSite <= local)
                {
                    continue;
                }

                if (melhor is null || versaoSite > Version.Parse(melhor.Version))
                {
                    remoto.Origem = url;
                    melhor = remoto;
                }
            }
            catch
            {
                // próxima URL — uma fora do ar não derruba a busca
            }
        }

        return melhor is null || string.IsNullOrWhiteSpace(melhor.Origem) ? null : melhor;
    }

    /// <summary>Baixa o binário do manifesto pela mesma URL que entregou a versão.</summary>
    public static async Task<bool> BaixarManifesto(Manifesto melhor, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(melhor.Origem))
        {
            return false;
        }

        var binario = string.IsNullOrWhiteSpace(melhor.File) ? "CyleBex.Dispenser.exe" : melhor.File;
        var baseUrl = melhor.Origem[..(melhor.Origem.LastIndexOf('/') + 1)];

        var destinoTmp = PendingExe + ".part";
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        try
        {
            await using var dados = await client.GetStreamAsync(baseUrl + binario, cancellationToken);
            System.IO.Directory.CreateDirectory(DispenserInstall.InstallDirectory);
            await using (var file = System.IO.File.Create(destinoTmp))
            {
                await dados.CopyToAsync(file, cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(melhor.Sha256) || !HashConfere(destinoTmp, melhor.Sha256))
            {
                System.IO.File.Delete(destinoTmp);
                return false;
            }

            var versaoArquivo = VersaoDoArquivo(destinoTmp);
            if (Version.TryParse(melhor.Version, out var versaoMin) && versaoArquivo < versaoMin)
            {
                System.IO.File.Delete(destinoTmp);
                return false;
            }

            System.IO.File.Copy(destinoTmp, PendingExe, overwrite: true);
            System.IO.File.Delete(destinoTmp);
            return true;
        }
        catch
        {
            try
            {
                System.IO.File.Delete(destinoTmp);
            }
            catch
            {
                // sem o temporário não há o que limpar
            }

            return false;
        }
    }

    private static Version VersaoAdiada()
    {
        try
        {
            if (!System.IO.File.Exists(AdiadaPath))
            {
                return new Version(0, 0, 0, 0);
            }

            return Version.TryParse(System.IO.File.ReadAllText(AdiadaPath).Trim(), out var v)
                ? v
                : new Version(0, 0, 0, 0);
        }
        catch
        {
            return new Version(0, 0, 0, 0);
        }
    }

    private static void GuardarAdiada(Version versao)
    {
        try
        {
            System.IO.Directory.CreateDirectory(DispenserInstall.InstallDirectory);
            System.IO.File.WriteAllText(AdiadaPath, versao.ToString());
        }
        catch
        {
            // sem o arquivo a próxima volta pergunta outra vez
        }
    }

    private static void LimparAdiada()
    {
        try
        {
            if (System.IO.File.Exists(AdiadaPath))
            {
                System.IO.File.Delete(AdiadaPath);
            }
        }
        catch
        {
        }
    }

    private static bool PerguntaEmAndamento()
    {
        try
        {
            return System.IO.File.Exists(PerguntaPath)
                   && DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(PerguntaPath) < TimeSpan.FromMinutes(2);
        }
        catch
        {
            return false;
        }
    }

    private static void MarcarPergunta()
    {
        try
        {
            System.IO.Directory.CreateDirectory(DispenserInstall.InstallDirectory);
            System.IO.File.WriteAllText(PerguntaPath, "1");
        }
        catch
        {
        }
    }

    private static void LimparPergunta()
    {
        try
        {
            if (System.IO.File.Exists(PerguntaPath))
            {
                System.IO.File.Delete(PerguntaPath);
            }
        }
        catch
        {
        }
    }

    private static bool HashConfere(string path, string esperado)
    {
        using var stream = System.IO.File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return hash.Equals(esperado.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static string AdiadaPath => Path.Combine(DispenserInstall.InstallDirectory, "atualizacao-adiada.txt");

    public static string PerguntaPath => Path.Combine(DispenserInstall.InstallDirectory, "atualizacao-perguntando.txt");
}
