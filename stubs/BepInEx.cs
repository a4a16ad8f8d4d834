// Stand-in for the mod loader: its plug-in base class, plug-in attribute, paths and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in class: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var V) ? V : new Version(0, 0);
        }
    }

    /// <summary>The plug-in base class: a MonoBehaviour with a log source named after the plug-in.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Logger = BepInEx.Logging.Logger.CreateLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }

    /// <summary>The loader's folders. ConfigPath is a knob; reading it makes sure the folder exists.</summary>
    public static class Paths
    {
        private static string Config = Path.Combine(Path.GetTempPath(), "standin-loader", "config");
        public static string ConfigPath
        {
            get { Directory.CreateDirectory(Config); return Config; }
            set => Config = value;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16 }

    /// <summary>A named log source. Every line goes to Logger's shared record.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string SourceName) => this.SourceName = SourceName;
        public void Log(LogLevel Level, object Data) => Logger.Write(this, Level, Data);
        public void LogError(object Data) => Log(LogLevel.Error, Data);
        public void LogWarning(object Data) => Log(LogLevel.Warning, Data);
        public void LogInfo(object Data) => Log(LogLevel.Info, Data);
    }

    /// <summary>
    /// The loader's log hub. Host knobs: Lines (every line so far, e.g. "[Info] text"; thread-safe copy),
    /// Echo (also write each line to the console), Clear().
    /// </summary>
    public static class Logger
    {
        private static readonly List<string> All = new();
        public static bool Echo;

        public static ManualLogSource CreateLogSource(string Name) => new(Name);

        public static IReadOnlyList<string> Lines { get { lock (All) return All.ToArray(); } }
        public static void Clear() { lock (All) All.Clear(); }

        internal static void Write(ManualLogSource Source, LogLevel Level, object Data)
        {
            var Text = Data?.ToString() ?? "";
            var Line = "[" + Level + "] " + Text;
            lock (All) All.Add(Line);
            if (Echo) Console.WriteLine("[" + Level + ":" + Source.SourceName + "] " + Text);
        }
    }
}
