// Stand-in for the maker's library Cyravo.Pilot.Models.Machine.Geometry (no registry serves it):
// only the members that ScanMachine calls, written from its callers.
using System.Collections.Generic;

namespace Cyravo.Pilot.Models.Machine.Geometry
{
    public abstract class MGeometry
    {
    }

    public class MPoint : MGeometry
    {
        public MPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class MToolOn : MGeometry
    {
    }

    public class MToolOff : MGeometry
    {
    }

    public class MSelectTool : MGeometry
    {
        public MSelectTool(int toolId)
        {
            ToolId = toolId;
        }

        public int ToolId { get; }
    }

    public class GeometryList : List<MGeometry>
    {
        public int CuttingAreaIndex { get; set; }
    }
}
