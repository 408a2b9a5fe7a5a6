// Stand-in for the game: the members the mod calls, and the game's part, which the stand-in
// plays: starting, loading the scenes with their cameras, and creating the mods' addons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Four scenes only; the game's own enum also has the main menu, the tracking station and others,
/// which nothing here can load.
/// </summary>
public enum GameScenes { LOADING, SPACECENTER, EDITOR, FLIGHT }

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    /// <summary>
    /// The game's enum also has MainMenu, TrackingStation and other start points, so an addon
    /// marked for those cannot be built against this stub.
    /// </summary>
    public enum Startup { Instantly, SpaceCentre, EditorAny, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class KSPUtil
{
    // The game's folder, with GameData in it; here the folder the program runs from.
    public static string ApplicationRootPath = AppContext.BaseDirectory;
}

public sealed class LoadedAssembly
{
    public string name;
    public Assembly assembly;
}

public static class AssemblyLoader
{
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class HighLogic
{
    static readonly HashSet<Type> made = new HashSet<Type>();

    public static GameScenes LoadedScene { get; private set; }
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;

    // Starts the game anew with these DLLs in GameData: each is listed as loaded, then the
    // addons marked Instantly are created.
    public static void StartGame(params Assembly[] gameData)
    {
        Engine.Clear(true);
        made.Clear();
        KSP.UI.Screens.ScreenMessages.Posted.Clear();
        AssemblyLoader.loadedAssemblies.Clear();
        foreach (var a in gameData) AssemblyLoader.loadedAssemblies.Add(new LoadedAssembly { name = a.GetName().Name, assembly = a });
        LoadedScene = GameScenes.LOADING;
        Create(KSPAddon.Startup.Instantly);
    }

    // Leaves the scene (its objects and addons go, but the once-only addons), makes the new
    // scene's cameras, then creates the addons marked for it.
    public static void LoadScene(GameScenes scene)
    {
        Engine.Clear(false);
        FlightGlobals.VesselsLoaded.Clear();
        FlightGlobals.ActiveVessel = null;
        MapView.MapIsEnabled = false;
        LoadedScene = scene;
        if (scene == GameScenes.SPACECENTER)
        {
            Look(NewCamera("Camera 00", 0, -1), new Vector3(0, 40, -150), Vector3.zero);
            Create(KSPAddon.Startup.SpaceCentre);
        }
        else if (scene == GameScenes.EDITOR)
        {
            var editor = new GameObject("EditorLogic").AddComponent<EditorLogic>();
            editor.editorCamera = NewCamera("Main Camera", 0, -1);
            Look(editor.editorCamera, new Vector3(0, 5, -20), new Vector3(0, 5, 0));
            Look(NewCamera("sceneryCam", -1, -1), new Vector3(0, 5, -20), new Vector3(0, 5, 0));
            Create(KSPAddon.Startup.EditorAny);
        }
        else if (scene == GameScenes.FLIGHT)
        {
            var rig = new GameObject("FlightCamera").AddComponent<FlightCamera>();
            rig.cameras = new[] { NewCamera("Camera 00", 0, ~(1 << Craft.Inside)), NewCamera("Camera 01", -1, ~(1 << Craft.Inside)) };
            foreach (var c in rig.cameras) c.transform.SetParent(rig.transform, false);
            Look(rig, new Vector3(0, 0, -30), Vector3.zero);
            new GameObject("CameraManager").AddComponent<CameraManager>();
            NewCamera("InternalCamera", 1, 1 << Craft.Inside).enabled = false;
            NewCamera("FXCamera", 2, 0);
            NewCamera("FXDepthCamera", 3, 0);
            Create(KSPAddon.Startup.Flight);
        }
    }

    // Puts a camera (or anything) at `from`, looking at `at`.
    public static void Look(Component what, Vector3 from, Vector3 at)
    {
        what.transform.position = from;
        what.transform.rotation = Quaternion.LookRotation(at - from);
    }

    internal static Camera NewCamera(string name, float depth, int mask)
    {
        var cam = new GameObject(name).AddComponent<Camera>();
        cam.depth = depth;
        cam.cullingMask = mask;
        return cam;
    }

    static void Create(KSPAddon.Startup startup)
    {
        foreach (var la in AssemblyLoader.loadedAssemblies)
            foreach (var type in la.assembly.GetTypes())
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != startup || (addon.once && !made.Add(type))) continue;
                var go = new GameObject(type.Name);
                if (addon.once) UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }
    }
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

public sealed class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public Camera editorCamera;

    void Awake() { fetch = this; }
}

public sealed class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera[] cameras;

    void Awake() { fetch = this; }
}

public sealed class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }

    public static CameraManager Instance;
    public CameraMode currentCameraMode;

    void Awake() { Instance = this; }

    // Switches the view; the internal camera draws only inside the craft.
    public void SetCameraMode(CameraMode mode)
    {
        currentCameraMode = mode;
        var inside = UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "InternalCamera");
        if (inside != null) inside.enabled = mode == CameraMode.IVA || mode == CameraMode.Internal;
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire(T data) { foreach (var h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselCreate = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselPartCountChanged = new EventData<Vessel>();
}

namespace KSP.UI.Screens
{
    public enum ScreenMessageStyle { UPPER_CENTER }

    public static class ScreenMessages
    {
        // Every message posted, kept in order; each is also printed.
        public static readonly List<string> Posted = new List<string>();

        /// <summary>
        /// Returns nothing and only records and prints the text, ignoring duration and style; the
        /// game's method shows the message on screen and returns the message object it made.
        /// </summary>
        public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
        {
            Posted.Add(message);
            Console.WriteLine("  [on screen] " + message);
        }
    }
}
