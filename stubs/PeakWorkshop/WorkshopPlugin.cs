// Stand-in for the map workshop plugin itself: it starts under the loader and logs through its Logger.
using BepInEx;
using BepInEx.Logging;

namespace PeakMapForge;

[BepInPlugin("com.peakcode.peakworkshop", "Peak Workshop", "1.0.0")]
public class WorkshopPlugin : BaseUnityPlugin
{
    public static ManualLogSource Log;

    void Awake()
    {
        Log = Logger;
        Log.LogInfo("Peak Workshop ready; maps folder " + Airport.WorkshopLibrary.MapsFolder);
    }
}
