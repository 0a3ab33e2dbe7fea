// Stand-in for the engine's asset bundles and JsonUtility. A real bundle can't be made without the engine, so the
// bundle here is a plain text format of the stand-in's own: one asset per line.
//   texture <name> <width> <height>
//   clip <name> <seconds>                     (silent, mono)
//   material <name> <shader>
//   part <prefab> <child> <x> <y> <z> <width> <height> <depth> <material>   (a child with a box mesh, MeshFilter and MeshRenderer)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        const string Magic = "JQBUNDLE";
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Null for bytes that are not a bundle.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string text = Encoding.UTF8.GetString(binary ?? new byte[0]);
            if (!text.StartsWith(Magic)) return null;
            var bundle = new AssetBundle();
            float F(string v) => float.Parse(v, CultureInfo.InvariantCulture);
            foreach (string[] f in text.Split('\n').Skip(1).Select(l => l.Trim().Split(' ')).Where(f => f.Length > 1))
                switch (f[0])
                {
                    case "texture": bundle.assets[f[1]] = new Texture2D(int.Parse(f[2]), int.Parse(f[3])) { name = f[1] }; break;
                    case "clip": bundle.assets[f[1]] = AudioClip.Create(f[1], (int)(F(f[2]) * 8000), 1, 8000, false); break;
                    case "material": bundle.assets[f[1]] = new Material(Shader.Find(f[2])) { name = f[1] }; break;
                    case "part":
                        if (!bundle.assets.TryGetValue(f[1], out Object root)) bundle.assets[f[1]] = root = new GameObject(f[1]);
                        var part = new GameObject(f[2]); part.transform.SetParent(((GameObject)root).transform, false);
                        part.transform.localPosition = new Vector3(F(f[3]), F(f[4]), F(f[5]));
                        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = f[2], bounds = new Bounds(Vector3.zero, new Vector3(F(f[6]), F(f[7]), F(f[8]))) };
                        part.AddComponent<MeshRenderer>().sharedMaterials = new[] { (Material)bundle.assets[f[9]] };
                        break;
                    default: throw new FormatException("Unknown bundle entry " + f[0]);
                }
            return bundle;
        }
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object o) ? o as T : null;
    }

    public static class JsonUtility
    {
        /// <summary>Public instance fields only, as the engine serializes them; Vector3 and Quaternion as their x, y, z(, w).</summary>
        sealed class Fields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization serialization)
            { JsonProperty p = base.CreateProperty(member, serialization); p.Readable = p.Writable = true; return p; }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new Fields() };
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
    }
}
