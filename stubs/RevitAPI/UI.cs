// Stand-in for Revit's add-in interface (RevitAPIUI.dll) and its attributes: what Revit hands a command,
// and a task dialog that writes its title and text to standard output, as no Revit window is here.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(Document activeDocument) => Application = new UIApplication(new UIDocument(activeDocument));

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        internal UIApplication(UIDocument activeUIDocument) => ActiveUIDocument = activeUIDocument;

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) => Document = document;

        public Document Document { get; }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"[{title}] {mainInstruction}");
    }
}
