/*
 * Builds one cube mesh on the first Get call and returns that same instance on every later call,
 * so all callers share it. The eight corners sit at ±0.5, which makes a 1×1×1 cube centred on the
 * origin, so the transform's scale gives its size directly in world units.
 */
using UnityEngine;

namespace RescueSmoke
{
    /// <summary>
    /// Shared unit cube mesh for all smoke volumes. It only establishes the
    /// rasterized coverage volume; the shader marches the plume inside this cube.
    /// </summary>
    public static class SmokeMesh
    {
        private static Mesh _mesh;

        public static Mesh Get()
        {
            // Unity's overloaded null check also treats a destroyed mesh as null, so a mesh
            // destroyed elsewhere is rebuilt on the next call.
            if (_mesh == null)
            {
                _mesh = Create();
            }
            return _mesh;
        }

        private static Mesh Create()
        {
            Mesh mesh = new Mesh();
            mesh.name = "RescueSmokeCube";

            mesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, 0.5f, 0.5f),
                new Vector3(-0.5f, 0.5f, 0.5f)
            };

            // Twelve triangles, two per face, index the eight shared corners above.
            mesh.triangles = new int[]
            {
                4, 5, 6, 4, 6, 7,
                1, 0, 3, 1, 3, 2,
                1, 2, 6, 1, 6, 5,
                0, 4, 7, 0, 7, 3,
                3, 7, 6, 3, 6, 2,
                0, 1, 5, 0, 5, 4
            };

            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontSave;

            return mesh;
        }
    }
}
