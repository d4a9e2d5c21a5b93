/*
 * Stand-in for the BepInEx plug-in loader: the plug-in base class with its config file and log,
 * the plug-in attribute, and the config entries clamped to their acceptable ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;
        public readonly string Version;

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    /// <summary>Opens <c>&lt;ConfigPath&gt;/&lt;GUID&gt;.cfg</c> and a log named after the plug-in.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }

        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads <c>[Section]</c> and <c>Key = value</c> lines, invariant culture, when the file exists.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string text;
            var entry = new ConfigEntry<T>(configDescription);
            entry.Value = values.TryGetValue(section + "." + key, out text) ?
                (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return entry;
        }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue;
        public readonly T MaxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    /// <summary>A setting whose value is clamped by its description's range whenever it is set.</summary>
    public sealed class ConfigEntry<T>
    {
        private T value;

        public ConfigEntry(ConfigDescription description)
        {
            Description = description;
        }

        public ConfigDescription Description { get; private set; }

        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
            }
        }
    }
}
