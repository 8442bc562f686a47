// Stand-in for Revit's model elements (RevitAPI.dll): levels, phases, views, walls and their types,
// materials and ceilings, each holding the built-in parameters that MelviTro reads.
namespace Autodesk.Revit.DB;

public class Level : Element
{
    /// <summary>
    /// Revit levels and walls have no public constructors and are made by static Create methods
    /// inside a transaction; here constructing an element adds it to its document at once.
    /// </summary>
    public Level(Document document, string name, double elevation, bool isBuildingStory = true) : base(document, name)
    {
        AddParameter(BuiltInParameter.LEVEL_ELEV, elevation);
        AddParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, isBuildingStory ? 1 : 0);
    }

    public double Elevation => get_Parameter(BuiltInParameter.LEVEL_ELEV)!.AsDouble();
}

public class Phase : Element
{
    public Phase(Document document, string name) : base(document, name) { }
}

public class View : Element
{
    // A view without a phase (a sheet, a schedule) has no VIEW_PHASE parameter.
    public View(Document document, string name, Phase? phase) : base(document, name)
    {
        if (phase != null)
        {
            AddParameter(BuiltInParameter.VIEW_PHASE, phase.Id);
        }
    }
}

public class Material : Element
{
    public Material(Document document, string name) : base(document, name) =>
        AddParameter(BuiltInParameter.ALL_MODEL_DESCRIPTION, "");
}

public class CompoundStructure
{
    private readonly (ElementId MaterialId, double Width)[] _layers;

    public CompoundStructure(params (ElementId MaterialId, double Width)[] layers) => _layers = layers;

    public int LayerCount => _layers.Length;

    public ElementId GetMaterialId(int layerIndex) => _layers[layerIndex].MaterialId;

    public double GetLayerWidth(int layerIndex) => _layers[layerIndex].Width;
}

public class HostObjAttributes : ElementType
{
    private readonly CompoundStructure? _structure;

    protected HostObjAttributes(Document document, string name, CompoundStructure? structure) : base(document, name)
    {
        _structure = structure;
        AddParameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT, 0.0);
    }

    public CompoundStructure? GetCompoundStructure() => _structure;
}

public enum WallKind { Basic, Curtain }

public class WallType : HostObjAttributes
{
    public WallType(Document document, string name, WallKind kind, CompoundStructure? structure) : base(document, name, structure) =>
        Kind = kind;

    public WallKind Kind { get; }

    public double Width => GetCompoundStructure() is { } structure ? Enumerable.Range(0, structure.LayerCount).Sum(structure.GetLayerWidth) : 0;
}

public class Wall : Element
{
    // As in Revit, a wall is named after its type.
    public Wall(Document document, WallType type) : base(document, type.Name)
    {
        TypeId = type.Id;
        AddParameter(BuiltInParameter.WALL_KEY_REF_PARAM, 0);
    }
}

public class Ceiling : Element
{
    public Ceiling(Document document, string name) : base(document, name) { }
}
