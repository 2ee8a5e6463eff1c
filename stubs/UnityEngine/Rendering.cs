// Stand-in for Unity's rendering, physics and audio components: nothing is drawn or simulated,
// but meshes have bounds, renderers report world bounds that follow their transform, and
// materials keep their properties.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        protected virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// World-space box around the mesh's corners.
        public Bounds bounds
        {
            get
            {
                var local = RenderedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        protected override Mesh RenderedMesh => sharedMesh;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader here, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;
        public Color color;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            color = source.color;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>
        /// This is true only for names set through SetFloat, SetColor or SetTexture, where Unity
        /// answers from the shader's declared properties whether or not they were set.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture2D : Object
    {
        readonly Color[] pixels;
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// This does nothing here, while in Unity it uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class Light : Behaviour { }

    public class AudioSource : Behaviour
    {
        public bool loop;
        public bool mute;
    }
}

namespace UnityEngine
{
    /// A pinhole camera looking down its forward axis.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = Screen.height / 2f / System.MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector3(Screen.width / 2f + p.x * focal / p.z, Screen.height / 2f + p.y * focal / p.z, p.z);
        }
    }
}
