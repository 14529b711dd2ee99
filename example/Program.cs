// The start: plays the host's part (game level, room, loader, workshop) and runs frames.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using PeakMapForge.Airport;
using PeakMapForge.Format;
using PeakMapForge.Generation;
using Photon.Pun;
using UnityEngine;

public static class Host
{
    public static Character Player;
    /// <summary>
    /// Plugins started by the latest Open; the next Open destroys their GameObjects and then
    /// replaces this list.
    /// </summary>
    public static List<BaseUnityPlugin> Plugins = new();
    /// <summary>
    /// Map root returned by the latest Build; Leave unloads the map but does not clear this field.
    /// </summary>
    public static GameObject Root;

    // A fresh game: the level with the local character and camera, the room, then the plugins.
    public static List<BaseUnityPlugin> Open(string room = null, bool guest = false)
    {
        // Destroying the previous plugins' objects first means a repeated Open replaces its
        // plugins instead of adding a second set; null entries are skipped.
        foreach (var p in Plugins) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
        EngineLoop.Reset();
        Player = Level.Load();
        // A guest joins the named room and a host creates it; with no name, both use the room
        // "offline".
        if (guest) PhotonNetwork.JoinRoom(room ?? "offline");
        else PhotonNetwork.CreateRoom(room ?? "offline");
        // Plugins start last, after the level and the room exist, from the assemblies in the
        // program's own folder.
        return Plugins = Chainloader.Start(AppContext.BaseDirectory);
    }

    // The workshop scan, then loading and building ink_peaks.
    public static GameObject Build()
    {
        // The first entry whose Id is exactly ink_peaks is used; with no such entry this throws.
        var entry = WorkshopLibrary.Scan().Entries.Find(e => e.Id == "ink_peaks")
            ?? throw new InvalidOperationException("ink_peaks is not listed by the workshop");
        if (!MapLoader.TryLoad(entry.Folder, out WorkshopMap map)) throw new InvalidOperationException("ink_peaks did not load");
        return Root = RuntimeGenerator.Build(map);
    }

    /// <summary>
    /// Open runs before Build, so the level, room and plugins exist when the map is built.
    /// </summary>
    public static GameObject Start(string room = null, bool guest = false) { Open(room, guest); return Build(); }

    /// <summary>
    /// Each iteration is one EngineLoop.Step; zero or negative frames run nothing.
    /// </summary>
    public static void Run(int frames) { for (int i = 0; i < frames; i++) EngineLoop.Step(); }

    // Unloads the map, lets the plugins react, then leaves the room.
    public static void Leave(int frames = 10)
    {
        RuntimeGenerator.Unload();
        // Frames run after unloading and again after leaving, so each change gets its own frames;
        // frames defaults to 10.
        Run(frames);
        PhotonNetwork.LeaveRoom();
        Run(frames);
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        string room = null; bool guest = false; int frames = 1200;
        try
        {
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    // args[++i] consumes the next argument as the value, so "--room" given last
                    // throws IndexOutOfRangeException, "--frames x" throws FormatException and
                    // "--frames 99999999999" throws OverflowException.
                    case "--room": room = args[++i]; break;
                    case "--guest": guest = true; break;
                    case "--frames": frames = int.Parse(args[++i]); break;
                    // An unknown argument such as "--rooms" is turned into a FormatException and
                    // ends as exit code 2.
                    default: throw new FormatException(args[i]);
                }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
        {
            // Only argument errors are caught here; exceptions from Start, Run or Leave leave Main
            // uncaught.
            Console.Error.WriteLine("usage: Example [--room NAME] [--guest] [--frames N]");
            return 2;
        }
        Host.Start(room, guest);
        Console.WriteLine($"Host: {(guest ? "guest in" : "master of")} room {PhotonNetwork.CurrentRoom.Name}; running {frames} frames");
        Host.Run(frames);
        Host.Leave();
        // Time is printed with at most two decimals, e.g. 20.5 s.
        Console.WriteLine($"Host: done at {Time.unscaledTime:0.##} s");
        return 0;
    }
}
