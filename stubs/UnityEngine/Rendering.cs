// Stand-in for Unity's rendering, mesh and physics component types (see UnityEngine.cs): plain
// holders of the values RenneVio reads and writes; nothing is drawn or simulated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object
    {
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Material : Object
    {
        public Material(Material source) => name = source?.name;
    }

    public class Renderer : Component
    {
        private Material shared;
        private bool copied;

        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => shared;
            set { shared = value; copied = false; }
        }

        /// <summary>As in Unity: the first read replaces the shared material with this renderer's own copy.</summary>
        public Material material
        {
            get
            {
                if (shared != null && !copied) { shared = new Material(shared); copied = true; }
                return shared;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }
}
