/*
 * Each failure's definition id is matched against the fixed RoomWarnings array. Revit runs this
 * method when a transaction whose failure handling options carry it commits, and returning
 * Continue lets that commit go on.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace MelviTro.Core.UseCases.ToLanreniaExporter;

// Smaže varování o místnostech, která vyvolá mazání stěn a podhledů; ostatní chyby ponechá.
internal class RoomWarningSwallower : IFailuresPreprocessor
{
    private static readonly FailureDefinitionId[] RoomWarnings =
    {
        BuiltInFailures.RoomFailures.RoomNotEnclosed,
        BuiltInFailures.RoomFailures.RoomsInSameRegionRooms,
    };

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        // A failure stays untouched unless its id equals one of the two ids in RoomWarnings.
        foreach (var failure in failuresAccessor.GetFailureMessages().Where(f => RoomWarnings.Contains(f.GetFailureDefinitionId())))
        {
            failuresAccessor.DeleteWarning(failure);
        }

        return FailureProcessingResult.Continue;
    }
}
