/*
 * Revit external command that opens a fixed hub web address in the default browser.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Nice3point.Revit.Toolkit.External;

namespace MelviTro.Commands;

[Transaction(TransactionMode.Manual)]
public class OpenHubCommand : ExternalCommand
{
    public override void Execute()
    {
        var resource = "https://hub.ellevia.example";
        // Shell execution hands the address to the registered handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = resource,
            UseShellExecute = true
        });

    }

}
