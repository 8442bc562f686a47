/*
 * Commands run through IExternalCommand.Execute with a fresh ExternalCommandData, as the example
 * host runs them, and the tests check what they print, log or launch. Run returns whatever
 * TestSupport.CaptureConsole gives for that call.
 */
using System.Runtime.Versioning;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelviTro.Commands;

namespace MelviTro.Tests;

public class CommandTests
{
    private static string Run(IExternalCommand command, Document document)
    {
        var message = "";
        return TestSupport.CaptureConsole(() => command.Execute(new ExternalCommandData(document), ref message, new ElementSet()));
    }

    [Theory]
    [UnsupportedOSPlatform("windows")]
    [InlineData(typeof(OpenHubCommand), "https://hub.ellevia.example")]
    [InlineData(typeof(OpenDocsCommand), "https://hub.ellevia.example/doc")]
    public async Task OpenCommandsHandTheirAddressToTheBrowser(Type commandType, string address)
    {
        // A browser stand-in on PATH that records the address .NET hands it.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(folder, "opened");
        // The fake is named xdg-open and put first on PATH, so it is found before any real
        // launcher.
        var script = Path.Combine(folder, "xdg-open");
        // The script writes to a .tmp file and then renames it, so the file the loop below waits
        // for only appears once its content is complete.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", $"{folder}:{path}");
        try
        {
            Run((IExternalCommand)Activator.CreateInstance(commandType)!, new Document(""));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Waits up to 100 × 50 ms = 5 s, since the launch may finish after Execute returns; if the
        // file never appears, ReadAllText throws and the test fails.
        for (var i = 0; i < 100 && !File.Exists(opened); i++)
        {
            await Task.Delay(50);
        }

        Assert.Equal(address, File.ReadAllText(opened).Trim());
    }

    [Fact]
    public void LanreniaExportOfAViewWithoutPhaseShowsTheHandledMessage()
    {
        // Sets MELVITRO_HUB_URL to port 1 on the loopback address for this run; it is never reset,
        // so later tests in the process see it too.
        Environment.SetEnvironmentVariable("MELVITRO_HUB_URL", "http://127.0.0.1:1");
        var document = new Document("Dům.rvt");
        // A view made with a null phase carries no VIEW_PHASE parameter, which is the case the
        // expected message names.
        document.ActiveView = new View(document, "Výkresový list", null);

        var output = "";
        var log = TestSupport.ReadLogAfter(() => output = Run(new ToLanreniaCommand(), document));

        // The user must get the message while the log holds no "Error in ToLanreniaCommand", so
        // the missing phase counts as a handled case rather than a logged failure.
        Assert.Contains("Z aktivního pohledu se nepodařilo detekovat fázi", output);
        Assert.DoesNotContain("Error in ToLanreniaCommand", log);
    }
}
