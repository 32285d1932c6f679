// Stand-in for Jotunn.Utils: the network compatibility attribute and the asset loaders (PNG images, embedded asset bundles).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor
    }

    // Read by the server when clients join; there is no second peer here, so it is only declared.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    public static class AssetUtils
    {
        /// <summary>A blank texture of the PNG's size, read from its IHDR header (width and height, big-endian,
        /// at bytes 16 and 20).</summary>
        public static Texture2D LoadImage(byte[] png)
        {
            if (png == null || png.Length < 24 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            {
                Logger.LogError("not a PNG image");
                return null;
            }
            int width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
            int height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
            return new Texture2D(width, height);
        }

        /// <summary>Loads the bundle embedded in the assembly as the resource whose name ends with the bundle's name.</summary>
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(bundleName));
            if (resource == null)
            {
                Logger.LogError($"no embedded asset bundle {bundleName} in {resourceAssembly.GetName().Name}");
                return null;
            }
            using (var stream = resourceAssembly.GetManifestResourceStream(resource))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return AssetBundle.LoadFromMemory(buffer.ToArray());
            }
        }
    }
}
