// Stand-in for the upper host's ClumsyCore.DTools.Painter: a named drawing layer that draws nothing.
using System.Drawing;
using System.Numerics;

namespace ClumsyCore.DTools
{
    public class Painter
    {
        public Painter(string name = null) { this.name = name; }

        public readonly string name;

        public void Clear() { }
        public void DrawLine(Color c, float x1, float y1, float x2, float y2, bool b1 = false, bool b2 = false, float width = 1, bool b3 = false) { }
        public void DrawLine(Color c, Vector2 p1, Vector2 p2, bool b1 = false, bool b2 = false, float width = 1) { }
        public void DrawLine(Color c, Utilities.LineSegment line, bool b1 = false, bool b2 = false, float width = 1) { }
        public void DrawDot(Color c, float x, float y, float size) { }
        public void DrawDot(Color c, Vector2 p, float size) { }
        public void DrawText(Color c, string text, float x, float y) { }
        public void DrawCircle(Color c, float x, float y, float radius, int segments) { }
    }
}
