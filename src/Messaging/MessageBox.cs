using Autodesk.Revit.UI;

namespace MelviTro.Messaging;

// Zprávy pro uživatele v dialogu Revitu.
public static class MessageBox
{
    public static void Error(string message) => TaskDialog.Show("Chyba", message);

    public static void Info(string message) => TaskDialog.Show("Informace", message);
}
