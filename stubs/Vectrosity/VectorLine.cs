// Stand-in for Vectrosity's VectorLine (the plug-in can't be had here): a named line of 3D points with
// its width, colour, texture and active state, as data; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public class VectorLine
    {
        public VectorLine(string name, List<Vector3> points, float width)
        {
            this.name = name;
            points3 = points;
            lineWidth = width;
            color = Color.white;
            active = true;
        }

        public string name { get; set; }

        public List<Vector3> points3 { get; set; }

        public float lineWidth { get; set; }

        public Color32 color { get; set; }

        public Texture texture { get; set; }

        public float textureScale { get; set; }

        public bool active { get; set; }

        // Would redraw the line each frame its points change: nothing is drawn here.
        public void Draw3DAuto()
        {
        }

        public static void Destroy(ref VectorLine line)
        {
            line = null;
        }

        // The camera the 3D lines are drawn through: nothing is drawn here.
        public static void SetCamera3D(Camera camera)
        {
        }
    }
}
