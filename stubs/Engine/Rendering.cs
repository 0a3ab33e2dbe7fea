// Stand-in for the engine's rendering and audio state: renderers, meshes, materials, shaders, textures, cameras,
// animators, audio clips and sources. Nothing is drawn or heard; the state is what counts.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }

namespace UnityEngine
{
    public class Mesh : Object { public Bounds bounds; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public uint renderingLayerMask = 1;
        public int sortingLayerID, sortingOrder;
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        protected virtual Mesh SourceMesh => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>The mesh's bounds carried through the transform, as a world box.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = SourceMesh; if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(new Bounds(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)), Vector3.zero));
                return world;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock target) { target.values = new Dictionary<string, object>(block.values); }
        public void SetPropertyBlock(MaterialPropertyBlock source) { block = new MaterialPropertyBlock { values = new Dictionary<string, object>(source.values) }; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; protected override Mesh SourceMesh => sharedMesh; }

    public sealed class MaterialPropertyBlock { internal Dictionary<string, object> values = new Dictionary<string, object>(); }

    public class Shader : Object
    {
        /// <summary>Property names the shader declares, which every material using it has.</summary>
        public readonly HashSet<string> properties = new HashSet<string>();
        public bool isSupported { get; set; } = true;
        /// <summary>The engine's shader of that name; the engine knows every shader it was built with.</summary>
        public static Shader Find(string name)
        {
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>()) if (s.name == name) return s;
            // A name that no loaded shader has gives a new shader here, with no properties and
            // isSupported true, unlike Unity, which returns null.
            return new Shader { name = name };
        }
    }

    public class Texture : Object { public int width, height; }
    public class Texture2D : Texture { public Texture2D(int width, int height) { this.width = width; this.height = height; } }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            values = new Dictionary<string, object>(source.values); tags = new Dictionary<string, string>(source.tags); keywords = new HashSet<string>(source.keywords);
        }
        /// <summary>
        /// A property set on this material counts here even when its shader lacks it, unlike Unity,
        /// where HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(string property) => values.ContainsKey(property) || shader && shader.properties.Contains(property);
        T Get<T>(string property) => values.TryGetValue(property, out object v) && v is T t ? t : default;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => Get<Color>(property);
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => Get<Texture>(property);
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_ST.scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Camera : Behaviour { }
    public class Animator : Behaviour { public float speed = 1f; }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] source, int offsetSamples) { Array.Copy(source, 0, data, offsetSamples * channels, Math.Min(source.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute, playOnAwake = true;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, reverbZoneMix = 1f;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] float playingUntil = float.NegativeInfinity;
        /// <summary>The clip last started, by Play or PlayOneShot.</summary>
        [NonSerialized] public AudioClip lastPlayed;
        public bool isPlaying => enabled && gameObject.activeInHierarchy && Time.time < playingUntil;
        public void Play() { if (!clip) return; lastPlayed = clip; playingUntil = loop ? float.PositiveInfinity : Time.time + clip.length; }
        public void PlayOneShot(AudioClip shot, float volumeScale = 1f) { if (!shot) return; lastPlayed = shot; playingUntil = Math.Max(playingUntil, Time.time + shot.length); }
        public void Stop() { playingUntil = float.NegativeInfinity; }
    }
}
