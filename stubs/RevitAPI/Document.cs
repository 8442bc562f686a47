// Stand-in for Autodesk Revit's API (RevitAPI.dll). Revit is a CAD system that can't run here and is not rebuilt:
// this is a plain in-memory model with only the members that MelviTro, its example host and its tests call.
// Lengths are in feet, Revit's internal unit.
using System.Collections;
using System.Xml.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB;

public class Document
{
    private readonly Dictionary<ElementId, Element> _elements = new();
    private readonly List<FailureMessage> _warnings = new();
    private long _nextId = 1;
    internal readonly List<FailureMessage> PostedFailures = new();

    // A new document holds what a new Revit project holds: a phase, a level that is a building story and
    // an active plan view showing that phase.
    public Document(string pathName)
    {
        // Revit has no public Document constructor, and documents come from the application
        // opening or creating a file. Here the path is only stored and nothing is read from it, so
        // any path gives the same fresh model.
        PathName = pathName;
        Create = new Creation.Document(this);
        var phase = new Phase(this, "Nová konstrukce");
        var level = new Level(this, "Podlaží 1", 0);
        ActiveView = new View(this, level.Name, phase);
    }

    public string PathName { get; }
    public View ActiveView { get; set; }
    public Creation.Document Create { get; }
    internal IEnumerable<Element> Elements => _elements.Values;

    internal ElementId Add(Element element)
    {
        var id = new ElementId(_nextId++);
        _elements.Add(id, element);
        return id;
    }

    internal Dictionary<ElementId, Element> Snapshot() => new(_elements);

    internal void Restore(Dictionary<ElementId, Element> snapshot)
    {
        _elements.Clear();
        foreach (var pair in snapshot)
        {
            _elements.Add(pair.Key, pair.Value);
        }
    }

    public Element? GetElement(ElementId id) => _elements.GetValueOrDefault(id);

    /// <summary>
    /// Removes just this element and returns nothing, unlike Revit's Delete, which also removes
    /// dependent elements, returns the ids it deleted and needs an open transaction.
    /// </summary>
    public void Delete(ElementId id) => _elements.Remove(id);

    // One circuit per room of the level and phase.
    public PlanTopology get_PlanTopology(Level level, Phase phase) => new(Elements.OfType<Room>()
        .Where(r => r.LevelId == level.Id && r.get_Parameter(BuiltInParameter.ROOM_PHASE)!.AsElementId() == phase.Id));

    public void PostFailure(FailureMessage failure) => PostedFailures.Add(failure);

    public IList<FailureMessage> GetWarnings() => _warnings.ToList();

    internal void AddWarnings(IEnumerable<FailureMessage> warnings) => _warnings.AddRange(warnings);

    // Revit's energy analysis is not rebuilt: the gbXML holds the building and one Space per space element.
    public void Export(string? folder, string name, GBXMLExportOptions options)
    {
        XNamespace ns = "http://www.gbxml.org/schema";
        new XDocument(new XElement(ns + "gbXML",
            new XElement(ns + "Campus", new XAttribute("id", "campus"),
                new XElement(ns + "Building", new XAttribute("id", "building"),
                    Elements.OfType<Space>().Select(space => new XElement(ns + "Space",
                        new XAttribute("id", $"aim{space.Id}"), new XElement(ns + "Name", space.Name)))))))
            .Save(Path.Combine(folder ?? "", name));
    }

    // Revit's IFC exporter is not rebuilt: a small STEP text naming the project.
    public void Export(string? folder, string name, IFCExportOptions options)
    {
        var project = Path.GetFileNameWithoutExtension(PathName);
        File.WriteAllText(Path.Combine(folder ?? "", name),
            $"ISO-10303-21;\nHEADER;\nFILE_NAME('{name}');\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n" +
            $"#1=IFCPROJECT('{Guid.NewGuid():N}',$,'{project}',$,$,$,$,$,$);\nENDSEC;\nEND-ISO-10303-21;\n");
    }
}

public class ElementId : IEquatable<ElementId>
{
    private readonly long _value;

    public ElementId(long value) => _value = value;
    public ElementId(BuiltInCategory category) : this((long)category) { }

    public static ElementId InvalidElementId { get; } = new(-1);

    public bool Equals(ElementId? other) => other is not null && other._value == _value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value.ToString();
    public static bool operator ==(ElementId? left, ElementId? right) => left?.Equals(right) ?? right is null;
    public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);
}

public class LinkElementId
{
    public LinkElementId(ElementId hostElementId) => HostElementId = hostElementId;

    public ElementId HostElementId { get; }
    public override string ToString() => HostElementId.ToString();
}

public class Element
{
    private readonly Dictionary<BuiltInParameter, Parameter> _parameters = new();

    // An element is added to its document when it is made.
    protected Element(Document document, string name)
    {
        Document = document;
        Name = name;
        Id = document.Add(this);
    }

    public Document Document { get; }
    public ElementId Id { get; }
    public string Name { get; set; }
    public bool IsValidObject => Document.GetElement(Id) == this;
    public IEnumerable<Parameter> Parameters => _parameters.Values;
    protected ElementId TypeId { get; init; } = ElementId.InvalidElementId;

    public ElementId GetTypeId() => TypeId;

    public Parameter? get_Parameter(BuiltInParameter parameter) => _parameters.GetValueOrDefault(parameter);

    protected void AddParameter(BuiltInParameter parameter, object? value) =>
        _parameters[parameter] = new Parameter(this, parameter.ToString(), value);
}

public class ElementType : Element
{
    protected ElementType(Document document, string name) : base(document, name) =>
        AddParameter(BuiltInParameter.ALL_MODEL_DESCRIPTION, "");
}

public class Parameter
{
    private object? _value;

    internal Parameter(Element element, string name, object? value)
    {
        Element = element;
        Definition = new Definition(name);
        _value = value;
    }

    public Element Element { get; }
    public Definition Definition { get; }

    public double AsDouble() => _value switch { double d => d, int i => i, _ => 0 };
    public int AsInteger() => _value as int? ?? 0;
    public string? AsString() => _value as string;
    public string? AsValueString() => _value?.ToString();
    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

    /// <summary>
    /// Revit's Set overloads take a double, int, string or ElementId matching the parameter's
    /// storage type and need an open transaction; this one stores any object and always returns
    /// true.
    /// </summary>
    public bool Set(object value)
    {
        _value = value;
        return true;
    }
}

public class Definition
{
    internal Definition(string name) => Name = name;

    public string Name { get; }
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;

    /// <summary>
    /// Revit throws when a collector is enumerated before any filter is applied; this one yields
    /// every element the document held when the collector was made.
    /// </summary>
    public FilteredElementCollector(Document document) => _elements = document.Elements.ToList();

    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

    /// <summary>
    /// Only levels, rooms and spaces have a category here, so any OfCategory call drops every other
    /// element.
    /// </summary>
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => category == e switch
    {
        Level => BuiltInCategory.OST_Levels,
        Room => BuiltInCategory.OST_Rooms,
        Space => BuiltInCategory.OST_MEPSpaces,
        _ => (BuiltInCategory?)null,
    });

    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    private FilteredElementCollector Where(Func<Element, bool> predicate)
    {
        _elements = _elements.Where(predicate);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class XYZ
{
    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Normalize() => Divide(GetLength());
    public double DistanceTo(XYZ o) => (this - o).GetLength();
}

public class UV
{
    public UV(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }
    public double V { get; }
}

public enum BuiltInCategory { OST_Levels, OST_Rooms, OST_MEPSpaces }

public enum BuiltInParameter
{
    ALL_MODEL_DESCRIPTION,
    ANALYTICAL_HEAT_TRANSFER_COEFFICIENT,
    LEVEL_ELEV,
    LEVEL_IS_BUILDING_STORY,
    ROOM_NAME,
    ROOM_PHASE,
    ROOM_UPPER_LEVEL,
    ROOM_UPPER_OFFSET,
    VIEW_PHASE,
    WALL_KEY_REF_PARAM,
}
