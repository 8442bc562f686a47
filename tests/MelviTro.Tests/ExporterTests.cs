/*
 * Drives the ToLanreniaExporter steps one at a time against a Revit document built in each test,
 * then checks the model edits, the exported gbXML and the lists offered for picking. Each step is
 * called by name through TestSupport.Step in the order Export uses. A later step therefore sees
 * what an earlier one left: walls are deleted before spaces are made, and the analytical model is
 * built before the file is exported. The gbXML post-processing steps all work on one temp path, so
 * each reads what the previous one wrote. The other tests cover the level and wall-type
 * preselection, the version stamp on a root outside the gbXML namespace, and the room-warning
 * failure preprocessor.
 */
using System.Xml;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using MelviTro.Core.UseCases.ToLanreniaExporter;
using MelviTro.Views;
using Nice3point.Revit.Extensions;

namespace MelviTro.Tests;

// Export opens WPF dialogs first, which can't open here: its steps after them are called as Export calls them.
public class ExporterTests
{
    /// <summary>
    /// The exported elements sit in this default namespace, so every element lookup below has to
    /// combine it with the local name; a bare name would match nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.gbxml.org/schema";

    [Fact]
    public void ModelStepsDeleteUnkeptWallsAndCeilingsAndExportSpacesOfPickedLevels()
    {
        // The new document already holds exactly one phase and a level named Podlaží 1. Both
        // lookups below use Single, which throws if either is missing or duplicated.
        var document = new Document("Dům.rvt");
        var phase = new FilteredElementCollector(document).OfType<Phase>().Single();
        var ground = document.LevelNamed("Podlaží 1");
        var upper = new Level(document, "Podlaží 2", 10);
        var roof = new Level(document, "Střecha", 20);
        var brick = new Material(document, "Cihla");
        var keptWall = new Wall(document, new WallType(document, "Zdivo 300", WallKind.Basic, new CompoundStructure((brick.Id, 300d.FromMillimeters()))));
        var thin = new WallType(document, "Příčka 40", WallKind.Basic, new CompoundStructure((brick.Id, 40d.FromMillimeters())));
        var thinWall = new Wall(document, thin);
        var ceiling = new Ceiling(document, "Podhled");
        new Room(document, ground, phase, "101", "Obývák", new UV(0, 0), new UV(10, 10));
        new Room(document, upper, phase, "201", "Ložnice", new UV(0, 0), new UV(10, 10));
        new Room(document, roof, phase, "301", "Půda", new UV(0, 0), new UV(10, 10));
        var exporter = new ToLanreniaExporter(document);
        var gbXml = Path.GetTempFileName();

        // Only the 40 mm type is listed, so thinWall is expected to go with it and keptWall to
        // stay. The ceiling is expected to be deleted as well, even though nothing here names it.
        exporter.Step("DeleteSelectedWallsAndCeilings", new WizardResultObject { WallTypesToDelete = new List<WallType> { thin } });
        // Only ground and upper are picked, so the room on Střecha gets no space, and its name
        // must not appear among the exported spaces.
        exporter.Step("CreateSpacesForAnalyticalModel", phase, new List<Level> { ground, upper });
        exporter.Step("CreateAnalyticalModel", phase);
        exporter.Step("ExportGbXmlFileToTemp", gbXml);

        Assert.Equal((true, false, false), (keptWall.IsValidObject, thinWall.IsValidObject, ceiling.IsValidObject));
        Assert.NotNull(exporter.Step("GetEnergyModel"));
        // A space reaches up to the next picked level; on the last picked level, 15 m above its own.
        var spaces = new FilteredElementCollector(document).OfType<Space>()
            .Select(s => (s.Number, s.Name, s.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)!.AsElementId(),
                Math.Round(s.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)!.AsDouble().ToMillimeters())));
        // Worked case: 101 on Podlaží 1 reaches to the next picked level, Podlaží 2, with a zero
        // offset. 201 sits on the last picked level, so it keeps Podlaží 2 as its upper level with
        // a 15 000 mm offset. Střecha is ignored because it was not picked. Offsets are rounded to
        // whole millimetres so that unit-conversion noise does not break the comparison.
        Assert.Equal(new[] { ("101", "Obývák", upper.Id, 0d), ("201", "Ložnice", upper.Id, 15_000d) }, spaces);
        // The names are compared in sequence, so the file must list the spaces in the same order
        // as the collector returns them.
        Assert.Equal(new[] { "Obývák", "Ložnice" }, XDocument.Load(gbXml).Descendants(Ns + "Space").Select(s => s.Element(Ns + "Name")!.Value));
    }

    [Fact]
    public void GbXmlStepsStampVersionRebuildConstructionsResizeAndRetypeAirSurfaces()
    {
        var document = new Document("Dům.rvt");
        var brick = new Material(document, "Cihla");
        var insulation = new Material(document, "Izolace");
        var type = new WallType(document, "Zdivo 300", WallKind.Basic,
            new CompoundStructure((brick.Id, 250d.FromMillimeters()), (insulation.Id, 50d.FromMillimeters())));
        var wall = new Wall(document, type);
        var analysisSurface = new EnergyAnalysisSurface(document, "Povrch", wall.Id);
        var path = Path.GetTempFileName();
        // The template's {wall} and {surface} placeholders become the ids of the wall and its
        // analysis surface, so those template surfaces point at elements that exist in this
        // document.
        File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "model.xml"))
            .Replace("{wall}", wall.Id.ToString()).Replace("{surface}", analysisSurface.Id.ToString()));
        var exporter = new ToLanreniaExporter(document);

        // The four steps run on the same path in Export's order, so each one post-processes the
        // file the previous step left.
        exporter.Step("AddLanreniaExporterVersion", path);
        exporter.Step("ReplaceConstructionMaterials", path);
        exporter.Step("FixWidthHeightPostprocess", path);
        exporter.Step("FixToAirSurfacesPostprocess", path);

        var root = XDocument.Load(path).Root!;
        // ToDictionary throws on a repeated id, so every Surface in the template needs a distinct
        // id.
        var surfaces = root.Descendants(Ns + "Surface").ToDictionary(s => s.Attribute("id")!.Value);
        // Finds a direct child of the root, such as a Layer or a Material, by its id. Single fails
        // if the id is absent or appears twice.
        XElement ById(string name, string id) => root.Elements(Ns + name).Single(e => e.Attribute("id")!.Value == id);
        // The null-conditional read makes a missing attribute fail as an unequal value rather than
        // as a NullReferenceException.
        Assert.Equal(typeof(ToLanreniaExporter).Assembly.GetName().Version!.ToString(), root.Attribute("lanreniaExporterVersion")?.Value);

        // The wall's surface, and the one naming an analysis surface of the wall, get a Construction of the
        // wall type's layers, thicknesses in metres; the surface whose element is not in the model loses its reference.
        var construction = root.Elements(Ns + "Construction").Single();
        Assert.All(new[] { "wall", "viaAnalysis" }, id => Assert.Equal(construction.Attribute("id")!.Value, surfaces[id].Attribute("constructionIdRef")!.Value));
        Assert.Null(surfaces["missing"].Attribute("constructionIdRef"));
        var thicknesses = construction.Elements(Ns + "LayerId")
            .Select(l => ById("Layer", l.Attribute("layerIdRef")!.Value).Element(Ns + "MaterialId")!.Attribute("materialIdRef")!.Value)
            .Select(m => (double)ById("Material", m).Element(Ns + "Thickness")!);
        Assert.Equal(new[] { 0.25, 0.05 }, thicknesses);

        (double, double, double) Size(string id) => surfaces[id].Element(Ns + "RectangularGeometry")!.Elements().Where(e => e.Name.LocalName != "Tilt")
            .Select(e => (double)e).ToArray() is var v ? (v[0], v[1], v[2]) : default;
        Assert.Equal((5d, 3d, 15d), Size("wall"));
        // The surface whose construction reference was dropped is still resized.
        Assert.Equal((5d, 4d, 20d), Size("missing"));

        // Each id is paired with the surface type at the same position, for example oneSpace with
        // ExteriorWall and both noSpace and noTilt with Air.
        Assert.Equal(new[] { "ExteriorWall", "RaisedFloor", "InteriorWall", "Air", "Air" },
            new[] { "oneSpace", "twoSpacesFlat", "twoSpacesUpright", "noSpace", "noTilt" }.Select(id => surfaces[id].Attribute("surfaceType")!.Value));
    }

    [Fact]
    public void VersionStampRefusesAFileWithoutTheGbXmlRoot()
    {
        var path = Path.GetTempFileName();
        // The root is named gbXML but carries no namespace, so the step is expected to reject it
        // rather than stamp it. The step is public and static, so it is called directly.
        File.WriteAllText(path, "<gbXML><Campus /></gbXML>");

        Assert.Throws<XmlException>(() => ToLanreniaExporter.AddLanreniaExporterVersion(path));
    }

    [Fact]
    public void WallTypesRecommendedToKeep()
    {
        var document = new Document("");
        var brick = new Material(document, "Cihla");
        // Builds a wall type with one brick layer of the given thickness, or with no compound
        // structure for a curtain wall, and sets its heat transfer coefficient. It then places two
        // walls of that type and sets WALL_KEY_REF_PARAM to 1 on the first `flagged` of them.
        WallType Type(string name, double millimeters, double uValue = 0, int flagged = 0, WallKind kind = WallKind.Basic)
        {
            var type = new WallType(document, name, kind, kind == WallKind.Curtain ? null : new CompoundStructure((brick.Id, millimeters.FromMillimeters())));
            type.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT)!.Set(uValue);
            for (var i = 0; i < 2; i++)
            {
                new Wall(document, type).get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)!.Set(i < flagged ? 1 : 0);
            }

            return type;
        }

        Type("Zdivo 300", 300);
        Type("Příčka 40", 40);
        Type("Lehká obvodová stěna", 0, kind: WallKind.Curtain);
        Type("Všechny označené", 200, flagged: 2);
        Type("Jedna označená", 200, flagged: 1);
        Type("Lehká 250", 250, uValue: 0.1);
        Type("Těžká 250", 250, uValue: 0.2);

        // The step returns object, so the result is cast and keyed by type name; a repeated name
        // would make ToDictionary throw.
        var recommended = ((IList<WallTypeInfo>)new ToLanreniaExporter(document).Step("GetWallTypeObjects")!).ToDictionary(w => w.Name, w => w.IsSelected);

        // Expected cases: 40 mm is dropped while 300 mm and 200 mm are kept; a type with both
        // walls flagged is dropped, but one with a single flagged wall is kept. Of the two 250 mm
        // types, U 0.1 is dropped and U 0.2 is kept.
        Assert.Equal(new Dictionary<string, bool>
        {
            ["Zdivo 300"] = true, ["Příčka 40"] = false, ["Lehká obvodová stěna"] = true, ["Všechny označené"] = false,
            ["Jedna označená"] = true, ["Lehká 250"] = false, ["Těžká 250"] = true,
        }, recommended);
    }

    [Fact]
    public void LevelsArePreselectedWhenBuildingStoriesWithRooms()
    {
        var document = new Document("");
        var phase = new FilteredElementCollector(document).OfType<Phase>().Single();
        var attic = new Level(document, "Atika", 5, isBuildingStory: false);
        new Level(document, "Podlaží 2", 10);
        new Room(document, document.LevelNamed("Podlaží 1"), phase, "101", "Obývák", new UV(0, 0), new UV(5, 5));
        new Room(document, attic, phase, "A1", "Atika", new UV(0, 0), new UV(5, 5));

        var levels = (List<LevelInfo>)new ToLanreniaExporter(document).Step("GetLevelObjects")!;

        // Podlaží 1 is a building story with a room and is preselected. Atika has a room but is
        // not a building story, and Podlaží 2 has no room, so neither is preselected.
        Assert.Equal(new[] { ("Podlaží 1", true), ("Atika", false), ("Podlaží 2", false) }, levels.Select(l => (l.Name, l.IsSelected)));
    }

    [Fact]
    public void RoomWarningSwallowerDeletesOnlyRoomWarnings()
    {
        var document = new Document("");
        var other = new FailureDefinitionId(Guid.NewGuid());
        using var transaction = new Transaction(document, "ElleVia");
        transaction.Start();
        var options = transaction.GetFailureHandlingOptions();
        // The preprocessor sees the posted failures only when Commit runs, so the warnings are
        // read after the commit.
        options.SetFailuresPreprocessor(new RoomWarningSwallower());
        transaction.SetFailureHandlingOptions(options);
        document.PostFailure(new FailureMessage(BuiltInFailures.RoomFailures.RoomNotEnclosed));
        document.PostFailure(new FailureMessage(other));
        document.PostFailure(new FailureMessage(BuiltInFailures.RoomFailures.RoomsInSameRegionRooms));

        transaction.Commit();

        // Of the three posted failures, the two room failures are expected to be removed and only
        // the unrelated id to remain.
        Assert.Equal(new[] { other }, document.GetWarnings().Select(w => w.GetFailureDefinitionId()));
    }
}
