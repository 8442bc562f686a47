/*
 * Revit command that asks the user for a target file and exports the open model to IFC with
 * default options. An update check runs first, and any failure shows a Czech error message and is
 * logged.
 */
using Autodesk.Revit.Attributes;
using MelviTro.Core;
using Microsoft.Win32;
using Nice3point.Revit.Toolkit.External;
using System;
using System.IO;
using Autodesk.Revit.DB;

namespace MelviTro.Commands;

[Transaction(TransactionMode.Manual)]
internal class ToIfcCommand : ExternalCommand
{
    public override void Execute()
    {
        AddinUpdater.CheckForUpdates();

        try
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filter = "IFC soubor|*.ifc|Všechny soubory|*.*";
            saveDialog.Title = "Uložit soubor";
            // Suggests the model's file name with .rvt replaced by .ifc.
            saveDialog.FileName = Path.GetFileName(Document.PathName).Replace(".rvt", ".ifc");
            bool? result = saveDialog.ShowDialog();
            string? file = saveDialog.FileName;
            // Exports only when the dialog was confirmed with a non-empty name.
            if (result == true && !string.IsNullOrEmpty(file))
            {

                var ifcOptions = new IFCExportOptions();
                // Export runs inside a transaction that is rolled back afterwards, so model
                // changes made while exporting are discarded.
                using var transaction = new Transaction(Document, "ElleVia");
                transaction.Start();
                
                Document.Export(Path.GetDirectoryName(file), Path.GetFileName(file), ifcOptions);
                transaction.RollBack();
            }

        }
        catch (Exception ex)
        {
            Messaging.MessageBox.Error("Bohužel se nepodařilo exportovat model do ifc.");
            Logging.Error("Error in ToIfcCommand", ex);
        }
    }
}
