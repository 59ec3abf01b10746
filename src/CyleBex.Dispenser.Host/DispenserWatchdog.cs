using System.IO;
using System.Threading;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// O guardião do atualizador do Host DataMatrix. Mantém o worker de atualização vivo, aplica a
/// atualização pendente e confere periodicamente no site se há uma versão mais nova.
///
/// Só uma instância roda por vez, garantida por um mutex local.
/// </summary>
internal static class DispenserWatchdog
{
    /// <summary>
    /// Loops forever, every 3 s: applies a pending update if its file exists, otherwise asks the
    /// site at most once per 10 minutes, then restarts the worker if it died.
    /// </summary>
    public static void Run()
    {
        // The mutex is held for the whole life of Run; "Local\\" scopes it to the current session,
        // so each session can have its own leader.
        using var cabeca = new Mutex(true, "Local\\CyleBex.Dispenser.Watchdog", out bool eLider);
        if (!eLider)
        {
            // Outra instância já cuida disso. Esta sai na hora.
            return;
        }

        DispenserUpdate.IniciarWorker();
        var proxima = DateTime.UtcNow.AddSeconds(20); // primeira consulta ao site logo após iniciar

        while (true)
        {
            // A pending update takes precedence over the site check, so no new check runs in the
            // same pass while one waits to be applied.
            if (File.Exists(DispenserUpdate.PendingExe))
            {
                AplicarSemReiniciarOWindows();
            }
            else if (DateTime.UtcNow >= proxima)
            {
                // Confere no site se há uma versão mais nova.
                try { DispenserUpdate.PerguntarSeOSiteEstiverMaisNovo(false); } catch { }
                // Set after the call whether or not it threw, so a failing site is retried 10
                // minutes later rather than on every pass.
                proxima = DateTime.UtcNow.AddMinutes(10);
            }

            if (!DispenserUpdate.WorkerVivo())
            {
                DispenserUpdate.IniciarWorker();
            }

            Thread.Sleep(3000);
        }
    }

    private static void AplicarSemReiniciarOWindows()
    {
        // When applying fails the pending file stays, so the next pass tries again.
        if (!DispenserUpdate.AplicarPendente())
        {
            return;
        }

        DispenserUpdate.IniciarWorker();
    }
}
