using System.Windows.Forms;

namespace HoppySaver
{
    internal class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
