// Does the host's part that BepInEx and Unity play in the game: loads every DLL under
// GAME/BepInEx/plugins, creates each BepInPlugin class in it and calls its Awake, as Unity does.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] is the game folder.
            string pluginsDir = Path.Combine(Path.GetFullPath(args[0]), "BepInEx", "plugins");
            foreach (string dllPath in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories))
            {
                // Its own load context, so that the plug-in's Location is its place in the game folder;
                // BepInEx resolves to the one this host loaded; other libraries come from the plugins folder, as in BepInEx.
                AssemblyLoadContext context = new AssemblyLoadContext(dllPath);
                // Runs only when the default lookup fails; the first same-named DLL anywhere under
                // plugins wins, and null fails the load.
                context.Resolving += (self, name) =>
                {
                    string[] found = Directory.GetFiles(pluginsDir, name.Name + ".dll", SearchOption.AllDirectories);
                    return found.Length > 0 ? self.LoadFromAssemblyPath(found[0]) : null;
                };
                Assembly assembly = context.LoadFromAssemblyPath(dllPath);
                foreach (Type type in assembly.GetTypes())
                {
                    // The attribute is required too: the stub's base constructor reads its Name
                    // and would throw without it.
                    if (!type.IsSubclassOf(typeof(BaseUnityPlugin)) || type.GetCustomAttribute<BepInPlugin>() == null)
                    {
                        continue;
                    }

                    object plugin = Activator.CreateInstance(type);
                    // Awake may be private; a plug-in without one is only constructed.
                    type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
                }
            }
        }
    }
}
