/*
 * Fetches the latest add-in version from a hub over HTTP and shows an info dialog when it is newer
 * than the running assembly. The hub address comes from an environment variable or a default. An
 * unparseable answer or any exception, including the 5-second timeout, is only logged.
 */
using System;
using System.Net.Http;
using System.Reflection;

namespace MelviTro.Core;

// Zeptá se hubu ElleVia na nejnovější verzi doplňku a na novější upozorní uživatele.
public static class AddinUpdater
{
    public static void CheckForUpdates()
    {
        // MELVITRO_HUB_URL nasměruje kontrolu na jiný hub, např. na tento počítač.
        var hub = (Environment.GetEnvironmentVariable("MELVITRO_HUB_URL") ?? "https://hub.ellevia.example").TrimEnd('/');
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The call blocks until the response arrives, and Trim lets an answer such as "1.2.3"
            // followed by a newline still parse.
            var answer = client.GetStringAsync($"{hub}/addin/version").GetAwaiter().GetResult().Trim();
            if (!Version.TryParse(answer, out var latest))
            {
                Logging.Information($"Hub {hub} nevrátil verzi doplňku: '{answer}'");
                return;
            }

            if (latest > Assembly.GetExecutingAssembly().GetName().Version)
            {
                Messaging.MessageBox.Info($"Na hubu {hub} je k dispozici novější verze doplňku ({latest}). Prosím aktualizujte doplněk.");
            }
        }
        catch (Exception ex)
        {
            Logging.Information($"Kontrola aktualizací na hubu {hub} se nezdařila: {ex.Message}");
        }
    }
}
