// Stand-in for the engine's scene manager: the active scene's name.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    public string name { get; internal set; }
}

public static class SceneManager
{
    internal static string active = "";
    public static void LoadScene(string sceneName) => active = sceneName ?? "";
    public static Scene GetActiveScene() => new Scene { name = active };
}
