// Stand-in for BepInEx config: Bind reads a value from the UTF-8 .cfg file, else writes the default there.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile {
    class Item { public string Section, Key, Description, Value; }
    readonly List<Item> items = new();
    readonly string path;

    public ConfigFile(string path) {
        this.path = path;
        string section = "";
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : []) {
            string l = line.Trim();
            int eq = l.IndexOf('=');
            if (l.StartsWith('[') && l.EndsWith(']')) section = l[1..^1].Trim();
            else if (!l.StartsWith('#') && eq > 0) items.Add(new Item { Section = section, Key = l[..eq].Trim(), Value = l[(eq + 1)..].Trim() });
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null) {
        var item = items.Find(i => i.Section == section && i.Key == key);
        T value = defaultValue;
        if (item == null) items.Add(item = new Item { Section = section, Key = key, Value = Format(value) });
        else try { value = (T)Convert.ChangeType(item.Value, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
        item.Description = description;
        Save();
        return new ConfigEntry<T>(value, s => { item.Value = s; Save(); });
    }

    internal static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

    void Save() {
        var text = new StringBuilder();
        foreach (var section in items.GroupBy(i => i.Section)) {
            text.Append($"[{section.Key}]\n\n");
            foreach (var i in section) text.Append(i.Description == null ? "" : $"## {i.Description}\n").Append($"{i.Key} = {i.Value}\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text.ToString());
    }
}

/// <summary>
/// Setting Value here only rewrites the file; BepInEx's ConfigEntry also raises a SettingChanged
/// event, which this stub lacks.
/// </summary>
public class ConfigEntry<T>(T current, Action<string> write) {
    public T Value { get => current; set { current = value; write(ConfigFile.Format(value)); } }
}
