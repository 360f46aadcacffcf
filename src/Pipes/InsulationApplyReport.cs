/*
 * Three counters for insulation items created, deleted and skipped.
 */
using Autodesk.Revit.DB;

namespace VK_Core.Pipes
{
    public struct InsulationApplyReport
    {
        public int Created;
        public int Deleted;
        public int Skipped;
    }
}
