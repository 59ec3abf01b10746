using System.Diagnostics;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace CyleBex.Dispenser.Host;

/// <summary>Instala o serviço do Windows no primeiro clique do usuário.</summary>
internal static class DispenserInstall
{
    /// <summary>Nome do serviço no Windows.</summary>
    public const string ServiceName = "CyleBexDispenser";

    /// <summary>Evita dois workers ao mesmo tempo. Nome global para a tarefa e o usuário alcançarem o mesmo objeto.</summary>
    public const string MutexName = @"Global\CyleBex.Dispenser.Host";

    /// <summary>Pasta fixa onde o programa fica instalado, para sobreviver ao caminho do instalador.</summary>
    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyleBex", "Dispenser");

    public static string InstalledExe => Path.Combine(InstallDirectory, "CyleBex.Dispenser.exe");

    /// <summary>Decide se este processo sobe o host ou só instala, atualiza e encerra.</summary>
    public static bool ShouldRunHost(string[] args)
    {
        // The watchdog runs in its own process mode. It never starts the host here, and it returns
        // false whatever Run does.
        if (args.Contains("--watch", StringComparer.OrdinalIgnoreCase))
        {
            DispenserWatchdog.Run();
            return false;
        }

        if (args.Contains("--adotar-watchdog", StringComparer.OrdinalIgnoreCase))
        {
            DispenserUpdate.AdotarWatchdog();
            return false;
        }

        // Checked before the service test, so debug or release builds never copy, register or
        // start anything.
        if (EhDesenvolvimento())
        {
            return true;
        }

        if (EhServicoDoWindows() || args.Contains("--run", StringComparer.OrdinalIgnoreCase))
        {
            // Serviço ou worker: renova o watchdog se ele estiver atrasado.
            DispenserUpdate.AgendarAdocaoDoWatchdogSeAtrasado();
            return true;
        }

        // Duplo clique na máquina do cliente: cria a pasta fixa, copia-se para lá e só então sai
        // desse caminho (o instalador pode apagar o de origem a qualquer momento).
        Directory.CreateDirectory(InstallDirectory);

        // Order matters. The copy to the fixed folder (which also places the watchdog) comes
        // first, so the port search, the Run entry and the watchdog start all find files in
        // InstallDirectory.
        DispenserUpdate.InstalarArquivoAbertoSePrecisar();
        AtualizarOuInstalar();
        ProcurarPortaDaK750();
        RegistrarInicioComOWindows();
        TentarRegistrarServico();
        GarantirWatchdog();
        DispenserUpdate.PerguntarSeOSiteEstiverMaisNovo(insistir: true);

        // Either way this process exits without hosting: a host already answers on the port, or
        // this process is the installed copy.
        if (PortaAberta() || EstaNaPastaInstalada())
        {
            return false;
        }

        if (TentarIniciarServico())
        {
            return false;
        }

        // Última opção: sai do "arquivo baixado" e roda dali.
        DispenserUpdate.IniciarWorker();
        return false;
    }

    public static bool PortaAberta()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Fixed to the ListenUrl default port. A timeout (2 s), a refused connection or a
            // non-2xx reply all count as closed.
            using var r = http.GetAsync("http://127.0.0.1:5088/health").GetAwaiter().GetResult();
            return r.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Os arquivos de dev (`bin\Debug` ou `bin\Release`) ficam onde estão; não viram instalação.</summary>
    private static bool EhDesenvolvimento()
    {
        if (Debugger.IsAttached)
        {
            return true;
        }

        // A null ProcessPath becomes empty, which matches neither build folder.
        var exe = Environment.ProcessPath ?? "";
        return exe.Contains(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase)
            || exe.Contains(@"\bin\Release\", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EhServicoDoWindows() => WindowsServiceHelpers.IsWindowsService();

    private static bool EstaNaPastaInstalada()
    {
        var atual = Path.GetFullPath(Environment.ProcessPath ?? "");
        var instalado = Path.GetFullPath(InstalledExe);
        return string.Equals(atual, instalado, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>Copia o programa para a pasta fixa apenas se o arquivo aberto for mais novo.</summary>
    private static void AtualizarOuInstalar()
    {
        var origem = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(origem))
        {
            return;
        }

        var novaVersao = DispenserUpdate.VersaoDoArquivo(origem);
        var instalada = DispenserUpdate.VersaoDoArquivo(InstalledExe);

        // Nothing to do when the installed copy is at least as new and this process is that copy.
        if (File.Exists(InstalledExe) && novaVersao <= instalada && EstaNaPastaInstalada())
        {
            return;
        }

        // Overwrites only when the installed file is missing or strictly older. For example, 1.2.0
        // replaces 1.1.9, but 1.2.0 never replaces 1.2.0.
        if (!File.Exists(InstalledExe) || novaVersao > instalada)
        {
            try
            {
                File.Copy(origem, InstalledExe, overwrite: true);
            }
            catch (IOException)
            {
                // Processo vivo mantém lock; guarda como atualização pendente.
                DispenserUpdate.GuardarAtualizacao(origem);
            }
        }

        // Falls back to the opened file when neither the copy nor a pending update left an
        // installed exe.
        DispenserUpdate.CopiarWatchdog(File.Exists(InstalledExe) ? InstalledExe : origem);

        var configOrigem = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var configDestino = Path.Combine(InstallDirectory, "appsettings.json");
        // Never overwrites an existing config, so operator edits and the detected Port survive
        // reinstalls.
        if (File.Exists(configOrigem) && !File.Exists(configDestino))
        {
            try
            {
                File.Copy(configOrigem, configDestino);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Procura a K750 nas portas e grava a encontrada no appsettings.json instalado.</summary>
    private static void ProcurarPortaDaK750()
    {
        var porta = K750PortSearch.Procurar();
        if (string.IsNullOrWhiteSpace(porta))
        {
            return;
        }

        K750PortSearch.Gravar(Path.Combine(InstallDirectory, "appsettings.json"), porta);
    }

    /// <summary>Watchdog precisa existir antes do host — senão a máquina nova fica sem quem continue a instalação.</summary>
    private static void GarantirWatchdog()
    {
        if (!File.Exists(DispenserUpdate.WatchdogExe) && File.Exists(InstalledExe))
        {
            DispenserUpdate.CopiarWatchdog(InstalledExe);
        }

        if (!File.Exists(DispenserUpdate.WatchdogExe))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = DispenserUpdate.WatchdogExe,
                Arguments = "--watch",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = InstallDirectory,
            });
        }
        catch
        {
            // Sem watchdog o app ainda sobe sozinho.
        }
    }

    /// <summary>Todo login do operador sobe o host de novo — mesmo depois de um Logoff.</summary>
    private static void RegistrarInicioComOWindows()
    {
        try
        {
            // O watchdog precisa subir antes do host; a entrada passa a ser ele.
            var alvo = File.Exists(DispenserUpdate.WatchdogExe) ? DispenserUpdate.WatchdogExe : InstalledExe;
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            // The path is quoted because the LocalApplicationData path may contain spaces.
            run?.SetValue(ServiceName, $"\"{alvo}\" --watch");
        }
        catch (Exception)
        {
            // Se não der para gravar no registro, o serviço do Windows continua como caminho principal.
        }
    }

    /// <summary>Serviço é bônus: só um administrador consegue criar um serviço no Windows.</summary>
    private static void TentarRegistrarServico()
    {
        if (!EhAdministrador())
        {
            return;
        }

        if (ServicoExiste())
        {
            // An existing service is re-pointed at the fixed exe and set to start automatically.
            // Its description and failure policy are left as they are.
            RodarSc(["config", ServiceName, "start=", "auto", "binPath=", $"\"{InstalledExe}\""]);
            return;
        }

        RodarSc(["create", ServiceName, "binPath=", $"\"{InstalledExe}\"", "start=", "auto", "DisplayName=", "CyleBex Dispenser"]);
        RodarSc(["description", ServiceName, "Grava, le e apaga cartoes da K750 para o totem CyleBex."]);
        // The failure counter resets after 60 s. Each failure restarts the service after 5000 ms.
        RodarSc(["failure", ServiceName, "reset=", "60", "actions=", "restart/5000"]);
    }

    private static bool TentarIniciarServico()
    {
        if (!ServicoExiste())
        {
            return false;
        }

        // A non-zero exit from sc start, such as when the service is already running, still counts
        // as success if the health check answers.
        return RodarSc(["start", ServiceName]) == 0 || PortaAberta();
    }

    private static bool ServicoExiste() => RodarSc(["query", ServiceName]) == 0;

    private static bool EhAdministrador()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private static int RodarSc(params string[] args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = string.Join(' ', args.Select(ArgumentoSc)),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p is null)
            {
                return 1;
            }

            // Waits at most 8 s. An sc that is still running is reported as 1 and is left running.
            p.WaitForExit(8000);
            return p.HasExited ? p.ExitCode : 1;
        }
        catch
        {
            return 1;
        }
    }

    private static string ArgumentoSc(string value)
    {
        // An empty argument becomes "" so it still takes its place in the argument list.
        if (value.Length == 0)
        {
            return "\"\"";
        }

        // Only values with spaces or quotes are wrapped, so tokens like "start=" and "auto" stay
        // separate, as sc expects.
        return value.Contains(' ') || value.Contains('"')
            ? "\"" + value.Replace("\"", "\\\"") + "\""
            : value;
    }
}
