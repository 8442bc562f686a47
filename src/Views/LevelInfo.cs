using Autodesk.Revit.DB;

namespace MelviTro.Views;

// Podlaží v nabídce k exportu; zaškrtnuté se exportuje.
public class LevelInfo
{
    public ElementId Id { get; set; } = ElementId.InvalidElementId;
    public string Name { get; set; } = "";
    public bool IsSelected { get; set; }
}
