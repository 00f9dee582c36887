// Stand-in for the engine: an asset bundle hands out plain named assets listed in a text manifest.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in reads a bundle as UTF-8 text: a first line "StandInAssetBundle", then one asset a line,
    /// "&lt;type&gt; &lt;name&gt;" with type Shader, Texture2D or AudioClip (name may contain spaces).
    /// Each listed asset is a plain object of that name (blank 4x4 texture, silent one-second clip).
    /// Below a Shader line, "Property &lt;name&gt; &lt;type&gt; &lt;default&gt;" declares one of its properties (type as
    /// ShaderPropertyType; the default a number, or for a texture a name that is not read) and "Passes &lt;name&gt; ..." its passes.
    /// Anything else is not a readable bundle (null), as for a damaged file.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private const string Header = "StandInAssetBundle";
        private readonly List<Object> m_assets = new List<Object>();

        public static AssetBundle LoadFromMemory(byte[] binary) => Parse(binary);

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? Parse(File.ReadAllBytes(path)) : null;

        private static AssetBundle Parse(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header) return null;
            AssetBundle bundle = new AssetBundle();
            Shader shader = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                int space = line.IndexOf(' ');
                if (line.Length == 0 || line.StartsWith("#") || space <= 0) continue;
                string type = line.Substring(0, space);
                string assetName = line.Substring(space + 1).Trim();
                Object asset;
                switch (type)
                {
                    case "Shader":
                        asset = shader = Shader.Find(assetName);
                        break;
                    case "Property":
                        string[] p = assetName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (shader != null && p.Length == 3 && Enum.TryParse(p[1], out ShaderPropertyType propertyType))
                            shader.Declare(p[0], propertyType, float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? d : 0f);
                        continue;
                    case "Passes":
                        shader?.DeclarePasses(assetName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                        continue;
                    case "Texture2D":
                        asset = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = assetName };
                        break;
                    case "AudioClip":
                        asset = AudioClip.Silent(assetName);
                        break;
                    default:
                        continue;
                }
                bundle.m_assets.Add(asset);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (IsDestroyed) return null;
            foreach (Object o in m_assets)
            {
                if (o is T match && o && o.name == name) return match;
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> list = new List<T>();
            if (IsDestroyed) return list.ToArray();
            foreach (Object o in m_assets)
            {
                if (o is T match && o) list.Add(match);
            }
            return list.ToArray();
        }

        /// <summary>Unloads the bundle; with true its loaded assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in m_assets)
                {
                    if (!(o is Shader)) DestroyImmediate(o);
                }
            }
            m_assets.Clear();
            MarkDestroyed();
        }
    }
}
