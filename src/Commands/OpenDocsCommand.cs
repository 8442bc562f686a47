/*
 * Revit external command that opens a fixed documentation web address in the default browser.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Nice3point.Revit.Toolkit.External;

namespace MelviTro.Commands;

[Transaction(TransactionMode.Manual)]
public class OpenDocsCommand : ExternalCommand
{
    public override void Execute()
    {
        var resource = "https://hub.ellevia.example/doc";
        // Shell execution is needed to open a web address.
        Process.Start(new ProcessStartInfo
        {
            FileName = resource,
            UseShellExecute = true
        });

    }

}
