/*
 * Builds the read-only display page. Every 500 ms its script polls /api/card/film and, when no
 * fresh read applies, /api/card/last-read, both with the token as a Bearer header, then shows the
 * message and card UID.
 */
using System.Net;

namespace CyleBex.Dispenser.Host;

/// <summary>
/// Tela grande da última leitura do cartão.
///
/// Durante o teste mostra a leitura fresca de /api/card/film; fora dele, a última leitura guardada
/// em /api/card/last-read. Só lê; não grava nada.
/// </summary>
public static class ReadoutPage
{
    public static string Html(string token)
    {
        var encodedToken = WebUtility.HtmlEncode(token);
        return PageHtml.Replace("@@TOKEN@@", encodedToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// A test read counts as fresh when readBack is set and the step is restore, store or done, or
    /// the phase is done. Otherwise a 204 from last-read means nothing is saved: the page shows
    /// "Lendo o cartão..." while a test runs, or falls back to "Aguardando leitura". When a read is
    /// saved, the page shows the saved text and UID unless a test is running.
    /// </summary>
    private const string PageHtml = """
        <!DOCTYPE html>
        <html lang="pt-BR">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Leitura do cartão</title>
        <style>
          * { box-sizing: border-box; }
          body {
            margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
            background: #f8fafc; color: #0f172a; font-family: "Segoe UI", sans-serif;
          }
          main { width: min(1100px, 100%); padding: 48px 32px; text-align: center; }
          p { margin: 0; letter-spacing: 0.08em; text-transform: uppercase; font-size: 18px; color: #64748b; font-weight: 700; }
          h1 {
            margin: 24px 0 0; font-size: clamp(40px, 6vw, 84px); line-height: 1.15; font-weight: 800;
          }
          #card { margin-top: 36px; font-size: 22px; letter-spacing: 0; text-transform: none; color: #334155; font-weight: 600; }
        </style>
        </head>
        <body>
        <main>
          <p>A máquina leu no cartão</p>
          <h1 id="message">Aguardando leitura</h1>
          <p id="card"></p>
        </main>
        <script>
        const token = "@@TOKEN@@";
        const message = document.getElementById("message");
        const card = document.getElementById("card");
        function show(text, uid) {
          message.textContent = text || "Aguardando leitura";
          card.textContent = uid ? ("Cartão " + uid) : "";
        }
        async function tick() {
          const headers = { Authorization: "Bearer " + token };
          const filmResponse = await fetch("/api/card/film", { headers });
          const film = await filmResponse.json();
          const fresh = film.readBack && (film.step === "restore" || film.step === "store" || film.step === "done" || film.phase === "done");
          if (fresh) {
            show(film.readBack, film.uid);
            return;
          }
          const savedResponse = await fetch("/api/card/last-read", { headers });
          if (savedResponse.status === 204) {
            show(film.running ? "Lendo o cartão..." : "", film.uid);
            return;
          }
          const saved = await savedResponse.json();
          show(film.running ? "Lendo o cartão..." : saved.text, film.running ? film.uid : saved.uid);
        }
        tick();
        setInterval(tick, 500);
        </script>
        </body>
        </html>
        """;
}
