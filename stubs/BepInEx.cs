// Stand-in for the BepInEx loader: the plug-in's attributes, its log and its config file.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public class BepInPlugin : Attribute
{
    public readonly string GUID, Name;
    public BepInPlugin(string guid, string name, string version) => (GUID, Name) = (guid, name);
}

public class BepInProcess : Attribute
{
    public BepInProcess(string name) { }
}

public class BaseUnityPlugin : MonoBehaviour
{
    BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();
    protected ManualLogSource Logger => new(Info.Name);
    protected ConfigFile Config => new($"BepInEx/config/{Info.GUID}.cfg");
}

public class ConfigFile(string path)
{
    // `Key = value` lines under `[Section]`; else the default.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        // Bind only reads the file, unlike BepInEx, which saves bound entries to it; this stub
        // never creates or writes the file.
        var entry = new ConfigEntry<T> { Value = defaultValue };
        string current = null;
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
            if (line.StartsWith('[')) current = line.Trim().Trim('[', ']');
            else if (current == section && line.Split('=', 2) is [var k, var v] && k.Trim() == key)
                entry.Value = (T)Convert.ChangeType(v.Trim(), typeof(T));
        return entry;
    }
}

public class ConfigEntry<T> { public T Value; }
