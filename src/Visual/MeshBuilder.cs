/*
 * Collects vertices, normals, uvs and triangles for one mesh. Push and Pop place what is added
 * in between by an offset and a turn, so a part can be built in its own frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sundial.Visual
{
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();

        private readonly Stack<(Vector3 at, Quaternion turn)> _frames = new Stack<(Vector3, Quaternion)>();
        private Vector3 _at = Vector3.zero;
        private Quaternion _turn = Quaternion.identity;

        public bool IsEmpty => Triangles.Count == 0;

        /// <summary>Adds a vertex in the current frame and returns its index.</summary>
        public int Add(Vector3 position, Vector3 normal, Vector2 uv)
        {
            Vertices.Add(_at + _turn * position);
            Normals.Add((_turn * normal).normalized);
            Uvs.Add(uv);
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }

        public void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        /// <summary>Everything added until Pop is turned, then moved by the offset, within the frame before.</summary>
        public void Push(Vector3 offset, Quaternion turn)
        {
            _frames.Push((_at, _turn));
            _at = _at + _turn * offset;
            _turn = _turn * turn;
        }

        public void Pop()
        {
            (_at, _turn) = _frames.Pop();
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            if (Vertices.Count > 65535)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, Uvs);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
