// Stand-in for BepInEx's config files: bound entries are read from the file when it has them,
// and the file is written with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly string path;
    private readonly Dictionary<string, string> stored = new();
    private readonly List<ConfigEntryBase> entries = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        path = configPath;
        string section = "";
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
        {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
            else if (!text.StartsWith("#") && equals > 0) stored[section + "." + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
        }
        if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T>(section, key, defaultValue, description);
        // A value the file holds wins; one that does not read as T leaves the default.
        if (stored.TryGetValue(section + "." + key, out string text))
            try { entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception error) when (error is FormatException or ArgumentException or InvalidCastException) { }
        entries.Add(entry);
        Save();
        return entry;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        using var writer = new StreamWriter(path);
        foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
        {
            writer.WriteLine($"[{section.Key}]");
            foreach (ConfigEntryBase entry in section)
                writer.WriteLine($"\n## {entry.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {Text(entry.DefaultValue)}\n{entry.Key} = {Text(entry.BoxedValue)}");
            writer.WriteLine();
        }
    }

    private static string Text(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(string section, string key, object defaultValue, string description)
    {
        Section = section;
        Key = key;
        DefaultValue = defaultValue;
        Description = description;
    }

    public string Section { get; }
    public string Key { get; }
    public object DefaultValue { get; }
    public string Description { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, defaultValue, description) => Value = defaultValue;

    public T Value { get; set; }
    public override Type SettingType => typeof(T);
    public override object BoxedValue => Value;
}
