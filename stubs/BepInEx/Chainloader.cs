// Stand-in for BepInEx's chainloader: loads plugin assemblies by path and starts their plugins, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loaded plugins by GUID.
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject s_manager;

        /// <summary>Finds the BaseUnityPlugin types with [BepInPlugin] in the assemblies at these paths and puts
        /// each on the manager object (its Awake runs there), a plugin after the plugins it depends on.</summary>
        public static void LoadPlugins(params string[] assemblyPaths)
        {
            var found = new Dictionary<string, Type>();
            foreach (string path in assemblyPaths)
            {
                foreach (Type type in Load(path).GetTypes())
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    if (info != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        found[info.GUID] = type;
                    }
                }
            }
            Log.LogMessage($"{found.Count} plugins to load");
            if (!s_manager)
            {
                s_manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_manager);
            }
            foreach (string guid in found.Keys.ToList())
            {
                Start(guid, found, new HashSet<string>());
            }
        }

        private static bool Start(string guid, Dictionary<string, Type> found, HashSet<string> visiting)
        {
            if (Plugins.ContainsKey(guid))
            {
                return true;
            }
            if (!found.TryGetValue(guid, out Type type) || !visiting.Add(guid))
            {
                return false;
            }
            var info = type.GetCustomAttribute<BepInPlugin>();
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
            {
                // Dependency versions are not checked here, unlike BepInEx, which refuses a plugin
                // whose dependency is older than the minimum version it names.
                if (!Start(dependency.DependencyGUID, found, visiting)
                    && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError($"Could not load [{info.Name} {info.Version}]: missing dependency {dependency.DependencyGUID}");
                    found.Remove(guid);
                    return false;
                }
            }
            Log.LogInfo($"Loading [{info.Name} {info.Version}]");
            Plugins[guid] = (BaseUnityPlugin)s_manager.AddComponent(type);
            return true;
        }

        // An assembly already in the process (a referenced one) is used as it is, not loaded twice.
        private static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(Path.GetFullPath(path));
        }
    }
}
