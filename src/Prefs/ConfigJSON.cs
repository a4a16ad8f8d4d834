using System;
using System.IO;
using System.Text.Json;
using BepInEx;

namespace Plugin.Prefs;

/// <summary>The live config and its JSON file in the loader's config folder.</summary>
public static class ConfigJSON
{
    public static NewConfig Instance = new();

    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = true };

    public static string FilePath => Path.Combine(Paths.ConfigPath, "VRPlugin.json");

    public static void Serialize(NewConfig Config) => File.WriteAllText(FilePath, JsonSerializer.Serialize(Config, Options));

    /// <summary>Reads the file into Instance, or writes the defaults when there is none. A file
    /// that does not parse is left as it is and the defaults apply for this run.</summary>
    public static void Load()
    {
        var At = FilePath;
        if (!File.Exists(At))
        {
            Instance = new NewConfig();
            try { Serialize(Instance); Vars.Log.LogInfo("Config: wrote the defaults to " + At + "."); }
            catch (Exception E) { Vars.Log.LogWarning("Config: the defaults could not be written: " + E.Message); }
            return;
        }
        try
        {
            Instance = JsonSerializer.Deserialize<NewConfig>(File.ReadAllText(At), Options) ?? new NewConfig();
            Vars.Log.LogInfo("Config: loaded " + At + ".");
        }
        catch (Exception E)
        {
            Instance = new NewConfig();
            Vars.Log.LogWarning("Config: " + At + " could not be read, using the defaults: " + E.Message);
        }
    }
}
