/*
 * Builds the operator's test page by inserting the token into a fixed HTML template. The page's
 * script sends that token as a Bearer header when it polls /api/card/film every 500 ms and when it
 * posts to /api/card/film/start. Each poll repaints the title, detail, card line, step list and
 * button from the returned state.
 */
using System.Net;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Página local com o roteiro do teste do cartão.
///
/// Mostra as etapas do teste, acompanha o andamento por /api/card/film e inicia um novo teste por
/// /api/card/film/start.
/// </summary>
public static class OperatorPanel
{
    /// <summary>
    /// Returns the full page with the token built in, creating a new string from the constant
    /// template on each call.
    /// </summary>
    public static string Html(string token)
    {
        // O token entra na página codificado com HtmlEncode.
        var encodedToken = WebUtility.HtmlEncode(token);
        // Every @@TOKEN@@ occurrence is replaced using ordinal matching; the template has a single
        // one, inside the script's token string.
        return PageHtml.Replace("@@TOKEN@@", encodedToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// In paint, steps before the current one in the order array are marked ok and the current one
    /// on. Step "remove" (index 2) shows writing and eject as ok and remove as on, while step
    /// "done" (index 6) or phase "done" marks all six ok. An unknown step gives index -1 and clears
    /// every mark. The button is disabled while running and re-enabled after done or error with a
    /// new label. A click disables it, posts the start request and polls once without waiting for
    /// the interval.
    /// </summary>
    private const string PageHtml = """
        <!DOCTYPE html>
        <html lang="pt-BR">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>CyleBex — cartão de teste</title>
        <style>
          :root { color-scheme: light; }
          * { box-sizing: border-box; }
          body {
            margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
            background: #0f172a; color: #f8fafc; font-family: "Segoe UI", sans-serif;
          }
          main { width: min(920px, 100%); padding: 32px; }
          h1 { font-size: 28px; margin: 0 0 8px; font-weight: 700; }
          .lead { color: #cbd5e1; font-size: 18px; margin: 0 0 28px; }
          ol { list-style: none; padding: 0; margin: 0 0 28px; display: grid; gap: 10px; }
          li {
            padding: 14px 16px; border-radius: 12px; background: #1e293b; color: #94a3b8;
            font-size: 20px; border: 2px solid transparent;
          }
          li.on { background: #1d4ed8; color: white; border-color: #93c5fd; }
          li.ok { background: #14532d; color: #dcfce7; }
          #title { font-size: 42px; line-height: 1.15; margin: 0 0 12px; min-height: 2.3em; }
          #detail { font-size: 24px; color: #e2e8f0; min-height: 2em; margin: 0 0 28px; }
          button {
            width: 100%; border: 0; border-radius: 18px; padding: 28px 20px;
            font-size: 36px; font-weight: 800; letter-spacing: 0.04em; cursor: pointer;
            background: #f59e0b; color: #1c1917;
          }
          button:disabled { background: #334155; color: #94a3b8; cursor: default; }
          #uid { margin-top: 18px; font-size: 18px; color: #94a3b8; }
        </style>
        </head>
        <body>
        <main>
          <h1>Teste do cartão</h1>
          <p class="lead">Mensagem: Bem vindo ao Hotel Teste CyleBex. Você pode repetir o teste. A máquina apaga o cartão quando você devolve.</p>
          <ol id="steps">
            <li data-step="writing">1. Gravar a mensagem de boas-vindas</li>
            <li data-step="eject">2. Expelir o cartão</li>
            <li data-step="remove">3. Retirar o cartão</li>
            <li data-step="external">4. Ler fora e devolver</li>
            <li data-step="restore">5. Apagar e restaurar</li>
            <li data-step="store">6. Guardar no magazine</li>
          </ol>
          <h2 id="title">Pronto para filmar</h2>
          <p id="detail">Aperte o botão quando a câmera estiver gravando.</p>
          <button id="go" type="button">INICIAR</button>
          <p class="lead" style="margin-top:18px"><a href="/leitura" style="color:#f8fafc">Abrir a tela da leitura</a></p>
          <p id="uid"></p>
        </main>
        <script>
        const token = "@@TOKEN@@";
        const title = document.getElementById("title");
        const detail = document.getElementById("detail");
        const uid = document.getElementById("uid");
        const button = document.getElementById("go");
        const order = ["writing","eject","remove","external","restore","store","done"];
        function paint(data) {
          title.textContent = data.title || "";
          detail.textContent = data.detail || "";
          uid.textContent = data.uid ? ("Cartão " + data.uid + (data.readBack ? " · leitura: " + data.readBack : "")) : "";
          const current = order.indexOf(data.step);
          document.querySelectorAll("#steps li").forEach((item) => {
            const index = order.indexOf(item.dataset.step);
            item.className = data.phase === "done" || (current > index && current !== -1) ? "ok" : (item.dataset.step === data.step ? "on" : "");
          });
          if (data.running) {
            button.disabled = true;
            button.textContent = "EM ANDAMENTO";
          } else if (data.phase === "done") {
            button.disabled = false;
            button.textContent = "NOVO TESTE";
          } else if (data.phase === "error") {
            button.disabled = false;
            button.textContent = "TENTAR DE NOVO";
          } else {
            button.disabled = false;
            button.textContent = "INICIAR";
          }
        }
        async function tick() {
          const response = await fetch("/api/card/film", { headers: { Authorization: "Bearer " + token } });
          paint(await response.json());
        }
        button.addEventListener("click", async () => {
          button.disabled = true;
          button.textContent = "INICIANDO";
          await fetch("/api/card/film/start", { method: "POST", headers: { Authorization: "Bearer " + token } });
          tick();
        });
        tick();
        setInterval(tick, 500);
        </script>
        </body>
        </html>
        """;
}
