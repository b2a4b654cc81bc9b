// Stand-in for the BepInEx plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// Config and Logger, a plain .cfg file under BepInEx/config and a console log, and the one call of the
// loader's own Harmony build that the plug-in makes beyond Lib.Harmony, handed on to it. No loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute {
        public BepInProcess(string ProcessName) { }
    }

    public class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration {
    public class ConfigEntry<T> {
        public T Value { get; set; }
    }

    // [Section], then "## description" and "Key = Value" for each bound entry; a value already in the file wins.
    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<(string section, string key, string description, Func<object> value)> bound = new();

        public ConfigFile(string path) {
            this.path = path;
            if (!File.Exists(path)) {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim())) {
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('=')) {
                    int eq = line.IndexOf('=');
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue((section, key), out string text)) {
                entry.Value = (T)Parse(typeof(T), text);
            }

            bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in bound.GroupBy(b => b.section)) {
                lines.Add($"[{section.Key}]");
                foreach (var b in section) {
                    lines.Add("");
                    lines.Add($"## {b.description}");
                    lines.Add($"{b.key} = {Format(b.value())}");
                }

                lines.Add("");
            }

            File.WriteAllLines(path, lines);
        }

        private static object Parse(Type type, string text) {
            if (type == typeof(Vector3)) {
                float[] xyz = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(xyz[0], xyz[1], xyz[2]);
            }

            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value) {
            return value switch {
                Vector3 v => FormattableString.Invariant($"{v.x}, {v.y}, {v.z}"),
                bool b => b ? "true" : "false",
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)
            };
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) {
            Console.WriteLine($"[Info   :{sourceName}] {data}");
        }

        public void LogWarning(object data) {
            Console.WriteLine($"[Warning:{sourceName}] {data}");
        }
    }
}

namespace HarmonyLib {
    public static class HarmonyExtensions {
        //takes off every patch that this Harmony instance made
        public static void UnpatchSelf(this Harmony harmony) {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
