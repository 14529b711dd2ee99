// Stand-in for the workshop's map format: the map classes and their JSON loader.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace PeakMapForge.Format;

public class WorkshopMap { public string Id, Title; public List<string> Tags; public int Revision; public MapBase Base; public List<PropSpec> Props; }

public class MapBase { public int Seed; public SkySettings Sky; }

public class SkySettings { public float Time, TimeSpeed; public string Top, Mid, Bottom, SunColor; public float SunIntensity, Ambient; public string AmbientColor; public float Haze, Blend, Stars, Aurora, Fade; }

public class PropSpec { public string Model, Group; public float[] Pos = { 0, 0, 0 }, Rot = { 0, 0, 0 }, Scale = { 1, 1, 1 }; public string Color; public InteractSpec Interact; public MotionSpec Motion; }

public class InteractSpec { public string Name, Action, Arg; }

public class MotionSpec { public PathSpec Path; }

public class PathSpec { public List<float[]> Points; }

public static class MapLoader
{
    // path is a map folder or its map.json.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryLoad(string path, out WorkshopMap map)
    {
        map = null;
        string file = Directory.Exists(path) ? Path.Combine(path, "map.json") : path;
        if (!File.Exists(file))
        {
            WorkshopPlugin.Log?.LogWarning("Workshop: no map at " + file);
            return false;
        }
        try { map = JsonConvert.DeserializeObject<WorkshopMap>(File.ReadAllText(file)); }
        catch (JsonException ex)
        {
            WorkshopPlugin.Log?.LogWarning($"Workshop: bad map {file}: {ex.Message}");
            return false;
        }
        if (map == null)
        {
            WorkshopPlugin.Log?.LogWarning("Workshop: empty map " + file);
            return false;
        }
        WorkshopPlugin.Log?.LogInfo($"Workshop: loaded {map.Id} revision {map.Revision}, {map.Props?.Count ?? 0} props");
        return true;
    }
}
