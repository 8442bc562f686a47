/*
 * Exports the active Revit model's energy-analysis geometry as gbXML, edits that XML, and writes
 * it out gzip-compressed with every byte XORed with a constant before and after compression.
 * Export drives everything: it reads the phase from the active view, shows a wizard for levels and
 * wall types, and asks for a target path. Inside a TransactionGroup that is rolled back in a
 * finally block, it deletes walls and ceilings, rebuilds MEP spaces, creates an energy analysis
 * detail model and exports gbXML to a temp file. Each post-processing pass then loads that file
 * into the shared _xdoc field, edits it and saves it back, so the passes must run one after
 * another. Construction, Layer and Material elements are rebuilt from Revit compound structures
 * through two caches that live as long as the instance.
 */
#region Namespaces

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using MelviTro.Commands;
using MelviTro.Views;
using Microsoft.Win32;
using Nice3point.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Level = Autodesk.Revit.DB.Level;
using Space = Autodesk.Revit.DB.Mechanical.Space;
using View = Autodesk.Revit.DB.View;

#endregion

namespace MelviTro.Core.UseCases.ToLanreniaExporter;

internal class ToLanreniaExporter
{
    /// <summary>
    /// Maps a Revit type element id (as a string) to the Construction XElement already added to the
    /// root. Every later surface of the same type reuses that element instead of creating another
    /// one. Entries are added only by GetOrCreateConstruction and are not cleared anywhere in this
    /// class.
    /// </summary>
    private Dictionary<string, XElement> _constructionCache = new Dictionary<string, XElement>();
    /// <summary>
    /// Maps "{materialId}_w{thicknessInMillimetres}" to a Material XElement, so one Revit material
    /// used at two thicknesses gets two Material elements, while repeated layers with the same
    /// material and thickness share one.
    /// </summary>
    private Dictionary<string, XElement> _materialCache = new Dictionary<string, XElement>();
    /// <summary>
    /// The gbXML namespace. Every lookup and every created element is qualified with it, and an
    /// unqualified XName would match nothing in the exported file.
    /// </summary>
    public static XNamespace ns = "http://www.gbxml.org/schema";

    /// <summary>
    /// Used by the opposite-surface pass: two azimuths must differ by at least 180 − 30 = 150
    /// degrees, and AreNormalsFacingEachOther uses the same angle to build its cosine threshold.
    /// </summary>
    private static double OppositeAzimuthToleranceDegrees = 30.0;
    /// <summary>
    /// Largest allowed difference between the raw Tilt values of two surfaces paired by the
    /// opposite-surface pass.
    /// </summary>
    private static double TiltToleranceDegrees = 10.0;
    /// <summary>
    /// Compared directly against perpendicular distances computed from the PolyLoop coordinates as
    /// they appear in the file; no unit conversion happens in between.
    /// </summary>
    private static double MaxOppositeSurfaceDistanceMeters = 1.0;
    /// <summary>
    /// Fraction 0.51 used three ways: as the minimum overlap relative to the smaller polygon, as
    /// the per-surface coverage needed to mark a surface, and as the accumulated coverage ratio
    /// needed in the second marking phase.
    /// </summary>
    private static double OverlapThreshold = 0.51;
    private static string InteriorWallType = "InteriorWall";
    
    /// <summary>
    /// An Air surface counts as a wall when |tilt − 90| ≤ 45, so tilts from 45 to 135 degrees
    /// inclusive are walls; 30 or 150 are not.
    /// </summary>
    private const double WallTiltCenter = 90.0;
    private const double WallTiltTolerance = 45.0;

    /// <summary>
    /// The document currently being post-processed. Each pass reassigns it by loading the file, and
    /// helpers such as GetConstructionThickness and GetOrCreateConstruction read it directly. Those
    /// helpers are therefore only meaningful while the pass that loaded the file is running.
    /// </summary>
    private XDocument _xdoc;
    /// <summary>
    /// Revit document that all collectors, transactions and element lookups in this class work
    /// against; set by the constructor.
    /// </summary>
    public Document Document;

    /// <summary>
    /// Loads the file separately from _xdoc, adds a lanreniaExporterVersion attribute carrying the
    /// executing assembly's version to the gbXML root, and saves. Because it writes the file
    /// directly, it must run between passes and not while a pass holds _xdoc. XElement.Add throws
    /// when an attribute with that name already exists, so calling this twice on the same file
    /// fails.
    /// </summary>
    public static void AddLanreniaExporterVersion(string filePath)
    {
        string? version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        XDocument document = XDocument.Load(filePath);
        // XDocument.Element returns the root only when its name is exactly {gbXML namespace}gbXML.
        // A root without the namespace reaches the XmlException branch.
        var gbxmlElement = document.Element(ns + "gbXML");
        if (gbxmlElement != null)
        {
            gbxmlElement.Add(new XAttribute("lanreniaExporterVersion", version));
            document.Save(filePath);
        }
        else
        {
            throw new XmlException("The gbXML root element was not found.");
        }
    }

    /// <summary>
    /// For each Space, adds wall footprint to the floor area and the volume taken up by surface
    /// thickness to the air volume, then writes the enlarged Area and Volume back. Exterior
    /// surfaces count their full thickness and interior ones half of it, the idea being that a
    /// centred interior wall belongs half to each side. A missing file is logged and skipped; any
    /// other load error propagates to the caller.
    /// </summary>
    private void FixCenteredWallsToOuterPositioned(string tempPath)
    {
        // Načítání XML dokumentu
        try
        {
            _xdoc = XDocument.Load(tempPath);
        }
        catch (FileNotFoundException)
        {
            Logging.Information($"Soubor nebyl nalezen: {tempPath}");
            return;
        }

        // Najít hlavní strukturu
        var root = _xdoc.Root;
        // A missing Campus makes building null as well, so the method returns before
        // campus.Elements is used below.
        var campus = root?.Element(ns + "Campus");
        var building = campus?.Element(ns + "Building");

        if (building == null)
        {
            Logging.Information("gbXML soubor neobsahuje Building element");
            return;
        }

        // Surfaces are indexed under every spaceIdRef they carry, so a surface between two spaces
        // is counted in both. Only Surface children placed directly under Campus are indexed.
        // Constructions are gathered from Building and from direct root children, grouped by id
        // with the first one kept, and those without an id are dropped.
        var spaces = building.Elements(ns + "Space");

        // Najít všechny Surface elementy globálně (může být v Campus nebo v Building)
        var allSurfaces = campus.Elements(ns + "Surface")
            .SelectMany(surface =>
                surface.Elements(ns + "AdjacentSpaceId")
                    .Select(adjSpace => new
                        {
                            Surface = surface,
                            SpaceId = adjSpace.Attribute("spaceIdRef")?.Value
                        }))
            .Where(x => !string.IsNullOrEmpty(x.SpaceId))
            .GroupBy(x => x.SpaceId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Surface).ToList());

        // Najít všechny Construction elementy globálně (mohou být v Campus nebo v Building)
        var allConstructions = building.Elements(ns + "Construction")
            .Concat(root.Descendants(ns + "Construction")
                .Where(c => c.Parent == root))
            .GroupBy(c => c.Attribute("id")?.Value ?? "")
            .Where(g => !string.IsNullOrEmpty(g.Key))
            .ToDictionary(g => g.Key, g => g.First());

        // Projít všechny Space a aktualizovat jejich Area a Volume
        foreach (var space in spaces)
        {
            // Each space is processed in its own try block. A failure is logged, that space keeps
            // whatever was already written to it, and the remaining spaces and the final save
            // still go ahead.
            try
            {
                var spaceId = space.Attribute("id")?.Value;
                if (string.IsNullOrEmpty(spaceId))
                    continue;

                // A space with no adjacent surfaces is left untouched: no new Area or Volume and
                // no AnalysisParameters.
                if (!allSurfaces.TryGetValue(spaceId, out var surfaces))
                    continue;

                // Získat původní hodnoty Area a Volume ze Space
                var floorArea = GetDoubleValue(space, ns + "Area") ?? 0;
                // A missing or non-numeric Area or Volume is treated as 0, so the result then
                // consists only of the computed additions.
                var volume = GetDoubleValue(space, ns + "Volume") ?? 0;

                // Výpočet nové Area
                var wallArea = 0.0;
                // Accumulators for this space only; they are added to the original values after
                // all of its surfaces are summed.
                var volumeChange = 0.0;

                foreach (var surface in surfaces)
                {
                    // Zkontrolovat, zda Surface je ExteriorWall, InteriorWall, Ceiling, InteriorFloor, ExteriorFloor, SlabOnGrade, UndergroundSlab nebo UndergroundWall
                    var surfaceType = surface.Attribute("surfaceType")?.Value ?? "";

                    // Exterior means one of the six types listed in IsExteriorSurface; every other
                    // type, including Air and Shade, takes the half-thickness branches below.
                    var isExteriorSurface = IsExteriorSurface(surfaceType);

                    // Najít odpovídající RectangularGeometry v Surface elementu
                    var thickness = GetConstructionThickness(surface, allConstructions, ns);
                    // A surface with no resolvable thickness, width or area is skipped completely
                    // and adds to neither area nor volume.
                    if (thickness <= 0)
                        continue;

                    // Získat šířku z RectangularGeometry
                    var width = GetWidthFromSurface(surface, ns);
                    if (width <= 0)
                        continue;

                    // Získat Area z RectangularGeometry
                    var area = GetAreaFromSurface(surface, ns);
                    if (area <= 0)
                        continue;

                    // Footprint of the wall seen from above: thickness × width. For example,
                    // thickness 0.3 and width 5 add 1.5 for an ExteriorWall but 0.75 for an
                    // InteriorWall, because the other half belongs to the neighbouring space.
                    if (IsWall(surfaceType))
                    {
                        if (isExteriorSurface)
                        {
                            wallArea += thickness * width;
                        }
                        else
                        {
                            wallArea += thickness * width * 0.5;
                        }
                    }

                    // Výpočet objemu
                    // Pro Ceiling: objem = Area * tloušťka
                    if (IsCeiling(surfaceType))
                    {
                        // A ceiling adds its full area × thickness. Ceiling is never an exterior
                        // type, so no half-thickness case exists here.
                        volumeChange += area * thickness;
                    }
                    // Pro InteriorFloor, ExteriorFloor, SlabOnGrade a UndergroundSlab: 
                    // - vnější podlahy: objem = Area * tloušťka (celá tloušťka)
                    // - InteriorFloor: objem = 0 (žádná změna)
                    else if (IsFloor(surfaceType))
                    {
                        // InteriorFloor is not exterior, so it adds nothing; SlabOnGrade,
                        // UndergroundSlab and ExteriorFloor add their full area × thickness.
                        if (isExteriorSurface)
                        {
                            volumeChange += area * thickness;
                        }
                    }
                    // Pro stěny (ExteriorWall nebo InteriorWall): vnější celá tloušťka, vnitřní půlka
                    else if (IsWall(surfaceType))
                    {
                        // Example: a wall of area 10 and thickness 0.3 adds 3.0 when exterior and
                        // 1.5 when interior. IsWall covers only ExteriorWall and InteriorWall, so
                        // UndergroundWall falls to the branch below.
                        if (isExteriorSurface)
                        {
                            volumeChange += area * thickness;
                        }
                        else
                        {
                            volumeChange += area * thickness * 0.5;
                        }
                    }
                    // Pro ostatní typy: vnější celá tloušťka, vnitřní půlka
                    else
                    {
                        // Remaining types: Roof and UndergroundWall are exterior and add their
                        // full thickness; anything else, such as Air, adds half.
                        if (isExteriorSurface)
                        {
                            volumeChange += area * thickness;
                        }
                        else
                        {
                            volumeChange += area * thickness * 0.5;
                        }
                    }
                }

                // Přidat vypočítanou změnu Area a Volume k původním hodnotám
                var newArea = floorArea + wallArea;
                // The AnalysisParameters written next receive the original floorArea and volume,
                // not the new ones, so the unmodified figures stay in the file next to the
                // enlarged Area and Volume elements.
                var newVolume = volume + volumeChange;

                // Aktualizovat nebo vytvořit AnalysisParameter pro FloorArea v Space
                SetOrUpdateAnalysisParameter(space, ns, "FloorArea", "SquareMeters", "FloorArea", floorArea);

                // Aktualizovat nebo vytvořit AnalysisParameter pro AirVolume v Space
                SetOrUpdateAnalysisParameter(space, ns, "AirVolume", "CubicMeter", "AirVolume", volume);

                // Aktualizovat nebo vytvořit prvek Area
                SetOrUpdateElement(space, ns + "Area", newArea);

                // Aktualizovat nebo vytvořit prvek Volume
                SetOrUpdateElement(space, ns + "Volume", newVolume);
            }
            catch (Exception ex)
            {
                Logging.Information($"Chyba při zpracování Space: {ex.Message}");
            }
        }

        // Uložit výsledný dokument zpět do tempPath
        _xdoc.Save(tempPath);

        Logging.Information($"FixCenteredWallsToOuterPositioned dokončen. Soubor uložen: {tempPath}");
    }

    /// <summary>
    /// Returns null when the child element is missing or cannot be parsed. NumberStyles.Any with
    /// the invariant culture also accepts group separators, so "1,234.5" becomes 1234.5.
    /// </summary>
    private double? GetDoubleValue(XElement element, XName elementName)
    {
        var subElement = element.Element(elementName);
        if (subElement == null)
            return null;

        if (double.TryParse(subElement.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Total thickness of a surface's construction, as the sum of the Thickness values of the
    /// materials on its layers. Example: layers whose materials have Thickness 0.015 and 0.2 give
    /// 0.215. Layers and materials are found by scanning the whole of _xdoc on every call.
    /// </summary>
    private double GetConstructionThickness(XElement surface, Dictionary<string, XElement> constructions, XNamespace ns)
    {
        var constructionIdRef = surface.Attribute("constructionIdRef")?.Value;
        if (string.IsNullOrEmpty(constructionIdRef))
            return 0;

        if (!constructions.TryGetValue(constructionIdRef, out var construction))
            return 0;

        // Načíst LayerId reference vrstev
        var layerIds = construction.Elements(ns + "LayerId")
            .Select(l => l.Attribute("layerIdRef")?.Value)
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        // A construction without LayerId children gives 0, which makes the caller skip the
        // surface.
        if (layerIds.Count == 0)
            return 0;

        // Najít vrstvy podle IDREF
        var layers = _xdoc.Descendants(ns + "Layer")
            .Where(l => layerIds.Contains(l.Attribute("id")?.Value))
            .ToList();

        var totalThickness = 0.0;
        foreach (var layer in layers)
        {
            // Najít MaterialId v vrstvě
            var materialElement = layer.Element(ns + "MaterialId");
            var materialIdRef = materialElement?.Attribute("materialIdRef")?.Value;
            // A layer without a materialIdRef contributes nothing. A material that is missing or
            // has an unparsable Thickness is skipped in the same way, without an error.
            if (string.IsNullOrEmpty(materialIdRef))
                continue;

            // Najít materiál podle IDREF a získat z něj Thickness
            var material = _xdoc.Descendants(ns + "Material")
                .FirstOrDefault(m => m.Attribute("id")?.Value == materialIdRef);

            if (material != null)
            {
                var thicknessElement = material.Element(ns + "Thickness");
                if (thicknessElement != null)
                {
                    if (double.TryParse(thicknessElement.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var thickness))
                    {
                        totalThickness += thickness;
                    }
                }
            }
        }

        return totalThickness;
    }

    /// <summary>
    /// Reads RectangularGeometry/Width, which FixWidthHeightPostprocess can recompute earlier in
    /// the chain. Returns 0 when the element is missing or not a number, and the caller treats 0 as
    /// "skip this surface".
    /// </summary>
    private double GetWidthFromSurface(XElement surface, XNamespace ns)
    {
        var rectGeometry = surface.Element(ns + "RectangularGeometry");
        if (rectGeometry == null)
            return 0;

        // Použít Width element pokud existuje
        var widthElement = rectGeometry.Element(ns + "Width");
        if (widthElement == null)
            return 0;

        if (double.TryParse(widthElement.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var width))
            return width;

        return 0;
    }

    /// <summary>
    /// Same contract as GetWidthFromSurface, but for RectangularGeometry/Area.
    /// </summary>
    private double GetAreaFromSurface(XElement surface, XNamespace ns)
    {
        var rectGeometry = surface.Element(ns + "RectangularGeometry");
        if (rectGeometry == null)
            return 0;

        var areaElement = rectGeometry.Element(ns + "Area");
        if (areaElement == null)
            return 0;

        if (double.TryParse(areaElement.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var area))
            return area;

        return 0;
    }

    /// <summary>
    /// Finds the first AnalysisParameter whose parameterType matches case-insensitively and
    /// rewrites its attributes, Name and ParameterValue. A missing Name is inserted as the first
    /// child and a missing ParameterValue is appended. If several parameters share the type, only
    /// the first is updated. Values use the invariant culture, so the decimal separator is always
    /// '.'.
    /// </summary>
    private void SetOrUpdateAnalysisParameter(XElement space, XNamespace ns, string parameterType, string unit, string parameterName, double parameterValue)
    {
        var analysisParameter = space.Elements(ns + "AnalysisParameter")
            .FirstOrDefault(ap => string.Equals(ap.Attribute("parameterType")?.Value, parameterType, StringComparison.OrdinalIgnoreCase));

        var parameterValueString = parameterValue.ToString(CultureInfo.InvariantCulture);

        if (analysisParameter == null)
        {
            analysisParameter = new XElement(ns + "AnalysisParameter",
                new XAttribute("parameterType", parameterType),
                new XAttribute("unit", unit),
                new XElement(ns + "Name", parameterName),
                new XElement(ns + "ParameterValue", parameterValueString));
            space.Add(analysisParameter);
        }
        else
        {
            analysisParameter.SetAttributeValue("parameterType", parameterType);
            analysisParameter.SetAttributeValue("unit", unit);
            var nameElement = analysisParameter.Element(ns + "Name");
            if (nameElement == null)
            {
                analysisParameter.AddFirst(new XElement(ns + "Name", parameterName));
            }
            else
            {
                nameElement.Value = parameterName;
            }

            var paramValueElement = analysisParameter.Element(ns + "ParameterValue");
            if (paramValueElement == null)
            {
                analysisParameter.Add(new XElement(ns + "ParameterValue", parameterValueString));
            }
            else
            {
                paramValueElement.Value = parameterValueString;
            }
        }
    }

    /// <summary>
    /// Width, Height and Area computed for one surface. Only CalculateGeometryFromPlanar returns
    /// all three to FixWidthHeightPostprocess; the two dimension helpers fill Area with 0 or with
    /// their own polygon area.
    /// </summary>
    private class GeometryData
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Area { get; set; }
    }

    /// <summary>
    /// Exact, case-sensitive match against six gbXML surface types. Anything else, including
    /// InteriorWall, Ceiling, InteriorFloor, Shade and Air, counts as interior.
    /// </summary>
    private bool IsExteriorSurface(string surfaceType)
    {
        return surfaceType == "ExteriorWall" || surfaceType == "Roof" || surfaceType == "SlabOnGrade" ||
               surfaceType == "UndergroundSlab" || surfaceType == "UndergroundWall" || surfaceType == "ExteriorFloor";
    }

    /// <summary>
    /// Only the exact string "Ceiling"; it is kept separate from IsFloor so ceilings get their own
    /// volume rule.
    /// </summary>
    private bool IsCeiling(string surfaceType) => surfaceType == "Ceiling";

    /// <summary>
    /// Floor-like types for the volume rule. Roof is not included and falls to the generic branch
    /// of the caller.
    /// </summary>
    private bool IsFloor(string surfaceType) => surfaceType == "InteriorFloor" || surfaceType == "SlabOnGrade" || 
        surfaceType == "UndergroundSlab" || surfaceType == "ExteriorFloor";

    /// <summary>
    /// Gives surfaces exported as Air a concrete type, chosen from how many distinct spaces they
    /// touch and from their tilt. The Air match ignores case, and the list is built before the loop
    /// so changing surfaceType does not disturb the enumeration.
    /// </summary>
    private void FixToAirSurfacesPostprocess(string filePath)
    {
        try
        {
            _xdoc = XDocument.Load(filePath);
        }
        catch (FileNotFoundException)
        {
            Logging.Information($"Soubor nebyl nalezen: {filePath}");
            return;
        }

        var airSurfaces = _xdoc.Descendants(ns + "Surface")
            .Where(surface => string.Equals(surface.Attribute("surfaceType")?.Value, "Air", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var surface in airSurfaces)
        {
            try
            {
                // Duplicate AdjacentSpaceId entries are removed from the XML before
                // classification, so the saved file no longer lists one space twice.
                RemoveDuplicateAdjacentSpaces(surface);

                var targetSurfaceType = GetTargetSurfaceType(surface);
                // null means there are no usable space ids or no numeric tilt; such a surface
                // stays Air.
                if (string.IsNullOrEmpty(targetSurfaceType))
                {
                    continue;
                }

                var currentAttribute = surface.Attribute("surfaceType");
                // The attribute still holds Air at this point, and every target type differs from
                // it, so in practice this check passes and the attribute is written.
                if (currentAttribute != null && currentAttribute.Value == targetSurfaceType)
                {
                    continue;
                }

                surface.SetAttributeValue("surfaceType", targetSurfaceType);
            }
            catch (Exception ex)
            {
                Logging.Information($"Chyba při zpracování surface {surface.Attribute("id")?.Value}: {ex.Message}");
            }
        }

        _xdoc.Save(filePath);
    }

    /// <summary>
    /// Decision table: one distinct adjacent space gives ExteriorWall whatever the tilt; two or
    /// more spaces and a tilt from 45 to 135 give InteriorWall; two or more spaces with any other
    /// tilt give RaisedFloor. Example: tilt 0 between two spaces becomes RaisedFloor. Both inputs
    /// must be known before any type is returned.
    /// </summary>
    private string? GetTargetSurfaceType(XElement surface)
    {
        var isInterior = GetIsInteriorSurface(surface);
        var isWall = GetIsWallSurface(surface);

        if (isInterior == null || isWall == null)
        {
            return null;
        }

        if (isInterior == false)
        {
            return "ExteriorWall";
        }

        if (isWall == false)
        {
            return "RaisedFloor";
        }

        return "InteriorWall";
    }

    /// <summary>
    /// Reads RectangularGeometry/Tilt. Returns null when it is missing or non-numeric, otherwise
    /// whether it lies within WallTiltTolerance of 90 degrees (135 gives true, 136 gives false).
    /// </summary>
    private bool? GetIsWallSurface(XElement surface)
    {
        var tiltElement = surface.Element(ns + "RectangularGeometry")?.Element(ns + "Tilt");
        if (tiltElement == null)
        {
            return null;
        }

        if (!double.TryParse(
                tiltElement.Value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var tilt))
        {
            return null;
        }

        return Math.Abs(tilt - WallTiltCenter) <= WallTiltTolerance;
    }

    /// <summary>
    /// Counts distinct non-blank spaceIdRef values, ignoring case, so "S1" and "s1" count as one.
    /// Returns null when there are none, true for two or more, and false for exactly one.
    /// </summary>
    private bool? GetIsInteriorSurface(XElement surface)
    {
        var adjacentSpaceIds = surface.Elements(ns + "AdjacentSpaceId")
            .Select(a => a.Attribute("spaceIdRef")?.Value)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!adjacentSpaceIds.Any())
        {
            return null;
        }

        return adjacentSpaceIds.Count > 1;
    }

    /// <summary>
    /// Keeps the first AdjacentSpaceId for each trimmed, case-insensitive id and removes later
    /// repeats. Blank entries are left in place. ToList takes a snapshot first, because removing
    /// nodes while enumerating the live sequence would break the loop.
    /// </summary>
    private void RemoveDuplicateAdjacentSpaces(XElement surface)
    {
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var adjacentSpaceNode in surface.Elements(ns + "AdjacentSpaceId").ToList())
        {
            var spaceId = adjacentSpaceNode.Attribute("spaceIdRef")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(spaceId))
            {
                continue;
            }

            if (!seenIds.Add(spaceId))
            {
                adjacentSpaceNode.Remove();
            }
        }
    }

    /// <summary>
    /// Recomputes Width, Height and Area inside RectangularGeometry from each surface's
    /// PlanarGeometry polygon. The Building check only decides whether the pass runs; the loop
    /// itself walks every Surface in the document. RectangularGeometry is created before the
    /// computation, so a surface whose geometry cannot be computed still ends up with an empty
    /// RectangularGeometry.
    /// </summary>
    private void FixWidthHeightPostprocess(string filePath)
    {
        try
        {
            _xdoc = XDocument.Load(filePath);
        }
        catch (FileNotFoundException)
        {
            Logging.Information($"Soubor nebyl nalezen: {filePath}");
            return;
        }

        // Najít hlavní strukturu
        var campus = _xdoc.Root?.Element(ns + "Campus");
        var building = campus?.Element(ns + "Building");

        if (building == null)
        {
            Logging.Information("gbXML soubor neobsahuje Building element");
            return;
        }

        // Projít všechny Surface elementy
        foreach (var surface in _xdoc.Descendants(ns + "Surface"))
        {
            // Per-surface try: a failure is logged and that surface keeps whatever values it
            // already had.
            try
            {
                // Získat PlanarGeometry
                var planarGeometry = surface.Element(ns + "PlanarGeometry");
                if (planarGeometry == null)
                    continue;

                var surfaceType = surface.Attribute("surfaceType")?.Value ?? "";
                
                // Získat nebo vytvořit RectangularGeometry
                var rectangularGeometry = surface.Element(ns + "RectangularGeometry");
                if (rectangularGeometry == null)
                {
                    rectangularGeometry = new XElement(ns + "RectangularGeometry");
                    surface.Add(rectangularGeometry);
                }

                // Vypočítat geometrii z PlanarGeometry
                var geometryData = CalculateGeometryFromPlanar(planarGeometry, rectangularGeometry, surfaceType, ns);
                // null means the polygon has fewer than three numeric points or the computation
                // threw an exception.
                if (geometryData == null)
                    continue;

                // Aktualizovat nebo vytvořit prvky v RectangularGeometry
                SetOrUpdateElement(rectangularGeometry, ns + "Width", geometryData.Width);
                SetOrUpdateElement(rectangularGeometry, ns + "Height", geometryData.Height);
                SetOrUpdateElement(rectangularGeometry, ns + "Area", geometryData.Area);
            }
            catch (Exception ex)
            {
                Logging.Information($"Chyba při zpracování Surface: {ex.Message}");
            }
        }

        // Uložit výsledný dokument zpět do filePath
        _xdoc.Save(filePath);

        Logging.Information($"FixWidthHeightPostprocess dokončen. Soubor uložen: {filePath}");
    }

    /// <summary>
    /// Parses the PolyLoop points (each needs at least three numeric coordinates; others are
    /// skipped) and gets the area from CalculatePolygonArea. Walls take their width from a
    /// horizontal cut, and their height is derived from it: a 10 m² wall 4 m wide gets height 2.5.
    /// All three values are rounded to 6 decimals. Any exception is logged and turned into null.
    /// </summary>
    private GeometryData CalculateGeometryFromPlanar(XElement planarGeometry, XElement rectangularGeometry, string surfaceType, XNamespace ns)
    {
        try
        {
            // Načíst PolyLoop
            var polyLoop = planarGeometry.Element(ns + "PolyLoop");
            if (polyLoop == null)
                return null;

            // Extrahovat všechny CartesianPoint
            var cartesianPoints = polyLoop.Elements(ns + "CartesianPoint").ToList();
            var coordinates = new List<XYZ>();

            foreach (var point in cartesianPoints)
            {
                var coords = point.Elements(ns + "Coordinate").ToList();
                if (coords.Count >= 3)
                {
                    if (double.TryParse(coords[0].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var x) &&
                        double.TryParse(coords[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var y) &&
                        double.TryParse(coords[2].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var z))
                    {
                        coordinates.Add(new XYZ(x, y, z));
                    }
                }
            }

            if (coordinates.Count < 3)
                return null;

            // Vypočítat Area
            var area = CalculatePolygonArea(coordinates);

            // Podle typu surface určit Width a Height
            double width, height;

            // Only ExteriorWall and InteriorWall take this branch. The helper's own Height and
            // Area are ignored here.
            if (IsWall(surfaceType))
            {
                // Pro stěny: Height = Area / Width
                var wallDimensions = CalculateWallDimensions(coordinates, rectangularGeometry, ns);
                width = wallDimensions.Width;
                height = area / width;
            }
            else if (IsFloorOrRoof(surfaceType))
            {
                // SlabOnGrade, Roof, Ceiling and InteriorFloor take this branch; other horizontal
                // types such as ExteriorFloor, UndergroundSlab and RaisedFloor fall to the
                // bounding-box branch.
                var floorRoofDimensions = CalculateFloorOrRoofDimensions(coordinates);
                width = floorRoofDimensions.Width;
                height = floorRoofDimensions.Height;
            }
            else
            {
                // Pro ostatní - nejdelší rozměr jako Width, prostřední jako Height
                var minX = coordinates.Min(p => p.X);
                var maxX = coordinates.Max(p => p.X);
                var minY = coordinates.Min(p => p.Y);
                var maxY = coordinates.Max(p => p.Y);
                var minZ = coordinates.Min(p => p.Z);
                var maxZ = coordinates.Max(p => p.Z);
                
                var dimX = maxX - minX;
                var dimY = maxY - minY;
                var dimZ = maxZ - minZ;
                
                var maxDim = Math.Max(Math.Max(dimX, dimY), dimZ);
                // Middle extent equals sum − min − max. Example: extents 3, 0 and 2 give max 3 and
                // middle 3 + 0 + 2 − 0 − 3 = 2, so width 3 and height 2.
                var middleDim = dimX + dimY + dimZ - Math.Min(Math.Min(dimX, dimY), dimZ) - maxDim;
                
                width = maxDim;
                height = middleDim;
            }

            return new GeometryData
            {
                Width = Math.Round(width, 6),
                Height = Math.Round(height, 6),
                Area = Math.Round(area, 6)
            };
        }
        catch (Exception ex)
        {
            Logging.Information($"Chyba při výpočtu geometrie: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Exact match on the two wall types; UndergroundWall is deliberately outside this set.
    /// </summary>
    private bool IsWall(string surfaceType)
    {
        return surfaceType == "ExteriorWall" || surfaceType == "InteriorWall";
    }

    /// <summary>
    /// Types whose width and height come from CalculateFloorOrRoofDimensions.
    /// </summary>
    private bool IsFloorOrRoof(string surfaceType)
    {
        return surfaceType == "SlabOnGrade" || surfaceType == "Roof" || surfaceType == "Ceiling" || surfaceType == "InteriorFloor";
    }


    /// <summary>
    /// Wall width is taken as the length of the polygon's cross-section 1 mm above its lowest point
    /// (0.001 in coordinate units). Edges crossing that height are interpolated, the points are
    /// de-duplicated and chained together. Example: corners (0,0,0), (4,0,0), (4,0,3), (0,0,3). The
    /// vertical edges cross z = 0.001 at (4,0) and (0,0), giving width 4. Height is the vertical
    /// extent of the points.
    /// </summary>
    private GeometryData CalculateWallDimensions(List<XYZ> coordinates, XElement rectangularGeometry, XNamespace ns)
    {

        var minZ = coordinates.Min(p => p.Z);

        // Výška řezu 1 mm nad nejnižším bodem
        var centerZ = minZ + 0.001;

        // Najít všechny hrany, které jsou blízko centerZ
        var edgesAtCenter = new List<XYZ>();
        var hasEdgesAtCenter = false;
        for (var i = 0; i < coordinates.Count; i++)
        {
            var current = coordinates[i];
            var next = coordinates[(i + 1) % coordinates.Count];

            // Zkontrolovat, zda tato hrana je blízko centerZ
            // Hrana je blízko centerZ, pokud:
            // 1. Obě její koncové body jsou blízko centerZ
            // 2. Nebo hrana protíná centerZ (jeden bod je nad, druhý pod)
            if (Math.Abs(current.Z - centerZ) < 0.000001 && Math.Abs(next.Z - centerZ) < 0.000001)
            {
                // Obě koncové body jsou blízko centerZ - přidat oba
                edgesAtCenter.Add(new XYZ(current.X, current.Y, centerZ));
                edgesAtCenter.Add(new XYZ(next.X, next.Y, centerZ));
                hasEdgesAtCenter = true;
            }
            else if ((current.Z <= centerZ && next.Z >= centerZ) || (current.Z >= centerZ && next.Z <= centerZ))
            {
                // Hrana protíná centerZ - vypočítat interpolaci
                if (Math.Abs(next.Z - current.Z) > 0.000001)
                {
                    // t is the fraction along the edge where it reaches centerZ. Example: from z =
                    // 0 to z = 3, t = 0.001 / 3.
                    var t = (centerZ - current.Z) / (next.Z - current.Z);
                    var interpolatedX = current.X + t * (next.X - current.X);
                    var interpolatedY = current.Y + t * (next.Y - current.Y);
                    edgesAtCenter.Add(new XYZ(interpolatedX, interpolatedY, centerZ));
                    hasEdgesAtCenter = true;
                }
            }
            // Také přidat body, které jsou blízko centerZ (i když ne hrany)
            if (Math.Abs(current.Z - centerZ) < 0.000001)
            {
                edgesAtCenter.Add(new XYZ(current.X, current.Y, centerZ));
                hasEdgesAtCenter = true;
            }
        }

        // Použít pouze unikátní body (zaokrouhleno na 6 desetinných míst)
        var uniqueEdges = edgesAtCenter
            .GroupBy(p => new { X = Math.Round(p.X, 6), Y = Math.Round(p.Y, 6) })
            .Select(g => g.First())
            .ToList();

        // Pokud máme alespoň 2 body, vypočítat šířku jako délku perimetru
        var width = 0.0;
        if (uniqueEdges.Count >= 2)
        {
            if (uniqueEdges.Count > 2)
            {
                // Seřadit body podle úhlu kolem centra
                var centerX = uniqueEdges.Average(p => p.X);
                var centerY = uniqueEdges.Average(p => p.Y);
                // With more than two points, sorting by angle around their mean orders them along
                // the outline before the segment lengths are summed.
                uniqueEdges = uniqueEdges.OrderBy(p => Math.Atan2(p.Y - centerY, p.X - centerX)).ToList();
            }

            // The loop stops at Count − 1, so the closing segment back to the first point is not
            // added; the width is an open chain. With two points it is simply their distance.
            for (var i = 0; i < uniqueEdges.Count - 1; i++)
            {
                var next = (i + 1) % uniqueEdges.Count;
                var dx = uniqueEdges[next].X - uniqueEdges[i].X;
                var dy = uniqueEdges[next].Y - uniqueEdges[i].Y;
                width += Math.Sqrt(dx * dx + dy * dy);
            }
        }

        // Fallback when no cut points were found or they lie on top of each other: the sum of the
        // XY lengths of all polygon edges except the closing one, ignoring Z.
        if (!hasEdgesAtCenter || width < 0.000001)
        {
            // Pokud nemáme hrany v centru, vypočítat šířku jako délku perimetru ze všech souřadnic
            width = 0.0;
            for (var i = 0; i < coordinates.Count - 1; i++)
            {
                var next = (i + 1) % coordinates.Count;
                var dx = coordinates[next].X - coordinates[i].X;
                var dy = coordinates[next].Y - coordinates[i].Y;
                width += Math.Sqrt(dx * dx + dy * dy);
            }
        }

        // The caller uses only Width from this result; its height comes from area / width instead.
        var maxZ = coordinates.Max(p => p.Z);
        var height = maxZ - minZ;

        return new GeometryData
        {
            Width = width,
            Height = height,
            Area = 0 // Nebude se používat
        };
    }

    /// <summary>
    /// For four points whose opposite sides match within 0.001 (a rectangle or parallelogram),
    /// width is the longer side and height the shorter one: 6 × 4 gives 6 and 4. Any other shape
    /// gets width 1 and height equal to its area, so width × height still equals the area (an L
    /// shape of area 30 gives 1 and 30).
    /// </summary>
    private GeometryData CalculateFloorOrRoofDimensions(List<XYZ> coordinates)
    {
        if (coordinates.Count == 4)
        {
            var dist1 = coordinates[0].DistanceTo(coordinates[1]);
            var dist2 = coordinates[1].DistanceTo(coordinates[2]);
            var dist3 = coordinates[2].DistanceTo(coordinates[3]);
            var dist4 = coordinates[3].DistanceTo(coordinates[0]);

            if (Math.Abs(dist1 - dist3) < 0.001 && Math.Abs(dist2 - dist4) < 0.001)
            {
                var len1 = Math.Max(dist1, dist2);
                var len2 = Math.Min(dist1, dist2);

                return new GeometryData { Width = len1, Height = len2, Area = 0 };
            }
        }
        var polygonArea = CalculatePolygonArea(coordinates);
        return new GeometryData { Width = 1, Height = polygonArea, Area = polygonArea };
    }

    /// <summary>
    /// Area of a planar polygon. When one axis spans less than 10% of the smaller of the other two
    /// spans, the polygon is treated as lying in that plane and the shoelace formula is applied to
    /// the other two coordinates. Otherwise the areas of triangles fanned out from the first vertex
    /// are added.
    /// </summary>
    private double CalculatePolygonArea(List<XYZ> coordinates)
    {
        if (coordinates.Count < 3)
            return 0;

        var area = 0.0;

        // Určit, ve které rovině je polygon (XY, XZ nebo YZ) pro lepší určení Area
        var rangeX = coordinates.Max(p => p.X) - coordinates.Min(p => p.X);
        var rangeY = coordinates.Max(p => p.Y) - coordinates.Min(p => p.Y);
        var rangeZ = coordinates.Max(p => p.Z) - coordinates.Min(p => p.Z);

        // Example: a horizontal 5 × 5 square has rangeZ 0 < 0.5, so it uses the XY shoelace and
        // gets area 25. A vertical wall in the XZ plane fails this test and passes the next one.
        if (rangeZ < Math.Min(rangeX, rangeY) * 0.1)
        {
            // XY rovina
            for (var i = 0; i < coordinates.Count; i++)
            {
                var j = (i + 1) % coordinates.Count;
                area += coordinates[i].X * coordinates[j].Y;
                area -= coordinates[j].X * coordinates[i].Y;
            }
            area = Math.Abs(area) / 2.0;
        }
        else if (rangeY < Math.Min(rangeX, rangeZ) * 0.1)
        {
            // XZ rovina
            for (var i = 0; i < coordinates.Count; i++)
            {
                var j = (i + 1) % coordinates.Count;
                area += coordinates[i].X * coordinates[j].Z;
                area -= coordinates[j].X * coordinates[i].Z;
            }
            area = Math.Abs(area) / 2.0;
        }
        else if (rangeX < Math.Min(rangeY, rangeZ) * 0.1)
        {
            // YZ rovina
            for (var i = 0; i < coordinates.Count; i++)
            {
                var j = (i + 1) % coordinates.Count;
                area += coordinates[i].Y * coordinates[j].Z;
                area -= coordinates[j].Y * coordinates[i].Z;
            }
            area = Math.Abs(area) / 2.0;
        }
        else
        {
            // Obecný 3D polygon - použít cross product metodu
            if (coordinates.Count < 3)
                return 0;
                
            var v1 = coordinates[1] - coordinates[0];
            var v2 = coordinates[2] - coordinates[0];
            var normal = v1.CrossProduct(v2);
            var normalLength = normal.GetLength();
            
            if (normalLength > 0.000001)
            {
                area = normalLength / 2.0;
                
                // Pokud máme více bodů, sečíst plochy trojúhelníků z prvního bodu
                if (coordinates.Count > 3)
                {
                    var totalArea = 0.0;
                    for (var i = 1; i < coordinates.Count - 1; i++)
                    {
                        var v1Temp = coordinates[i] - coordinates[0];
                        var v2Temp = coordinates[i + 1] - coordinates[0];
                        var cross = v1Temp.CrossProduct(v2Temp);
                        totalArea += cross.GetLength() / 2.0;
                    }
                    area = totalArea;
                }
            }
        }

        return area;
    }

    /// <summary>
    /// Updates the first child with this name or appends a new one, using invariant-culture text so
    /// that 2.5 is written as "2.5".
    /// </summary>
    private void SetOrUpdateElement(XElement parent, XName elementName, double value)
    {
        var element = parent.Element(elementName);
        var valueString = value.ToString(CultureInfo.InvariantCulture);

        if (element == null)
        {
            parent.Add(new XElement(elementName, valueString));
        }
        else
        {
            element.Value = valueString;
        }
    }

    /// <summary>
    /// Stores the document; the XML caches start empty and are filled while constructions are
    /// rebuilt.
    /// </summary>
    public ToLanreniaExporter(Document doc)
    {
        Document = doc;
    }

    /// <summary>
    /// Pairs Surfaces that face each other closely and overlap, retypes them as InteriorWall, and
    /// logs how many were changed. Surfaces that cannot be parsed into a SurfaceInfo are left out.
    /// The file is saved even when nothing was marked.
    /// </summary>
    private void OppositeSurfacePostprocess(string filePath)
    {
        try
        {
            _xdoc = XDocument.Load(filePath);
        }
        catch (FileNotFoundException)
        {
            Logging.Information($"Soubor nebyl nalezen: {filePath}");
            return;
        }

        if (_xdoc.Root == null)
        {
            Logging.Information("gbXML soubor nemá kořenový element.");
            return;
        }

        var surfaces = _xdoc.Descendants(ns + "Surface")
            .Select(TryCreateSurfaceInfo)
            .Where(info => info != null)
            .ToList();

        var modifiedCount = MarkOppositeSurfacesAsInteriorWalls(surfaces);

        _xdoc.Save(filePath);
        Logging.Information($"Opposite surface analysis marked {modifiedCount} surface(s) as {InteriorWallType}.");
    }

    /// <summary>
    /// Builds the geometric description used for pairing. It needs an id, both geometry blocks, a
    /// numeric Azimuth and Tilt, at least three points and an area of at least 1e-6. The normal
    /// comes from azimuth and tilt rather than from the points, so its direction follows whatever
    /// the exporter wrote into RectangularGeometry.
    /// </summary>
    private SurfaceInfo? TryCreateSurfaceInfo(XElement surface)
    {
        var id = surface.Attribute("id")?.Value;
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var rectangularGeometry = surface.Element(ns + "RectangularGeometry");
        var planarGeometry = surface.Element(ns + "PlanarGeometry");
        if (rectangularGeometry == null || planarGeometry == null)
        {
            return null;
        }

        if (!TryParseDouble(rectangularGeometry.Element(ns + "Azimuth")?.Value, out var azimuth))
        {
            return null;
        }

        if (!TryParseDouble(rectangularGeometry.Element(ns + "Tilt")?.Value, out var tilt))
        {
            return null;
        }

        if (!TryParsePolygonPoints(planarGeometry, out var points))
        {
            return null;
        }

        var area = CalculatePolygonArea3D(points);
        if (area < 1e-6)
        {
            return null;
        }

        var centroid = CalculateCentroid(points);
        var normal = CalculateNormalFromAzimuthAndTilt(azimuth, tilt);
        if (normal is null)
        {
            return null;
        }

        return new SurfaceInfo
        {
            Id = id,
            Azimuth = azimuth,
            Tilt = tilt,
            Centroid = centroid,
            Normal = normal,
            Element = surface,
            Points = points,
            Area = area
        };
    }

    /// <summary>
    /// Checks every pair once (n·(n−1)/2 checks). A pair must pass the azimuth, tilt, facing,
    /// distance and overlap filters. A surface is marked directly when the intersection covers at
    /// least 51% of it, and its partner collects that intersection area. A second phase then marks
    /// surfaces whose collected area from several partners reaches 51% of their own area. Returns
    /// how many surfaces were actually retyped.
    /// </summary>
    private int MarkOppositeSurfacesAsInteriorWalls(List<SurfaceInfo> surfaces)
    {
        var updatedSurfaceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lookup by id, ignoring case; when ids repeat, the first SurfaceInfo wins, both for the
        // area reference and for retyping.
        var surfaceLookup = surfaces
            .Where(s => !string.IsNullOrWhiteSpace(s.Id))
            .GroupBy(s => s.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var surfacesToMark = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var coverageContributions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        for (var firstIndex = 0; firstIndex < surfaces.Count; firstIndex++)
        {
            var first = surfaces[firstIndex];
            for (var secondIndex = firstIndex + 1; secondIndex < surfaces.Count; secondIndex++)
            {
                var second = surfaces[secondIndex];

                //Skip surfaces if their azimuths are close enough
                if (GetAzimuthDifference(first.Azimuth, second.Azimuth) < (180 - OppositeAzimuthToleranceDegrees))
                {
                    continue;
                }

                //Skip surfaces which don't have the same angle
                if(Math.Abs((first.Tilt - second.Tilt)) > TiltToleranceDegrees)
                {
                    continue;
                }

                //Skip surfaces which don't face each other
                if (!AreNormalsFacingEachOther(first, second))
                {
                    continue;
                }

                //Skip surfaces which are too far apart to be "connectable"
                var planeDistance = CalculatePlaneGap(first, second);
                // NaN appears only when points or normals are missing; either NaN or a gap above
                // the limit rejects the pair.
                if (double.IsNaN(planeDistance) || planeDistance > MaxOppositeSurfaceDistanceMeters)
                {
                    continue;
                }

                var overlapAssessment = AssessOverlap(first, second);
                if (overlapAssessment is null)
                {
                    continue;
                }

                // Example: areas 4 and 10 with an intersection of 3.6 give coverages 0.9 and 0.36,
                // so only the first is marked here, and the second has 3.6 added to its
                // accumulated coverage.
                var firstHasFullCoverage = overlapAssessment.FirstCoverage >= OverlapThreshold;
                var secondHasFullCoverage = overlapAssessment.SecondCoverage >= OverlapThreshold;

                if (!firstHasFullCoverage && !secondHasFullCoverage)
                {
                    continue;
                }

                if (firstHasFullCoverage)
                {
                    surfacesToMark.Add(first.Id!);
                    AddCoverageContribution(coverageContributions, second.Id!, overlapAssessment.IntersectionArea);
                }

                if (secondHasFullCoverage)
                {
                    surfacesToMark.Add(second.Id!);
                    AddCoverageContribution(coverageContributions, first.Id!, overlapAssessment.IntersectionArea);
                }
            }
        }

        // Second phase: a large surface faced by several smaller ones can still be marked.
        // Example: area 10 with two intersections of 3 gives 6 / 10 = 0.6 ≥ 0.51.
        foreach (var coverage in coverageContributions)
        {
            if (!surfaceLookup.TryGetValue(coverage.Key, out var referenceSurface))
            {
                continue;
            }

            if (referenceSurface.Area <= 1e-6)
            {
                continue;
            }

            var coverageRatio = coverage.Value / referenceSurface.Area;
            if (coverageRatio >= OverlapThreshold)
            {
                surfacesToMark.Add(referenceSurface.Id);
            }
        }

        // Ids are marked only after all pairs are evaluated, so retyping does not change which
        // later pairs match.
        foreach (var id in surfacesToMark)
        {
            if (surfaceLookup.TryGetValue(id, out var matchedSurface))
            {
                SetSurfaceTypeToInteriorWall(matchedSurface, updatedSurfaceIds);
            }
        }

        return updatedSurfaceIds.Count;
    }

    /// <summary>
    /// Retypes one surface, keeping its first listed space as the single reference. A surface
    /// without any space id is left unchanged and is not added to updatedSurfaceIds.
    /// </summary>
    private void SetSurfaceTypeToInteriorWall(SurfaceInfo surface, HashSet<string> updatedSurfaceIds)
    {
        if (surface?.Element == null)
        {
            return;
        }

        var referenceSpaceId = GetAdjacentSpaceIds(surface.Element).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(referenceSpaceId))
        {
            return;
        }

        UpdateSurfaceTypeAttributes(surface.Element, referenceSpaceId);
        updatedSurfaceIds.Add(surface.Id);
    }

    /// <summary>
    /// Lazy iterator over trimmed, non-blank spaceIdRef values in document order; callers here read
    /// only the first value.
    /// </summary>
    private IEnumerable<string> GetAdjacentSpaceIds(XElement surfaceElement)
    {
        if (surfaceElement == null)
        {
            yield break;
        }

        foreach (var adjacentSpaceNode in surfaceElement.Elements(ns + "AdjacentSpaceId"))
        {
            var spaceId = adjacentSpaceNode.Attribute("spaceIdRef")?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(spaceId))
            {
                yield return spaceId;
            }
        }
    }

    /// <summary>
    /// Sets surfaceType to InteriorWall, removes every AdjacentSpaceId and adds two identical
    /// entries that both point to primarySpaceId and carry their own surfaceType attribute. Any
    /// other space the surface listed before is no longer referenced.
    /// </summary>
    private void UpdateSurfaceTypeAttributes(XElement surfaceElement, string primarySpaceId)
    {
        surfaceElement.SetAttributeValue("surfaceType", InteriorWallType);

        foreach (var node in surfaceElement.Elements(ns + "AdjacentSpaceId").ToList())
        {
            node.Remove();
        }

        for (var i = 0; i < 2; i++)
        {
            var entry = new XElement(
                ns + "AdjacentSpaceId",
                new XAttribute("spaceIdRef", primarySpaceId),
                new XAttribute("surfaceType", InteriorWallType));
            surfaceElement.Add(entry);
        }
    }

    /// <summary>
    /// Gap between two surfaces: the smaller of the two directional results. Each direction is the
    /// smallest perpendicular distance from any vertex of one surface to the other's plane, which
    /// passes through its first point with its azimuth/tilt normal. A vertex touching the other
    /// plane makes the gap 0.
    /// </summary>
    private double CalculatePlaneGap(SurfaceInfo first, SurfaceInfo second)
    {
        if (first?.Points == null || second?.Points == null)
        {
            return double.NaN;
        }

        var firstToSecond = GetMinimumDistanceToPlane(first.Points, second.Points.FirstOrDefault(), second.Normal);
        var secondToFirst = GetMinimumDistanceToPlane(second.Points, first.Points.FirstOrDefault(), first.Normal);

        if (double.IsNaN(firstToSecond))
        {
            return secondToFirst;
        }

        if (double.IsNaN(secondToFirst))
        {
            return firstToSecond;
        }

        return Math.Min(firstToSecond, secondToFirst);
    }

    /// <summary>
    /// planeNormal is normalised in CalculateNormalFromAzimuthAndTilt, so the absolute dot product
    /// is the true perpendicular distance. An empty point list returns NaN instead of
    /// double.MaxValue.
    /// </summary>
    private double GetMinimumDistanceToPlane(IReadOnlyList<XYZ> samplePoints, XYZ planePoint, XYZ planeNormal)
    {
        if (samplePoints == null || samplePoints.Count == 0 || planePoint == null || planeNormal == null)
        {
            return double.NaN;
        }

        var minimum = double.MaxValue;
        foreach (var point in samplePoints)
        {
            var delta = point - planePoint;
            var distance = Math.Abs(delta.DotProduct(planeNormal));
            if (distance < minimum)
            {
                minimum = distance;
            }
        }

        return minimum;
    }

    /// <summary>
    /// The first normal must point towards the second centroid and the second normal back towards
    /// the first. cos(330°) = cos(30°) ≈ 0.866, so each normal may deviate up to 30 degrees from
    /// the line joining the centroids. Coincident centroids give no direction and return false.
    /// </summary>
    private bool AreNormalsFacingEachOther(SurfaceInfo first, SurfaceInfo second)
    {
        if (first?.Normal == null || second?.Normal == null)
        {
            return false;
        }

        var connection = second.Centroid - first.Centroid;
        var connectionLength = connection.GetLength();
        if (connectionLength < 1e-6)
        {
            return false;
        }

        var normalizedConnection = connection.Divide(connectionLength);
        var firstAlignment = first.Normal.DotProduct(normalizedConnection);
        var secondAlignment = second.Normal.DotProduct(normalizedConnection);
        var cosThreshold = Math.Cos((360 - OppositeAzimuthToleranceDegrees) * (Math.PI / 180.0));

        return firstAlignment >= cosThreshold && secondAlignment <= -cosThreshold;
    }

    /// <summary>
    /// Adds to the running intersection total for a surface; blank ids and non-positive areas are
    /// ignored.
    /// </summary>
    private void AddCoverageContribution(Dictionary<string, double> accumulator, string surfaceId, double area)
    {
        if (string.IsNullOrWhiteSpace(surfaceId) || area <= 0)
        {
            return;
        }

        if (accumulator.TryGetValue(surfaceId, out var existing))
        {
            accumulator[surfaceId] = existing + area;
        }
        else
        {
            accumulator[surfaceId] = area;
        }
    }

    /// <summary>
    /// Projects both polygons onto the plane of the first (origin at its centroid), orders them
    /// counter-clockwise, and clips the second polygon by the first. From the intersection it
    /// computes what fraction of each polygon is covered. overlapRatio is the intersection divided
    /// by the smaller area, which equals the larger of the two coverages; below 0.51 the pair is
    /// rejected with null.
    /// </summary>
    private OverlapAssessment? AssessOverlap(SurfaceInfo first, SurfaceInfo second)
    {
        if (first?.Points == null || second?.Points == null)
        {
            return null;
        }

        if (first.Points.Count < 3 || second.Points.Count < 3)
        {
            return null;
        }

        var basis = CreatePlaneBasis(first.Normal);
        var uAxis = basis.U;
        var vAxis = basis.V;
        var firstCentroid = first.Centroid;

        // Both polygons use the same origin and axes, so their 2D coordinates are directly
        // comparable; the second polygon's offset along the normal is dropped by the projection.
        var firstProjected = EnsureCounterClockwise(ProjectPolygonToPlane(first.Points, firstCentroid, uAxis, vAxis));
        var secondProjected = EnsureCounterClockwise(ProjectPolygonToPlane(second.Points, firstCentroid, uAxis, vAxis));

        if (firstProjected.Count < 3 || secondProjected.Count < 3)
        {
            return null;
        }

        var firstArea = Math.Abs(CalculatePolygonArea2D(firstProjected));
        var secondArea = Math.Abs(CalculatePolygonArea2D(secondProjected));
        if (firstArea < 1e-6 || secondArea < 1e-6)
        {
            return null;
        }

        // Sutherland–Hodgman clipping treats each edge of the clip polygon as a half-plane, so the
        // result is the exact intersection only when the first polygon is convex.
        var intersection = ClipPolygon(secondProjected, firstProjected);
        if (intersection.Count < 3)
        {
            return null;
        }

        var intersectionArea = Math.Abs(CalculatePolygonArea2D(intersection));
        if (intersectionArea < 1e-6)
        {
            return null;
        }

        var firstCoverage = intersectionArea / firstArea;
        var secondCoverage = intersectionArea / secondArea;
        var overlapRatio = intersectionArea / Math.Min(firstArea, secondArea);

        if (overlapRatio < OverlapThreshold)
        {
            return null;
        }

        return new OverlapAssessment(firstArea, secondArea, intersectionArea, firstCoverage, secondCoverage);
    }

    /// <summary>
    /// Builds two unit axes in the plane perpendicular to normal. The reference axis is Z unless
    /// the normal is close to vertical, then Y, with X if the cross product still vanishes.
    /// Example: normal (0,1,0) uses Z, giving u = (1,0,0) and v = normal × u = (0,0,−1). A zero or
    /// null normal falls back to the world X and Y axes.
    /// </summary>
    private (XYZ U, XYZ V) CreatePlaneBasis(XYZ normal)
    {
        if (normal == null || normal.GetLength() < 1e-6)
        {
            return (XYZ.BasisX, XYZ.BasisY);
        }

        var normalized = normal.Normalize();
        var reference = Math.Abs(normalized.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisY;
        var u = normalized.CrossProduct(reference);
        if (u.GetLength() < 1e-6)
        {
            reference = XYZ.BasisX;
            u = normalized.CrossProduct(reference);
        }

        u = u.Normalize();
        var v = normalized.CrossProduct(u).Normalize();
        return (u, v);
    }

    /// <summary>
    /// Expresses each point as (dot with basisX, dot with basisY) relative to origin. Consecutive
    /// points within 1e-6 are merged, and a closing point equal to the first is removed, so the
    /// clipper gets no zero-length edges.
    /// </summary>
    private List<Point2D> ProjectPolygonToPlane(IReadOnlyList<XYZ> points, XYZ origin, XYZ basisX, XYZ basisY)
    {
        var projected = new List<Point2D>(points.Count);
        foreach (var point in points)
        {
            var delta = point - origin;
            var x = delta.DotProduct(basisX);
            var y = delta.DotProduct(basisY);
            var projectedPoint = new Point2D(x, y);
            if (projected.Any() && projected.Last().IsAlmostEqualTo(projectedPoint))
            {
                continue;
            }

            projected.Add(projectedPoint);
        }

        if (projected.Count > 2 && projected.First().IsAlmostEqualTo(projected.Last()))
        {
            projected.RemoveAt(projected.Count - 1);
        }

        return projected;
    }

    /// <summary>
    /// Reverses the list in place when its signed area is negative; IsInside treats the left side
    /// of each edge as inside, which holds only for counter-clockwise clip polygons.
    /// </summary>
    private List<Point2D> EnsureCounterClockwise(List<Point2D> polygon)
    {
        if (polygon.Count < 3)
        {
            return polygon;
        }

        if (GetSignedArea(polygon) < 0)
        {
            polygon.Reverse();
        }

        return polygon;
    }

    private double CalculatePolygonArea2D(List<Point2D> polygon)
    {
        return Math.Abs(GetSignedArea(polygon));
    }

    /// <summary>
    /// Shoelace formula: positive for counter-clockwise order. Example: (0,0), (1,0), (1,1), (0,1)
    /// gives 2 / 2 = 1.
    /// </summary>
    private double GetSignedArea(List<Point2D> polygon)
    {
        double area = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area / 2.0;
    }

    /// <summary>
    /// Clips subject against each edge of clip in turn, keeping inside points and adding edge
    /// intersections where the outline crosses. If the subject is entirely clipped away, the loop
    /// stops early and returns an empty list.
    /// </summary>
    private List<Point2D> ClipPolygon(List<Point2D> subject, List<Point2D> clip)
    {
        if (subject.Count < 3 || clip.Count < 3)
        {
            return new List<Point2D>();
        }

        // The working list starts as a copy, so the caller's subject list is not modified.
        var output = new List<Point2D>(subject);
        for (int i = 0; i < clip.Count; i++)
        {
            var edgeStart = clip[i];
            var edgeEnd = clip[(i + 1) % clip.Count];
            var input = output.ToList();
            output.Clear();

            if (!input.Any())
            {
                break;
            }

            var previous = input.Last();
            foreach (var current in input)
            {
                var currentInside = IsInside(current, edgeStart, edgeEnd);
                var previousInside = IsInside(previous, edgeStart, edgeEnd);

                if (currentInside)
                {
                    if (!previousInside)
                    {
                        output.Add(ComputeIntersection(previous, current, edgeStart, edgeEnd));
                    }

                    output.Add(current);
                }
                else if (previousInside)
                {
                    output.Add(ComputeIntersection(previous, current, edgeStart, edgeEnd));
                }

                previous = current;
            }
        }

        return output;
    }

    /// <summary>
    /// Cross product of the edge direction with the vector to the point. A value ≥ −1e-9 means the
    /// point lies to the left of the edge or on it, so points on the boundary count as inside.
    /// </summary>
    private bool IsInside(Point2D point, Point2D edgeStart, Point2D edgeEnd)
    {
        const double epsilon = 1e-9;
        return (edgeEnd.X - edgeStart.X) * (point.Y - edgeStart.Y) - (edgeEnd.Y - edgeStart.Y) * (point.X - edgeStart.X) >= -epsilon;
    }

    /// <summary>
    /// Writes both lines as a·x + b·y = c and solves them with Cramer's rule. When the lines are
    /// (nearly) parallel, the determinant is below 1e-9 and the end of the first segment is
    /// returned instead.
    /// </summary>
    private Point2D ComputeIntersection(Point2D line1Start, Point2D line1End, Point2D line2Start, Point2D line2End)
    {
        var a1 = line1End.Y - line1Start.Y;
        var b1 = line1Start.X - line1End.X;
        var c1 = a1 * line1Start.X + b1 * line1Start.Y;

        var a2 = line2End.Y - line2Start.Y;
        var b2 = line2Start.X - line2End.X;
        var c2 = a2 * line2Start.X + b2 * line2Start.Y;

        var determinant = a1 * b2 - a2 * b1;
        if (Math.Abs(determinant) < 1e-9)
        {
            return line1End;
        }

        var x = (b2 * c1 - b1 * c2) / determinant;
        var y = (a1 * c2 - a2 * c1) / determinant;
        return new Point2D(x, y);
    }

    /// <summary>
    /// Immutable 2D point in the projected plane; IsAlmostEqualTo compares each coordinate
    /// separately within the tolerance.
    /// </summary>
    private readonly struct Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public bool IsAlmostEqualTo(Point2D other, double tolerance = 1e-6)
        {
            return Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance;
        }
    }

    /// <summary>
    /// Collects points whose first three Coordinate values parse. Returns false with an empty list
    /// when fewer than three remain. A closing point repeating the first is dropped.
    /// NumberStyles.Float rejects group separators, so "1,5" is skipped here although
    /// GetDoubleValue would accept it.
    /// </summary>
    private bool TryParsePolygonPoints(XElement planarGeometry, out List<XYZ> points)
    {
        points = new List<XYZ>();
        var polyLoop = planarGeometry.Element(ns + "PolyLoop");
        if (polyLoop == null)
        {
            return false;
        }

        foreach (var cartesianPoint in polyLoop.Elements(ns + "CartesianPoint"))
        {
            var coordinates = cartesianPoint.Elements(ns + "Coordinate").ToList();
            if (coordinates.Count >= 3 &&
                TryParseDouble(coordinates[0].Value, out var x) &&
                TryParseDouble(coordinates[1].Value, out var y) &&
                TryParseDouble(coordinates[2].Value, out var z))
            {
                points.Add(new XYZ(x, y, z));
            }
        }

        if (points.Count < 3)
        {
            points.Clear();
            return false;
        }

        if (points.First().DistanceTo(points.Last()) < 1e-6)
        {
            points.RemoveAt(points.Count - 1);
        }

        return true;
    }

    /// <summary>
    /// Plain average of the vertices, not an area-weighted centroid; an empty input gives the
    /// origin.
    /// </summary>
    private XYZ CalculateCentroid(IReadOnlyCollection<XYZ> points)
    {
        if (points == null || points.Count == 0)
        {
            return new XYZ(0, 0, 0);
        }

        var averageX = points.Average(p => p.X);
        var averageY = points.Average(p => p.Y);
        var averageZ = points.Average(p => p.Z);

        return new XYZ(averageX, averageY, averageZ);
    }

    /// <summary>
    /// Half the length of the summed cross products of consecutive vertices, which is the area of
    /// any planar polygon in any orientation. Example: the unit square in XY sums to (0,0,2),
    /// giving area 1.
    /// </summary>
    private double CalculatePolygonArea3D(IReadOnlyList<XYZ> points)
    {
        if (points == null || points.Count < 3)
        {
            return 0;
        }

        var normal = new XYZ(0, 0, 0);
        for (var i = 0; i < points.Count; i++)
        {
            var current = points[i];
            var next = points[(i + 1) % points.Count];
            normal += current.CrossProduct(next);
        }

        return normal.GetLength() / 2.0;
    }

    /// <summary>
    /// Float style with the invariant culture, used by all opposite-surface parsing; null or
    /// non-numeric input returns false.
    /// </summary>
    private static bool TryParseDouble(string value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Azimuth is measured clockwise from +Y (its sine goes to X, its cosine to Y), and tilt is
    /// measured from +Z. Example: azimuth 90 and tilt 90 give (1,0,0); tilt 0 gives (0,0,1) for any
    /// azimuth.
    /// </summary>
    private XYZ CalculateNormalFromAzimuthAndTilt(double azimuth, double tilt)
    {
        var tiltRad = DegreesToRadians(tilt);
        var azimuthRad = DegreesToRadians(NormalizeAngle(azimuth));

        var nx = Math.Sin(tiltRad) * Math.Sin(azimuthRad);
        var ny = Math.Sin(tiltRad) * Math.Cos(azimuthRad);
        var nz = Math.Cos(tiltRad);

        var normal = new XYZ(nx, ny, nz);
        if (normal.GetLength() < 1e-6)
        {
            return null;
        }

        return normal.Normalize();
    }

    /// <summary>
    /// Smallest angle between two bearings, from 0 to 180. Example: 350 and 10 differ by 340, which
    /// is folded to 20.
    /// </summary>
    private double GetAzimuthDifference(double firstAzimuth, double secondAzimuth)
    {
        var normalizedFirst = NormalizeAngle(firstAzimuth);
        var normalizedSecond = NormalizeAngle(secondAzimuth);
        var difference = Math.Abs(normalizedFirst - normalizedSecond) % 360.0;
        if (difference > 180)
        {
            difference = 360 - difference;
        }

        return difference;
    }

    /// <summary>
    /// Maps any angle into [0, 360): −30 becomes 330 and 720 becomes 0.
    /// </summary>
    private double NormalizeAngle(double angle)
    {
        var normalized = angle % 360.0;
        if (normalized < 0)
        {
            normalized += 360.0;
        }

        return normalized;
    }

    private static double DegreesToRadians(double degrees) => Math.PI / 180.0 * degrees;

    /// <summary>
    /// Parsed geometry of one exported surface together with its XElement, so that pairing results
    /// can be written straight back to the document.
    /// </summary>
    private sealed class SurfaceInfo
    {
        public string? Id { get; set; }
        public double Azimuth { get; set; }
        public double Tilt { get; set; }
        public XYZ? Centroid { get; set; }
        public XYZ? Normal { get; set; }
        public XElement? Element { get; set; }
        public IReadOnlyList<XYZ>? Points { get; set; }
        public double Area { get; set; }
    }

    /// <summary>
    /// Areas of both projected polygons and of their intersection, plus coverages as fractions from
    /// 0 to 1 of each polygon's own area.
    /// </summary>
    private sealed class OverlapAssessment
    {
        public OverlapAssessment(double firstArea, double secondArea, double intersectionArea, double firstCoverage, double secondCoverage)
        {
            FirstArea = firstArea;
            SecondArea = secondArea;
            IntersectionArea = intersectionArea;
            FirstCoverage = firstCoverage;
            SecondCoverage = secondCoverage;
        }

        public double FirstArea { get; }
        public double SecondArea { get; }
        public double IntersectionArea { get; }
        public double FirstCoverage { get; }
        public double SecondCoverage { get; }
    }


    /// <summary>
    /// Rebuilds the Construction elements from Revit data. All existing Construction elements are
    /// removed, and each Surface is mapped back to its Revit element and type. The Construction for
    /// that type is then created or reused and referenced from the surface. Layer and Material
    /// elements already in the file are not removed. When the Building is missing, the method
    /// returns before saving, so the removals are not written.
    /// </summary>
    public void ReplaceConstructionMaterials(string filePath)
    {
        try
        {
            _xdoc = XDocument.Load(filePath);
        }
        catch (FileNotFoundException)
        {
            Logging.Information($"Soubor nebyl nalezen: {filePath}");
            return;
        }

        // All exported Constructions are removed up front; each surface gets a rebuilt one below,
        // and surfaces whose Revit element cannot be resolved lose their constructionIdRef.
        List<XElement> constructionsToRemove = new List<XElement>(_xdoc.Descendants(ns + "Construction"));

        // Removal happens first so that every constructionIdRef left in the file points either to
        // a rebuilt Construction or to nothing; every failure path below removes the reference.
        foreach (var construction in constructionsToRemove)
        {
            construction.Remove();
        }

        // Najít hlavní strukturu
        var campus = _xdoc.Root?.Element(ns + "Campus");
        var building = campus?.Element(ns + "Building");

        if (building == null)
        {
            Logging.Information("gbXML soubor neobsahuje Building element");
            return;
        }

        // Projít všechny Surface elementy
        foreach (var surface in _xdoc.Descendants(ns + "Surface"))
        {
            // Any exception for one surface is logged and its constructionIdRef removed;
            // processing continues with the next surface.
            try
            {
                var revitElement = GetRevitElement(surface);
                if (revitElement == null || !revitElement.IsValidObject)
                {
                    Logging.Information($"Revit prvek pro surface {surface} nebyl nalezen nebo není platný");
                    surface.Attribute("constructionIdRef")?.Remove();
                    continue;
                }

                var typeElement = GetTypeElement(revitElement);
                if (typeElement == null)
                {
                    Logging.Information($"Typ prvku pro ID {revitElement.Id} nebyl nalezen");
                    surface.Attribute("constructionIdRef")?.Remove();
                    continue;
                }
                
                // Needs the Revit model in its exported state, which is why Export calls this
                // before rolling back the transaction group.
                var construction = GetOrCreateConstruction(Document, revitElement, typeElement, ns, building, _constructionCache);
                if (construction == null)
                {
                    Logging.Information($"Nepodařilo se vytvořit Construction pro prvek {revitElement.Id}");
                    surface.Attribute("constructionIdRef")?.Remove();
                    continue;
                }

                var constructionId = construction.Attribute("id")?.Value;
                // The construction id comes from the first Revit element of this type, so several
                // surfaces can share one constructionIdRef.
                if (!string.IsNullOrEmpty(constructionId))
                {
                    var constructionIdRef = surface.Attribute("constructionIdRef");
                    if (constructionIdRef != null)
                    {
                        constructionIdRef.Value = constructionId;
                    }
                    else
                    {
                        surface.SetAttributeValue("constructionIdRef", constructionId);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Information($"Chyba při zpracování Surface: {ex.Message}");
                surface.Attribute("constructionIdRef")?.Remove();
            }
        }

        // Upravit původní soubor v místě, kde byl importován
        _xdoc.Save(filePath);

        Logging.Information($"Upravený soubor byl uložen do: {filePath}");
    }

    /// <summary>
    /// Returns the type element. For an EnergyAnalysisSurface the originating host element is
    /// looked up first, and null is returned when that host no longer exists.
    /// </summary>
    public Element GetTypeElement(Element revitElement)
    {
        // Pokud jde o EnergyAnalysisSurface, použít OriginatingElementId
        if (revitElement is EnergyAnalysisSurface energyAnalysisSurface)
        {
            LinkElementId originatingElementId = energyAnalysisSurface.OriginatingElementId;
            revitElement = Document.GetElement(originatingElementId.HostElementId);
            if (revitElement == null)
            {
                Logging.Information("Reference v energyAnalysisSurface je null : " + energyAnalysisSurface.Name);
                return null;
            }
        }

        return Document.GetElement(revitElement.GetTypeId());
    }

    /// <summary>
    /// Takes the Revit id from Description, or from CADObjectId when there is no Description. A
    /// Description that exists but holds no id does not fall back to CADObjectId. long.Parse throws
    /// on non-numeric bracket contents, and the caller's try block catches that. An
    /// EnergyAnalysisSurface is mapped to its host element, as in GetTypeElement.
    /// </summary>
    private Element? GetRevitElement(XElement surface)
    {
        // Zkusit nejprve Description element, pak CADObjectId
        var descriptionElement = surface.Element(ns + "Description");
        if (descriptionElement == null)
        {
            descriptionElement = surface.Element(ns + "CADObjectId");
        }
        if (descriptionElement == null)
            return null;

        var description = descriptionElement.Value;
        
        // Extrahovat Revit ID z Description nebo CADObjectId
        // Formát Description: "Name [ID]" nebo jen číslo
        var revitIdString = ExtractRevitIdFromDescription(description);
        if (string.IsNullOrEmpty(revitIdString))
            return null;

        var revitId = new ElementId(long.Parse(revitIdString));
        var element = Document.GetElement(revitId);

        // Pokud jde o EnergyAnalysisSurface, použít OriginatingElementId
        if (element is EnergyAnalysisSurface energyAnalysisSurface)
        {
            LinkElementId originatingElementId = energyAnalysisSurface.OriginatingElementId;
            element = Document.GetElement(originatingElementId.HostElementId);
            if (element == null)
            {
                Logging.Information("Reference v energyAnalysisSurface je null : " + energyAnalysisSurface.Name);
                return null;
            }
        }

        return element;
    }

    /// <summary>
    /// Returns the cached Construction for typeElement or creates one. Its id is the Revit
    /// element's id, or the OriginatingElementId text for an energy surface. The element id is
    /// computed before the cache check, so only the first element of each type determines the id.
    /// Example: walls 101 and 102 of type 55 both use the construction with id "101". New
    /// constructions are appended to the document root.
    /// </summary>
    private XElement? GetOrCreateConstruction(Document document, Element revitElement, Element typeElement, XNamespace ns, XElement buildingElement, Dictionary<string, XElement> constructionCache)
    {
        // Získat ID z Revit elementu
        string revitElementId;
        
        // Pokud jde o EnergyAnalysisSurface, použít OriginatingElementId
        if (revitElement is EnergyAnalysisSurface energyAnalysisSurface)
        {
            revitElementId = energyAnalysisSurface.OriginatingElementId.ToString();
            revitElement = document.GetElement(energyAnalysisSurface.OriginatingElementId.HostElementId);
        }
        else
        {
            revitElementId = revitElement.Id.ToString();
        }

        // Pokud už existuje Construction pro tento typ, vrátit ho
        if (constructionCache.TryGetValue(typeElement.Id.ToString(), out var existingConstruction))
        {
            return existingConstruction;
        }

        // Vytvořit nový Construction element s ID z Revit prvku
        var construction = new XElement(ns + "Construction",
            new XAttribute("id", revitElementId),
            new XElement(ns + "Name", typeElement.Name ?? ""),
            new XElement(ns + "Description", GetDescription(typeElement)),
            new XElement(ns + "U-value", GetUValue(typeElement)));


        // Vytvořit vrstvy pouze pro HostObjAttributes (stěny, podlahy, strechy, ...)
        try
        {
            // A layer failure is logged and the Construction is still added, with whatever layers
            // were created before the error.
            AddLayersToConstruction(construction, typeElement, ns, document);
        }
        catch (Exception ex)
        {
            Logging.Information($"Chyba při přidávání vrstev k Construction: {ex.Message}");
        }

        // Vložit Construction do kořenového elementu
        _xdoc.Root.Add(construction);

        // The cache is filled only after the element is in the document, so every cached
        // Construction belongs to _xdoc.
        constructionCache[typeElement.Id.ToString()] = construction;

        return construction;
    }

    /// <summary>
    /// For each compound-structure layer, creates a root Layer with id "{constructionId}_{index}"
    /// and a LayerId reference to it. The layer points to a Material keyed by Revit material id and
    /// thickness in millimetres. Example: material 345 at 200 mm gives Material id "345_w200", Name
    /// "…_w200" and Thickness 0.2. Types that are not HostObjAttributes, or have no compound
    /// structure, get no layers.
    /// </summary>
    private void AddLayersToConstruction(XElement construction, Element typeElement, XNamespace ns, Document document)
    {

        if (typeElement is not HostObjAttributes hostObjAttr)
            return;

        var compoundStructure = hostObjAttr.GetCompoundStructure();
        if (compoundStructure == null)
        {
            Logging.Information($"Typ {typeElement.Name} nemá definované vrstvy");
            return;
        }

        var layerCount = compoundStructure.LayerCount;

        for (var i = 0; i < layerCount; i++)
        {
            try
            {
                // A layer without a material yields InvalidElementId, so its key starts with that
                // id's text, and the name falls back to Layer_{index}.
                var materialId = compoundStructure.GetMaterialId(i);
                var layerThickness = GetLayerThickness(compoundStructure, i);

                // Získat informace o materiálu
                var material = materialId != ElementId.InvalidElementId 
                    ? document.GetElement(materialId) as Material
                    : null;


                // Vytvořit Layer ID pouze s index
                var layerId = $"{construction.Attribute("id").Value}_{i}";
                
                var layer = new XElement(ns + "Layer",
                    new XAttribute("id", layerId));
                // Vložit Layer do kořenového elementu
                _xdoc.Root.Add(layer);

                // Přidat LayerIdElement do construction elementu
                construction.Add(new XElement(ns + "LayerId",
                    new XAttribute("layerIdRef", layerId)));

                // The thickness is formatted with its default ToString, so 12.5 mm gives "_w12.5",
                // while the Name rounds to whole millimetres.
                var materialIdRef = $"{materialId}_w{layerThickness}";
                
                if (!_materialCache.TryGetValue(materialIdRef, out var materialDataElement))
                {
                    materialDataElement = new XElement(ns + "Material",
                        new XAttribute("id", materialIdRef));

                    var materialName = material?.Name ?? $"Layer_{i}";
                    materialDataElement.Add(new XElement(ns + "Name", $"{materialName}_w{Math.Round(layerThickness, 0)}"));
                    // Thickness is stored in metres: millimetres rounded to 5 decimals and divided
                    // by 1000, which is what GetConstructionThickness later adds up.
                    materialDataElement.Add(new XElement(ns + "Thickness", Math.Round(layerThickness, 5) / 1000.0));
                    
                    if (material != null)
                    {
                        materialDataElement.Add(new XElement(ns + "Description", material.get_Parameter(
                            BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString()));
                        ExtractMaterialProperties(material, materialDataElement, ns);
                    }

                    _xdoc.Root.Add(materialDataElement);
                    _materialCache.Add(materialIdRef, materialDataElement);
                }

                layer.Add(new XElement(ns + "MaterialId", 
                    new XAttribute("materialIdRef", materialIdRef)));
            }
            catch (Exception ex)
            {
                Logging.Information($"Chyba při zpracování vrstvy {i}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Converts the layer width from Revit internal units to millimetres; any exception from the
    /// API gives 0.
    /// </summary>
    private double GetLayerThickness(CompoundStructure compoundStructure, int layerIndex)
    {
        try
        {
            return UnitUtilsExtensions.ToMillimeters(compoundStructure.GetLayerWidth(layerIndex));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Copies thermal values by matching the lower-cased parameter name as a substring. Values are
    /// written as raw AsDouble results in Revit internal units, rounded to 5 decimals, and only
    /// when positive. A name that contains several of the keywords adds several elements. Errors
    /// are logged and whatever was already added is kept.
    /// </summary>
    private void ExtractMaterialProperties(Material material, XElement materialElement, XNamespace ns)
    {
        try
        {
            foreach (Parameter param in material.Parameters)
            {
                if (param != null)
                { 
                    // Extrahovat tepelné vlastnosti z parametrů materiálu
                    var paramName = param.Definition.Name.ToLower();
                    
                    if (paramName.Contains("thermal resistance") && param.AsDouble() > 0)
                    {
                        materialElement.Add(new XElement(ns + "R-value", 
                            Math.Round(param.AsDouble(), 5)));
                    }
                    
                    if (paramName.Contains("conductivity") && param.AsDouble() > 0)
                    {
                        materialElement.Add(new XElement(ns + "Conductivity", 
                            Math.Round(param.AsDouble(), 5)));
                    }
                    
                    if (paramName.Contains("density") && param.AsDouble() > 0)
                    {
                        materialElement.Add(new XElement(ns + "Density", 
                            Math.Round(param.AsDouble(), 5)));
                    }
                    
                    if (paramName.Contains("specific heat") && param.AsDouble() > 0)
                    {
                        materialElement.Add(new XElement(ns + "SpecificHeat", 
                            Math.Round(param.AsDouble(), 5)));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Information($"Chyba při extrahování vlastností materiálu: {ex.Message}");
        }
    }

    /// <summary>
    /// Formatted value of the type's description parameter, or an empty string when it is missing
    /// or blank.
    /// </summary>
    private object GetDescription(Element typeElement)
    {
        var descriptionParameter = typeElement.FindParameter(BuiltInParameter.ALL_MODEL_DESCRIPTION);
        var description = "";
        if (descriptionParameter != null)
            description = descriptionParameter.AsValueString() ?? "";
        if (!string.IsNullOrWhiteSpace(description))
            return description;
        return "";
    }

    /// <summary>
    /// Raw heat transfer coefficient in Revit internal units, rounded to 5 decimals; 0 when the
    /// type has no such parameter.
    /// </summary>
    private double GetUValue(Element typeElement)
    {
        // Pokus se dostat parametr Průměrný koeficient prostupu tepla
        var parameter = typeElement?.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT);
        if (parameter == null)
        {
            return 0;
        }
        return Math.Round(parameter.AsDouble(), 5);
    }
    

    /// <summary>
    /// Accepts a plain integer string, or otherwise the text between the last '[' and the last ']'.
    /// Example: "Basic Wall [123456]" gives "123456". A bare number outside the int range fails the
    /// first test and, with no brackets, returns null.
    /// </summary>
    private static string? ExtractRevitIdFromDescription(string description)
    {
        if (string.IsNullOrEmpty(description))
            return null;
        
        if (int.TryParse(description, out var id))
        {
            return id.ToString();
        }

        // Extrahovat ID z formátu "Name [ID]"
        var idStart = description.LastIndexOf('[');
        var idEnd = description.LastIndexOf(']');
        if (idStart != -1 && idEnd != -1 && idEnd > idStart)
        {
            return description.Substring(idStart + 1, idEnd - idStart - 1);
        }
        return null;
    }

    /// <summary>
    /// Runs the whole export. Phase detection, the wizard and the file dialog come first, so
    /// cancelling throws before the model is touched. Model edits, the gbXML export and the
    /// post-processing passes that read Revit elements all run inside the transaction group, which
    /// is rolled back in finally, so the model returns to its earlier state even after success. The
    /// temp file is then encoded into the chosen path and deleted in the outer finally block.
    /// </summary>
    public void Export()
    {
        var phase = DetectPhase();
        var result = RunWizard(phase);
        var filePath = AskForFilePath();
        result.FilePath = filePath;
        var tempPath = GetTempPath();
        
        try
        {
            using var tg = new TransactionGroup(Document, "ElleVia HUB");
            tg.Start();
            try
            {
                // Order matters: walls and ceilings are removed before spaces are created, so the
                // plan circuits and the energy model are computed without them.
                DeleteSelectedWallsAndCeilings(result);
                CreateSpacesForAnalyticalModel(phase, result.Levels);
                CreateAnalyticalModel(phase);
                // Confirms that a detail model exists before exporting; throwing here still runs
                // the rollback and the temp-file cleanup.
                var model = GetEnergyModel();
                if (model == null)
                {
                    throw new Exception("Nepodařilo se vytvořit energetický model stavby.");
                }
                
                ExportGbXmlFileToTemp(tempPath);
                // Passes after the export, each reloading and saving the temp file: version
                // attribute, constructions, rectangular dimensions, then Air retyping.
                AddLanreniaExporterVersion(tempPath);
                ReplaceConstructionMaterials(tempPath);
                FixWidthHeightPostprocess(tempPath);
                FixToAirSurfacesPostprocess(tempPath);
            }
            finally
            {
                // Rolling back removes the deleted-element changes, the spaces, the energy
                // settings and the detail model, so the model is left as it was.
                tg.RollBack();
            }
            
            // Načíst GBXML data z temp souboru
            byte[] fileData = File.ReadAllBytes(tempPath);
            
            // Předzpracování před komprimací: každý byte XOR s 42
            for (int i = 0; i < fileData.Length; i++)
            {
                // XOR with a constant is its own inverse. Reading the file back means XOR, gunzip,
                // and then XOR again with the same constant.
                fileData[i] = (byte)(fileData[i] ^ 42);
            }

            // Komprimovat předzpracovaná data pomocí gzip kompresoru
            using (var compressedStream = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray, because disposal writes the
                // final compressed block; reading the buffer inside the using block would give
                // incomplete data.
                using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Compress))
                {
                    gzipStream.Write(fileData, 0, fileData.Length);
                }
                
                byte[] compressedData = compressedStream.ToArray();

                // Postprocessing po komprimaci: každý byte XOR s 42
                for (int i = 0; i < compressedData.Length; i++)
                {
                    compressedData[i] = (byte)(compressedData[i] ^ 42);
                }
                
                File.WriteAllBytes(result.FilePath, compressedData);
            }
        }
        finally
        {
            // Vyčistit temp soubor
            if (File.Exists(tempPath))
            {
                // Runs on success, failure and cancellation after this point, so the temp XML does
                // not remain in the temp folder.
                File.Delete(tempPath);
            }
        }
    }

    private string GetTempPath()
    {
        // Temp folder plus the model's file name with an .xml extension; two models with the same
        // file name therefore use the same temp path.
        return Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetFileName(this.Document.PathName)), ".xml");
    }

    private void SaveFile(string exportedFilePath, string filePath)
    {
        // Copies with overwrite enabled, replacing any existing file at filePath.
        File.Copy(exportedFilePath, filePath, true);
    }


    private void DoModelChanges(Phase phase, WizardResultObject result, string tempPath)
    {
                
    }

    /// <summary>
    /// Document.Export takes folder and file name separately. The EnergyAnalysis model type exports
    /// the detail model created by CreateAnalyticalModel, so that model has to exist first.
    /// </summary>
    private void ExportGbXmlFileToTemp(string tempPath)
    {
        GBXMLExportOptions exportOptions = new GBXMLExportOptions()
        {
            ExportEnergyModelType = ExportEnergyModelType.EnergyAnalysis,
        };
        using (Transaction transaction = new Transaction(Document, "ElleVia"))
        {
            transaction.Start();
            Document.Export(Path.GetDirectoryName(tempPath), Path.GetFileName(tempPath), exportOptions);
            transaction.Commit();
        }
    }


    /// <summary>
    /// Deletes every wall whose type the wizard selected and every ceiling in the document, on all
    /// levels. Failures raised during commit go to RoomWarningSwallower first.
    /// </summary>
    private void DeleteSelectedWallsAndCeilings(WizardResultObject result)
    {
        using (var transaction = new Transaction(Document, "ElleVia"))
        {
            transaction.Start();

            FailureHandlingOptions failOpt = transaction.GetFailureHandlingOptions();
            failOpt.SetFailuresPreprocessor(new RoomWarningSwallower());
            transaction.SetFailureHandlingOptions(failOpt);

            // Each selected type runs its own collector over all walls and filters by type id.
            foreach (var type in result.WallTypesToDelete)
            {
                var elements = new FilteredElementCollector(Document)
                    .OfClass(typeof(Wall))
                    .Where(e => e.GetTypeId() == type.Id)
                    .ToList();
                
                foreach (var element in elements)
                {
                    Document.Delete(element.Id);
                }
            }

            var ceilings = new FilteredElementCollector(Document)
                .OfClass(typeof(Ceiling)).OfType<Ceiling>().ToList();
            
            foreach (var ceiling in ceilings)
            {
                Document.Delete(ceiling.Id);
            }

            
            transaction.Commit();
        }
    }

    //Okno, ve kterém je možné vybrat typy stěn, s jejímž odstraněním lze počítat, a vybrat podlaží k exportu
    private WizardResultObject RunWizard(Phase phase)
    {
        // Throws OperationCanceledException unless the dialog returns true; Export does not catch
        // it, so nothing in the model has been changed at that point.
        var wizard = new Wizard(phase, GetLevelObjects(), GetWallTypeObjects());
        var ok = wizard.ShowDialog();
        if (ok != true)
        {
            throw new OperationCanceledException();
        }

        return wizard.GetResult(phase.Document);
    }

    //Vrací typy stěn, které se mají zobrazit ve wizard okně
    private IList<WallTypeInfo> GetWallTypeObjects()
    {
        // Lists only wall types that have at least one placed wall, sorted by name. IsSelected is
        // preset from GetIsRecommendedToPreserve.
        return new FilteredElementCollector(Document)
            .OfClass(typeof(Wall))
            .GroupBy(w => w.GetTypeId())
            .Select(g => new KeyValuePair<WallType, bool>((WallType)Document.GetElement(g.Key), GetIsRecommendedToPreserve(g)))
            .Select(wallType => new WallTypeInfo()
            {
                Name = wallType.Key.Name,
                ElementId = wallType.Key.Id,
                IsSelected = wallType.Value
            })
            .OrderBy(o => o.Name)
            .ToList();
    }
    
    // Vrací, zda by se typ stěny neměl při exportu odstranit, jako heuristika se používá šířka < 50 mm a tepelný odpor
    private bool GetIsRecommendedToPreserve(IGrouping<ElementId, Element> wallsOfType)
    {
        // Heuristic for preselecting a type: non-curtain types thinner than 50 mm are not
        // preserved, nor types where every wall reads WALL_KEY_REF_PARAM as true. Otherwise, with
        // a non-zero coefficient and a width under 300 mm, a product of coefficient × width in mm
        // below 40 is not preserved. Example: width 200 and coefficient 0.15 give 30 < 40, so
        // false.
        var wallType = (WallType)this.Document.GetElement(wallsOfType.Key);
        if (wallType.Width.ToMillimeters() < 50 && wallType.Kind != WallKind.Curtain)
        {
            return false;
        }

        if (wallsOfType.All(e => e.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).AsBool()))
        {
            return false;
        }

        if (wallType.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT) != null && wallType.Width.ToMillimeters() < 300 &&
            wallType.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT).AsDouble() != 0)
        {
            // The coefficient is used in Revit internal units, so the threshold 40 applies to
            // those raw values.
            if (wallType.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT).AsDouble() * wallType.Width.ToMillimeters() < 40)
            {
                return false;
            }
        }
        return true;
    }

    // Vrací podlaží k exportu i s jejich předvybranou hodnotou, pokud jsou označeny jako podlaží k exportu
    private List<LevelInfo> GetLevelObjects()
    {
        // Levels are listed in order of elevation; the order is fixed before the preselection is
        // computed for each level.
        return new FilteredElementCollector(Document)
            .OfCategory(BuiltInCategory.OST_Levels)
            .WhereElementIsNotElementType()
            .OfType<Level>()
            .OrderBy(o => o.get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble())
            .ToList()
            .Select(level => new LevelInfo()
            {
                Id = level.Id,
                Name = level.Name,
                IsSelected = GetIsPreselectedToExport(level),
            })
            .ToList();
    }

    // Provolí heuristiku jestli by se hodnota podlaží neměla předvybrat k exportu
    private bool GetIsPreselectedToExport(Level level)
    {
        // Preselected only when the level is marked as a building storey and at least one Room
        // element reports this LevelId, in any phase.
        var buildingStoryParameter = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
        if (buildingStoryParameter?.AsInteger() != 1)
        {
            return false;
        }

        var roomCount = new FilteredElementCollector(Document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(w => w.LevelId == level.Id)
            .ToList()
            .Count;
        return roomCount > 0;
    }

    // Zkusí detekovat aktivní fázi v Revitu
    private Phase DetectPhase()
    {
        // Reads the phase from the active view's phase parameter; the exception message is shown
        // when the view has no such parameter or it does not resolve to a Phase.
        var phaseParameter = Document.ActiveView.FindParameter(BuiltInParameter.VIEW_PHASE);
        if (phaseParameter == null)
        {
            throw new LanreniaHandledException(
                "Z aktivního pohledu se nepodařilo detekovat fázi. Prosím aktivujte pohled s definovanou fází.");
        }

        Phase phase = phaseParameter.AsElement<Phase>();
        if (phase == null)
        {
            throw new LanreniaHandledException("Fáze z aktivního pohledu se nepodařila detekovat. Vyberte jiný pohled.");
        }
        return phase;
    }

    private string ReplaceExtension(string filePath)
    {
        // Returns only the file name with a .btwr extension, without any directory, to be used as
        // the dialog's default name.
        var btwrExtension = ".btwr";
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        return fileName + btwrExtension;
    }

    // Zeptá se na cílovou cestu k vytvoření souboru
    private string AskForFilePath()
    {
        // A null dialog result is not treated as cancellation; only an explicit false throws.
        var saveFileDialog = new SaveFileDialog();
        saveFileDialog.Filter = "ElleVia soubor geometrie|*.btwr|Všechny soubory|*.*";
        saveFileDialog.Title = "Uložit soubor";
        saveFileDialog.FileName = ReplaceExtension(Path.GetFileName(this.Document.PathName));
        var result = saveFileDialog.ShowDialog();
        if (result is false)
        {
            throw new OperationCanceledException();
        }
        
        return saveFileDialog.FileName;
    }

    // Vytvoří energetický analytický model budovy
    private void CreateAnalyticalModel(Phase phase)
    {
        // Energy settings are changed inside the transaction, so the rollback in Export restores
        // them. Setting ExportCategory to MEP spaces makes the model use the spaces built by
        // CreateSpacesForAnalyticalModel.
        using (Transaction transaction = new Transaction(Document, "ElleVia"))
        {
            transaction.Start();

            var settings = EnergyDataSettings.GetFromDocument(Document);
            settings.ExportComplexity = gbXMLExportComplexity.Simple;
            settings.AnalysisType = AnalysisMode.ThirdPartyEnergy;
            settings.ExportCategory = new ElementId(BuiltInCategory.OST_MEPSpaces);
            settings.ProjectPhase = phase.Id;
            settings.BuildingEnvelopeDeterminationMethod = gbXMLExportBuildingEnvelope.ByRoom;
            
            var energyAnalysisDetailModelOptions = new EnergyAnalysisDetailModelOptions();
            energyAnalysisDetailModelOptions.EnergyModelType = EnergyModelType.BuildingElement;
            energyAnalysisDetailModelOptions.Tier = EnergyAnalysisDetailModelTier.FirstLevelBoundaries;
            // Creates the detail model whose EnergyAnalysisSurface elements the exported ids refer
            // to and which GetRevitElement maps back to their host elements.
            EnergyAnalysisDetailModel.Create(Document, energyAnalysisDetailModelOptions);

            transaction.Commit();
        }
    }

    // Vytvoří prostory pro energetickou analýzu budovy
    private void CreateSpacesForAnalyticalModel(Phase phase, IEnumerable<Level> levels)
    {
        // Deletes all existing spaces and creates one for each plan circuit on each selected
        // level. Each space reaches up to the next selected level with offset 0; the last one is
        // bounded by its own level plus a 15000 mm offset. Name and number are copied from the
        // room at the circuit's inside point in the same phase, or a fixed name and an empty
        // number are used.
        using (Transaction transaction = new Transaction(Document, "ElleVia"))
        {
            transaction.Start();
            var settings = AreaVolumeSettings.GetAreaVolumeSettings(Document);
            settings.ComputeVolumes = true;

            DeleteCurrentSpaces();


            foreach (var level in levels)
            {
                var planTopology = Document.get_PlanTopology(level, phase);
                // Drops circuits whose Area is not above the value of 10 mm converted to internal
                // units.
                var circuits = planTopology.Circuits.Cast<PlanCircuit>()
                    .Where(w => w.Area > 10d.FromMillimeters());
                
                foreach (PlanCircuit circuit in circuits)
                {
                    try
                    {
                        var space = Document.Create.NewSpace(level, phase, circuit.GetPointInside());

                        // The next level is taken from the order of the levels argument, not from
                        // elevation, so the selection order decides each space's upper bound.
                        var nextLevel = GetNextLevel(levels.ToList(), level);
                        if (nextLevel == ElementId.InvalidElementId)
                        {
                            space.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).Set(level.Id);
                            space.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Set(UnitUtilsExtensions.FromMillimeters(15_000));
                        }
                        else
                        {
                            space.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL).Set(nextLevel);
                            space.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).Set(0);
                        }

                        var room = this.GetRoomOnPoint(level, circuit.GetPointInside(), phase);
                        if(room != null)
                        {
                            space.Number = room.Number;
                            space.Name = room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString();
                        }
                        else
                        {
                            space.Name = "Nerozpoznaný prostor";
                            space.Number = "";
                        }
                    }
                    catch 
                    {
                        Logging.Information($"Unable to export circuit with area {circuit.Area}.");
                    }
                }
            }

            transaction.Commit();
        }
    }


    private IList<Level> LetUserPickLevels()
    {
        // Alternative level picker: lists all levels by elevation with building storeys
        // preselected, and returns the chosen Level elements. Cancelling throws
        // OperationCanceledException.
        var levelPicker = new LevelPicker(new FilteredElementCollector(Document)
            .OfCategory(BuiltInCategory.OST_Levels)
            .WhereElementIsNotElementType()
            .OfType<Level>()
            .OrderBy(o => o.get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble())
            .ToList()
            .Select(level => new LevelInfo()
            {
                Id = level.Id,
                Name = level.Name,
                IsSelected = level.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() == 1,
            })
            .ToList());

        if (levelPicker.ShowDialog() == true)
        {
            return levelPicker.SelectedLevels.Select(s => Document.GetElement(s.Id) as Level).ToList();
        }
        
        throw new OperationCanceledException("Výběr podlaží byl zrušen.");
    }
    
    // Pokusí se najít místnost v daném bodě na daném podlaží a ve dané fázi
    private Room? GetRoomOnPoint(Level level, UV point, Phase phase)
    {
        // Tests the point at the level's elevation against rooms on that level in the given phase,
        // and returns the first room that contains it, or null.
        return new FilteredElementCollector(Document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(w => w.LevelId == level.Id)
            .Where(w => w.get_Parameter(BuiltInParameter.ROOM_PHASE).AsElementId() == phase.Id)
            .Where(w => w.Location is not null)
            .FirstOrDefault(w => w.IsPointInRoom(new XYZ(point.U, point.V, level.Elevation)));
    }

    //Vrací další podlaží, pokud takové neexistuje, tak invalid id
    private static ElementId GetNextLevel(IList<Level> levels, Level level)
    {
        // When the level is not in the list, IndexOf gives −1 and the first level's id is
        // returned, as long as the list is not empty.
        var index = levels.Select(s => s.Id).ToList().IndexOf(level.Id);
        if (index + 1 < levels.Count())
        {
            return levels[index + 1].Id;
        }

        return ElementId.InvalidElementId;
    }

    //Pokouší se vrátit energetický model, pokud neexistuje tak vratí null
    private EnergyAnalysisDetailModel GetEnergyModel()
    {
        // First EnergyAnalysisDetailModel in the document, or null when none exists.
        return new FilteredElementCollector(Document)
            .OfClass(typeof(EnergyAnalysisDetailModel))
            .OfType<EnergyAnalysisDetailModel>()
            .FirstOrDefault();
    }

    //Smaže prostory, pro připravu analýzy budov
    private void DeleteCurrentSpaces()
    {
        // Deletes every MEP space in the document, in all phases. It needs an open transaction,
        // which the caller provides.
        var existingSpaces = new FilteredElementCollector(Document)
            .OfCategory(BuiltInCategory.OST_MEPSpaces)
            .WhereElementIsNotElementType()
            .OfType<Space>()
            .ToList();

        foreach (var item in existingSpaces)
        {
            Document.Delete(item.Id);
        }
    }
}
