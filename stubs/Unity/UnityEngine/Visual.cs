/*
 * Stand-in for what Unity draws or plays: meshes, renderers, materials, textures, audio, the
 * animator, particles and TextMeshPro. Here they only hold their data; the player's `show`
 * command reads the texts and names they carry.
 */
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public List<Vector3> vertices = new(), normals = new();
        public List<int> triangles = new();
        public Bounds bounds;
        public void SetVertices(List<Vector3> v) => vertices = new List<Vector3>(v);
        public void SetNormals(List<Vector3> n) => normals = new List<Vector3>(n);
        /// <summary>
        /// The submesh index is ignored and the list replaces all triangles, unlike Unity, which
        /// keeps a separate index list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = new List<int>(t);
        /// <summary>
        /// Left empty here, so bounds keeps whatever was set by hand; Unity computes it from the
        /// vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new(4, 4) { name = "white" };
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        public void Release() { }
    }


    public class Material : Object
    {
        /// <summary>
        /// Copies only the name and colour, so mainTexture is not carried over as Unity's copy
        /// constructor would carry it.
        /// </summary>
        public Material(Material source) { name = source?.name ?? ""; color = source?.color ?? Color.white; }
        public Material() { }
        public Color color = Color.white;
        public Texture mainTexture;
    }

    /// <summary>Per-renderer overrides; the show command reads the texture and colour set here.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new();
        public void SetTexture(int id, Texture value) => values[id] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void Clear() => values.Clear();
        public IEnumerable<object> Values => values.Values;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself here; Unity gives this renderer its own copy on first
        /// access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial }; set => sharedMaterial = value.Length > 0 ? value[0] : null; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public MaterialPropertyBlock PropertyBlock { get; private set; }
        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            PropertyBlock = new MaterialPropertyBlock();
            foreach (var pair in block.values) PropertyBlock.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => SetPropertyBlock(block);
        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.values.Clear();
            if (PropertyBlock != null) foreach (var pair in PropertyBlock.values) block.values[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that does not loop, and PlayOneShot
        /// plays nothing; Unity clears isPlaying when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new();
        /// <summary>
        /// Hashes come from string.GetHashCode, which can differ between runs, and the int and
        /// string setters store under different keys, so the two forms of one name do not reach the
        /// same parameter as they do in Unity.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void SetFloat(int id, float value) => parameters[id.ToString()] = value;
        public void SetBool(int id, bool value) => parameters[id.ToString()] = value;
        public void SetTrigger(int id) => parameters[id.ToString()] = true;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetTrigger(string name) => parameters[name] = true;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Stand-in for URP's per-camera settings.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight, TopLeft, Top }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>Stand-in for a 3D TextMeshPro label: the text and how it is set.</summary>
    public class TextMeshPro : UnityEngine.MeshRenderer
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public float alpha { get => color.a; set => color = new UnityEngine.Color(color.r, color.g, color.b, value); }

        /// <summary>A rough size in world units: a line is a tenth of the font size high.</summary>
        public UnityEngine.Vector2 GetPreferredValues(string value)
        {
            var lines = (value ?? "").Split('\n');
            return new(System.Linq.Enumerable.Max(lines, l => l.Length) * fontSize * 0.055f, lines.Length * fontSize * 0.1f);
        }
        public UnityEngine.RectTransform rectTransform => GetComponent<UnityEngine.RectTransform>() ?? gameObject.AddComponent<UnityEngine.RectTransform>();
    }
}

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    }
}
