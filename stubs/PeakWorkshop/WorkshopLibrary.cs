// Stand-in for the workshop's map library: lists the map folders of its maps folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeakMapForge.Airport;

public class WorkshopEntry { public string Id, Title, Folder, Source; }

public class ScanResult { public List<WorkshopEntry> Entries = new(); public TimeSpan ReadTime, ParseTime; public int Broken; }

public static class WorkshopLibrary
{
    public static string Name { get; } = "Peak Workshop";
    public static string MapsFolder = Path.Combine(Path.GetDirectoryName(typeof(WorkshopLibrary).Assembly.Location), "workshop", "maps");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ScanResult Scan()
    {
        var result = new ScanResult();
        Stopwatch read = new(), parse = new();
        if (Directory.Exists(MapsFolder))
        {
            string[] folders = Directory.GetDirectories(MapsFolder);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders)
                ReadEntry(MapsFolder, folder, Path.GetFileName(folder), Name, true, result, read, parse);
        }
        WorkshopPlugin.Log?.LogInfo($"Workshop scan: {result.Entries.Count} maps in {MapsFolder}, {result.Broken} unreadable (read {result.ReadTime.TotalMilliseconds:0.#} ms, parse {result.ParseTime.TotalMilliseconds:0.#} ms)");
        return result;
    }

    // The entry of root/folder when it holds a readable map.json, else null. With add the entry
    // also goes into result.Entries; either way the read and parse times (timed by the two
    // stopwatches) are added to the result's totals.
    public static WorkshopEntry ReadEntry(string root, string folder, string id, string source, bool add, ScanResult result, Stopwatch readTime, Stopwatch parseTime)
    {
        string dir = Path.GetFullPath(Path.Combine(root, folder)), file = Path.Combine(dir, "map.json");
        if (!File.Exists(file)) return null;
        readTime.Restart();
        string text = File.ReadAllText(file);
        readTime.Stop();
        result.ReadTime += readTime.Elapsed;
        parseTime.Restart();
        JObject header;
        try { header = JObject.Parse(text); }
        catch (JsonException ex)
        {
            result.Broken++;
            WorkshopPlugin.Log?.LogWarning($"Workshop: skipped {file}: {ex.Message}");
            return null;
        }
        finally
        {
            parseTime.Stop();
            result.ParseTime += parseTime.Elapsed;
        }
        var entry = new WorkshopEntry { Id = id, Title = (string)header["Title"] ?? id, Folder = dir, Source = source };
        if (add) result.Entries.Add(entry);
        WorkshopPlugin.Log?.LogInfo($"Workshop: listed {entry.Id} \"{entry.Title}\" from {source}");
        return entry;
    }
}
