// Stand-in for Vectrosity's VectorManager (the plug-in can't be had here): its drawing switch, kept as
// state.
namespace Vectrosity
{
    public static class VectorManager
    {
        public static bool useDraw3D { get; set; }
    }
}
