// Stand-in for UnityEngine.UI.GridLayoutGroup (the engine can't be had here): children in a grid, not
// laid out here; it keeps the cell size.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
        [SerializeField] private Vector2 m_CellSize = new Vector2(100.0f, 100.0f);

        public Vector2 cellSize
        {
            get { return m_CellSize; }
            set { m_CellSize = value; }
        }
    }
}
