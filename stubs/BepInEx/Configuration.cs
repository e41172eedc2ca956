// Stand-in for BepInEx's config file: "[Section]" and "Key = value" lines; a missing file or key
// leaves the default, and a value outside the acceptable range is brought inside it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    readonly Dictionary<string, string> values = new();

    public ConfigFile(string path)
    {
        var section = "";
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : [])
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value]) values[section + "\n" + key.Trim()] = value.Trim();
    }

    /// <summary>
    /// This stub only reads the file. BepInEx, by default, saves the config file, adding the bound
    /// entry, when a setting is bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var entry = new ConfigEntry<T>(defaultValue, configDescription?.AcceptableValues);
        if (values.TryGetValue(section + "\n" + key, out var text))
            entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
        return entry;
    }
}

public sealed class ConfigEntry<T>
{
    readonly AcceptableValueBase acceptable;
    T value;

    internal ConfigEntry(T defaultValue, AcceptableValueBase acceptableValues)
    {
        acceptable = acceptableValues;
        Value = defaultValue;
    }

    public T Value
    {
        get => value;
        set => this.value = acceptable == null ? value : (T)acceptable.Clamp(value);
    }
}

public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public string Description => description;
    public AcceptableValueBase AcceptableValues => acceptableValues;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
}
