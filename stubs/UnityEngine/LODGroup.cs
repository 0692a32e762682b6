// Stand-in for UnityEngine.LODGroup and LOD (the engine can't be had here): the levels as data; the
// engine's choice of a level by screen size is a rendering matter.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public void SetLODs(LOD[] lods)
        {
            m_lods = (LOD[])lods.Clone();
        }

        public LOD[] GetLODs()
        {
            return (LOD[])m_lods.Clone();
        }

        public void RecalculateBounds()
        {
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
}
