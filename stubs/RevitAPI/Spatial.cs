// Stand-in for Revit's rooms, spaces and plan topology (RevitAPI.dll). A room here is a rectangle in plan:
// its plan circuit has the rectangle's area and its centre as the point inside.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        protected SpatialElement(Document document, string name, Level level) : base(document, name) => LevelId = level.Id;

        public ElementId LevelId { get; }
        public string Number { get; set; } = "";
    }

    public class Location { }

    public class PlanTopology
    {
        internal PlanTopology(IEnumerable<Architecture.Room> rooms) =>
            Circuits = rooms.Select(r => new PlanCircuit(r.Area, r.PointInside)).ToList();

        public IEnumerable<PlanCircuit> Circuits { get; }
    }

    public class PlanCircuit
    {
        private readonly UV _pointInside;

        internal PlanCircuit(double area, UV pointInside)
        {
            Area = area;
            _pointInside = pointInside;
        }

        public double Area { get; }

        public UV GetPointInside() => _pointInside;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        private readonly UV _min;
        private readonly UV _max;

        public Room(Document document, Level level, Phase phase, string number, string name, UV min, UV max) : base(document, name, level)
        {
            Number = number;
            _min = min;
            _max = max;
            AddParameter(BuiltInParameter.ROOM_NAME, name);
            AddParameter(BuiltInParameter.ROOM_PHASE, phase.Id);
        }

        public Location Location { get; } = new();
        internal double Area => (_max.U - _min.U) * (_max.V - _min.V);
        internal UV PointInside => new((_min.U + _max.U) / 2, (_min.V + _max.V) / 2);

        /// <summary>
        /// Tests only X and Y against the rectangle, unlike Revit, which checks the point against
        /// the room's volume.
        /// </summary>
        public bool IsPointInRoom(XYZ point) => point.X >= _min.U && point.X <= _max.U && point.Y >= _min.V && point.Y <= _max.V;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        internal Space(Document document, Level level) : base(document, "", level)
        {
            AddParameter(BuiltInParameter.ROOM_UPPER_LEVEL, level.Id);
            AddParameter(BuiltInParameter.ROOM_UPPER_OFFSET, 0.0);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document _document;

        internal Document(DB.Document document) => _document = document;

        /// <summary>
        /// Ignores the phase and the point, whereas Revit places the new space at that point in the
        /// given phase.
        /// </summary>
        public DB.Mechanical.Space NewSpace(DB.Level level, DB.Phase phase, DB.UV point) => new(_document, level);
    }
}
