// Stand-in for the Unity engine's asset bundles and Resources. Here a manifest bundle's bytes are
// the text of a Unity .manifest file, and its bundle names are that text's "Name:" entries.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private byte[] _Bytes;
        private Stream _Stream;

        private AssetBundle(byte[] bytes)
        {
            _Bytes = bytes;
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            return new AssetBundle(binary);
        }

        /// <summary>
        /// As in the engine, the stream is read when an asset is loaded, so it must stay open while
        /// the bundle is loaded. It is read through its own Read, so a decoding stream decodes.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            return new AssetBundle(null) { _Stream = stream };
        }

        public Object LoadAsset(string name)
        {
            if (name != "AssetBundleManifest")
            {
                return null;
            }
            if (_Bytes == null)
            {
                var bytes = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                while ((read = _Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    bytes.Write(buffer, 0, read);
                }
                _Bytes = bytes.ToArray();
            }
            var names = new List<string>();
            foreach (string line in Encoding.UTF8.GetString(_Bytes).Split('\n'))
            {
                string entry = line.Trim();
                if (entry.StartsWith("Name:"))
                {
                    names.Add(entry.Substring(5).Trim());
                }
            }
            return new AssetBundleManifest(names.ToArray());
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            _Bytes = null;
        }
    }

    public class AssetBundleManifest : Object
    {
        private readonly string[] _Names;

        internal AssetBundleManifest(string[] names)
        {
            _Names = names;
        }

        public string[] GetAllAssetBundles()
        {
            return _Names;
        }
    }

    public class Material : Object
    {
    }

    public static class Resources
    {
        /// <summary>Assets/Resources/path.prefab gives a GameObject, path.mat a Material, else null.</summary>
        public static Object Load(string path)
        {
            string file = Path.Combine(Application.dataPath, "Resources", path);
            if (File.Exists(file + ".prefab"))
            {
                return new GameObject(Path.GetFileName(path));
            }
            if (File.Exists(file + ".mat"))
            {
                return new Material { name = Path.GetFileName(path) };
            }
            return null;
        }
    }
}
