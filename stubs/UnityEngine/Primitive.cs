// Stand-in for UnityEngine primitives: a unit cube with mesh, renderer and box collider.
using System;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject
    {
        static Mesh cube;
        static Material standard;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Only cubes are built here; every other type throws, whereas Unity creates all six
            // primitive types.
            if (type != PrimitiveType.Cube) throw new NotSupportedException("Only cubes are modelled here.");
            if (cube == null)
            {
                cube = new Mesh { name = "Cube" };
                cube.vertices = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    cube.vertices[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
                cube.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            }
            if (standard == null) standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            var go = new GameObject("Cube");
            go.AddComponent<MeshFilter>().sharedMesh = cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = standard;
            go.AddComponent<BoxCollider>();
            return go;
        }
    }
}
