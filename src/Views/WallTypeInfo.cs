using Autodesk.Revit.DB;

namespace MelviTro.Views;

// Typ stěny v nabídce; zaškrtnutý se při exportu zachová.
public class WallTypeInfo
{
    public string Name { get; set; } = "";
    public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
    public bool IsSelected { get; set; }
}
