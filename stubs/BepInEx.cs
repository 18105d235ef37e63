// Stand-in for the BepInEx mod loader's plug-in API, and for the I18N plug-in's loading of each
// plug-in's languages/en.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using TeamCherry.Localization;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; } = DependencyFlags.HardDependency;
        public string MinimumVersion { get; } = "";

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) => (DependencyGUID, Flags) = (guid, flags);
        public BepInDependency(string guid, string minimumVersion) => (DependencyGUID, MinimumVersion) = (guid, minimumVersion);
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
        protected ManualLogSource Logger { get; }

        public BaseUnityPlugin() => Logger = new ManualLogSource(Info.Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console, whereas BepInEx's ManualLogSource raises a log event
        /// that the listeners registered with Logger write out.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    /// <summary>
    /// Empty here, unlike BepInEx's Logger, which holds the sources, the listeners and
    /// CreateLogSource.
    /// </summary>
    public static class Logger { }
}

namespace I18N
{
    public static class I18NPlugin
    {
        // Loads languages/en.json from the plug-in's dll folder into the sheet "Mods.<GUID>".
        public static void LoadLanguages(BaseUnityPlugin plugin)
        {
            var file = Path.Combine(Path.GetDirectoryName(plugin.GetType().Assembly.Location), "languages", "en.json");
            LocalisedString.Sheets["Mods." + plugin.Info.GUID] = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
        }
    }
}
