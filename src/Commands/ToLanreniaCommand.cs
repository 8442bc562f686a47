/*
 * Revit command that runs an update check, passes the document to ToLanreniaExporter and turns its
 * exceptions into user feedback.
 */
using System;
using Autodesk.Revit.Attributes;
using MelviTro.Core;
using MelviTro.Core.UseCases.ToLanreniaExporter;
using MelviTro.Messaging;
using Nice3point.Revit.Toolkit.External;

namespace MelviTro.Commands;


[Transaction(TransactionMode.Manual)]
public class ToLanreniaCommand : ExternalCommand
{
    public override void Execute()
    {
        AddinUpdater.CheckForUpdates();
        try
        {
            var exporter = new ToLanreniaExporter(Document);
            exporter.Export();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the command silently, with no message or log.
            return;
        }
        catch (LanreniaHandledException handledException)
        {
            // The message is shown to the user as it is, without logging.
            MessageBox.Error(handledException.Message);
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Error("Bohužel se nepodařilo exportovat model.");
            Logging.Error("Error in ToLanreniaCommand", ex);
        }
    }
}


/// <summary>
/// Exception whose message ToLanreniaCommand shows to the user in place of its generic error.
/// </summary>
public class LanreniaHandledException : Exception
{
    public LanreniaHandledException(string message) : base(message){}
}
