// Stand-in for Revit's energy analysis settings, energy model and export options (RevitAPI.dll). Revit's
// energy analysis is not rebuilt: the settings are kept per document and the model is a plain element.
namespace Autodesk.Revit.DB
{
    public enum gbXMLExportComplexity { Simple }

    public enum gbXMLExportBuildingEnvelope { ByRoom }

    public enum ExportEnergyModelType { EnergyAnalysis }

    public class GBXMLExportOptions
    {
        public ExportEnergyModelType ExportEnergyModelType { get; set; }
    }

    public class IFCExportOptions { }

    public class AreaVolumeSettings : Element
    {
        private AreaVolumeSettings(Document document) : base(document, nameof(AreaVolumeSettings)) { }

        public bool ComputeVolumes { get; set; }

        public static AreaVolumeSettings GetAreaVolumeSettings(Document document) =>
            new FilteredElementCollector(document).OfType<AreaVolumeSettings>().FirstOrDefault() ?? new AreaVolumeSettings(document);
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public enum AnalysisMode { ThirdPartyEnergy }

    public enum EnergyModelType { BuildingElement }

    public enum EnergyAnalysisDetailModelTier { FirstLevelBoundaries }

    public class EnergyDataSettings : Element
    {
        private EnergyDataSettings(Document document) : base(document, nameof(EnergyDataSettings)) { }

        public gbXMLExportComplexity ExportComplexity { get; set; }
        public AnalysisMode AnalysisType { get; set; }
        public ElementId ExportCategory { get; set; } = ElementId.InvalidElementId;
        public ElementId ProjectPhase { get; set; } = ElementId.InvalidElementId;
        public gbXMLExportBuildingEnvelope BuildingEnvelopeDeterminationMethod { get; set; }

        public static EnergyDataSettings GetFromDocument(Document document) =>
            new FilteredElementCollector(document).OfType<EnergyDataSettings>().FirstOrDefault() ?? new EnergyDataSettings(document);
    }

    public class EnergyAnalysisDetailModelOptions
    {
        public EnergyModelType EnergyModelType { get; set; }
        public EnergyAnalysisDetailModelTier Tier { get; set; }
    }

    public class EnergyAnalysisDetailModel : Element
    {
        private EnergyAnalysisDetailModel(Document document) : base(document, nameof(EnergyAnalysisDetailModel)) { }

        /// <summary>
        /// Ignores the options and adds a bare element, unlike Revit, which builds the energy
        /// model's analytical spaces and surfaces from the building.
        /// </summary>
        public static EnergyAnalysisDetailModel Create(Document document, EnergyAnalysisDetailModelOptions options) => new(document);
    }

    public class EnergyAnalysisSurface : Element
    {
        public EnergyAnalysisSurface(Document document, string name, ElementId originatingElementId) : base(document, name) =>
            OriginatingElementId = new LinkElementId(originatingElementId);

        public LinkElementId OriginatingElementId { get; }
    }
}
