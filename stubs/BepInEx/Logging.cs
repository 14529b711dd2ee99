// Stand-in for BepInEx logging: `[Level:Source] text` console lines.
namespace BepInEx.Logging;

public class ManualLogSource(string sourceName) {
    void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
}
