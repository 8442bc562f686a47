// Replacement for the members of the Nice3point Revit toolkit that MelviTro calls, written from those callers
// (no registry here serves the toolkit): the external command base class and the extension methods.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit.External
{
    // Revit calls Execute(commandData, ...): the active document is made Document, then the command runs.
    public abstract class ExternalCommand : IExternalCommand
    {
        public Document Document { get; private set; } = null!;

        public abstract void Execute();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document = commandData.Application.ActiveUIDocument.Document;
            Execute();
            return Result.Succeeded;
        }
    }
}

namespace Nice3point.Revit.Extensions
{
    public static class ElementExtensions
    {
        // The element's own parameter, else its type's.
        public static Parameter? FindParameter(this Element element, BuiltInParameter parameter) =>
            element.get_Parameter(parameter) ?? element.Document.GetElement(element.GetTypeId())?.get_Parameter(parameter);
    }

    public static class ParameterExtensions
    {
        public static T? AsElement<T>(this Parameter parameter) where T : Element =>
            parameter.Element.Document.GetElement(parameter.AsElementId()) as T;

        public static bool AsBool(this Parameter parameter) => parameter.AsInteger() == 1;
    }

    public static class UnitUtilsExtensions
    {
        private const double MillimetersPerFoot = 304.8;

        public static double ToMillimeters(this double feet) => feet * MillimetersPerFoot;

        public static double FromMillimeters(this double millimeters) => millimeters / MillimetersPerFoot;
    }
}
