// Plays the game's part for the mod, and no more: starts the game, visits the space centre and
// the editor, then flies a craft with a kerbal on its ladder and two crew, pressing the keys and
// moving the camera as a player would. It prints the settings page, each scene's status line,
// the screen messages, and what each camera was asked to draw.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AnimeLook;
using Firefly;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

static class Program
{
    /// <summary>
    /// Looked up by the mod's title on every use; the casts below read its settings by key.
    /// </summary>
    static Mod Page => Kit.Find("Anime Look");

    static void Main(string[] args)
    {
        // The child run started at the end of Main passes this flag, so that run only visits the
        // space centre without the bundle and skips everything else.
        if (args.Contains("--no-bundle")) { WithoutBundle(); return; }
        // Both DLLs are listed as loaded, so the addons marked to start at once in either are
        // created now, before any scene.
        HighLogic.StartGame(typeof(Anime).Assembly, typeof(AtmoFxModule).Assembly);
        Console.WriteLine("The settings page (* detailed):\n" + Page);

        Scene(GameScenes.SPACECENTER);
        ((Hotkey)Page["onkey"]).Value = KeyCode.K;
        // Step presses its key only in its first frame, so each of these two steps gives exactly
        // one key-down of K, after the on-key was set to K.
        Step("the player presses K", KeyCode.K);
        Step("and K again", KeyCode.K);

        Scene(GameScenes.EDITOR);
        var scenery = Names.CameraNamed("sceneryCam", true);
        // LoadScene put sceneryCam and the editor's Main Camera at the same point, (0, 5, -20);
        // this shifts sceneryCam 3 m along x so the two no longer coincide.
        scenery.transform.position += new Vector3(3, 0, 0);
        Step("the building's camera moved off the editor's");
        Step("J, the hold key, does nothing here", KeyCode.J);

        Scene(GameScenes.FLIGHT);
        var ship = Craft.Launch("Kerbal X", Vector3.zero);
        // The capsule sits 3 m forward of the tank and the engine 3 m behind it; only the capsule
        // is added as skinned.
        var capsule = Craft.AddPart(ship, "capsule", new Vector3(0, 0, 3), Craft.Box(new Vector3(2, 2, 2)), skinned: true);
        var tank = Craft.AddPart(ship, "tank", new Vector3(0, 0, 0), Craft.Box(new Vector3(2.5f, 2.5f, 4)));
        var engineShape = Craft.Box(new Vector3(2, 2, 2));
        // UploadMeshData(true) marks the engine's mesh as no longer readable, so the craft holds
        // one part whose vertices cannot be read back.
        engineShape.UploadMeshData(true);
        var engine = Craft.AddPart(ship, "engine", new Vector3(0, 0, -3), engineShape);
        Craft.AddCloud(engine, new Vector3(0, 0, -5), new Vector3(0, 0, -8), new Vector3(0, 0, -11));
        var bill = Craft.GoEva("Bill Kerman", new Vector3(1.5f, 0, 0));
        bill.OnALadder = true;
        // Bill is put on the tank's ladder; with the two boarded crew, the craft has both a kerbal
        // outside and crew inside.
        bill.LadderPart = tank;
        Craft.Board(ship, "Jebediah Kerman");
        Craft.Board(ship, "Valentina Kerman");
        var rig = FlightCamera.fetch;
        Step("a craft of three parts (skinned, readable, unreadable with a flame), Bill on its ladder, two crew");

        var animator = bill.GetComponent<Animator>();
        // Read before the camera moves, to compare with the value printed after the map step
        // below.
        Console.WriteLine("  Bill's animator while squashed: " + animator.cullingMode);
        // The capsule's 2 m box centred at z = 3 ends at z = 4, so a camera at z = 6 looking back
        // at the origin is 2 m from it.
        HighLogic.Look(rig, new Vector3(0, 0, 6), Vector3.zero);
        Step("the camera 2 m from the capsule's end: the squash eases off so it is not drawn smaller");
        // From z = -600 the camera looks forward along z at the craft from behind the engine.
        HighLogic.Look(rig, new Vector3(0, 0, -600), Vector3.zero);
        Step("the camera 600 m off, past Reach: the craft left whole");
        HighLogic.Look(rig, new Vector3(30, 0, 0), Vector3.zero);
        Step("the camera moved round to the craft's side");
        ((Hotkey)Page["hold"]).Value = KeyCode.H;
        Step("H holds the squash", KeyCode.H);
        HighLogic.Look(rig, new Vector3(0, 0, -30), Vector3.zero);
        Step("the camera back behind the craft: it sees the held cut-outs edge on");
        Step("H lets go", KeyCode.H);

        ((Choice)Page["shadows"]).Value = 1;
        Step("shadows of the squashed shape");
        ((Choice)Page["shadows"]).Value = 0;

        // Landed and a radar altitude of 0 hold for this one step only; both go back to false and
        // 1000 right after it.
        ship.Landed = true;
        ship.radarAltitude = 0;
        HighLogic.Look(rig, new Vector3(0, 20, -20), Vector3.zero);
        Step("landed, seen from above: squashed sideways only");
        ship.Landed = false;
        ship.radarAltitude = 1000;
        HighLogic.Look(rig, new Vector3(0, 0, -30), Vector3.zero);

        // Single throws unless the vessel carries exactly one AtmoFxModule, so the run stops here
        // if Firefly's module was not attached.
        var glow = ship.vesselModules.OfType<AtmoFxModule>().Single();
        glow.lastStrength = 0.5f;
        // The strength stays 0.5 for 15 frames in all (3, then 12) before it is set to 0 for
        // another 15.
        Step("Firefly's glow shows on the craft", frames: 3);
        Step("the glow goes on", frames: 12);
        var fx = Names.CameraNamed("FXCamera", true);
        Console.WriteLine("  FXCamera's world matrix while drawing: " + fx.DrawnWith);
        glow.lastStrength = 0;
        Step("the glow is gone", frames: 15);
        // Prints the matrix the FXCamera drew with next to its current one, so the two can be
        // compared once the glow is gone.
        Console.WriteLine("  FXCamera's world matrix while drawing: " + fx.DrawnWith + "\n  and after: " + fx.worldToCameraMatrix);

        CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.IVA);
        Step("inside the craft (IVA)");
        CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Flight);
        // The map stays on for 30 frames, 3 s at 0.1 s a frame, and the animator's culling mode is
        // read while it is still on.
        MapView.MapIsEnabled = true;
        Step("the map", frames: 30);
        Console.WriteLine("  Bill's animator put back: " + animator.cullingMode);
        MapView.MapIsEnabled = false;
        ((Toggle)Page["crew"]).Value = false;
        Step("the crew's switch off", frames: 30);

        Console.WriteLine("\nScreen messages: " + string.Join(" | ", KSP.UI.Screens.ScreenMessages.Posted));
        Console.WriteLine("The kit's log:\n  " + string.Join("\n  ", Kit.Logged));
        Console.WriteLine("\nA second game, with the mod's bundle taken out:");
        // Runs this same program again through dotnet with --no-bundle, so the second game starts
        // in a fresh process with fresh static state; waiting keeps its output after this run's.
        using (var again = Process.Start("dotnet", $"\"{typeof(Program).Assembly.Location}\" --no-bundle")) again.WaitForExit();
    }

    // The space centre with no bundle in the mod's folder.
    static void WithoutBundle()
    {
        // A new, empty temporary folder becomes the game's root, so the mod's folder under it
        // holds nothing.
        KSPUtil.ApplicationRootPath = Directory.CreateTempSubdirectory("game").FullName + "/";
        // Only the mod's own DLL is listed this time.
        HighLogic.StartGame(typeof(Anime).Assembly);
        Scene(GameScenes.SPACECENTER);
    }

    static void Scene(GameScenes scene)
    {
        Console.WriteLine($"\n=== {scene} ===");
        HighLogic.LoadScene(scene);
        Step("the scene loaded");
    }

    /// <summary>
    /// Keyed by camera name and kept across steps and scenes, so a camera in a later scene with the
    /// same name prints its vectors only when they differ from the last ones shown under that name.
    /// </summary>
    static readonly Dictionary<string, string> vectorsShown = new Dictionary<string, string>();

    // Runs the frames, then prints the status line and what each camera drew in the last frame:
    // copies and originals, and the depth of the solid shapes along its view against their true
    // depth; and the ink pass's vectors where they changed.
    static void Step(string what, KeyCode key = KeyCode.None, int frames = 8)
    {
        Console.WriteLine("- " + what);
        // Each frame advances 0.1 s and the key goes down only in frame 0, so the default 8 frames
        // are 0.8 s with one key press.
        for (int i = 0; i < frames; i++) Engine.Frame(0.1f, i == 0 ? key : KeyCode.None);
        // Lines after the first are indented ten spaces, the width of "  status: ", so they line
        // up under the first.
        Console.WriteLine("  status: " + Page.Status().Replace("\n", "\n          "));
        // Ordered by name so the output does not depend on the order the cameras were created in.
        foreach (var cam in UnityEngine.Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.name))
        {
            // Shadow-only draws are left out, so a shape drawn once in colour and once for shadows
            // counts once.
            var solid = cam.Drawn.Where(d => d.Material?.shader?.name == "Opaque" && d.Shadows != ShadowCastingMode.ShadowsOnly).ToList();
            var ink = cam.Drawn.FirstOrDefault(d => d.Material?.shader?.name == "AnimeLook/Ink")?.Material;
            if (solid.Count == 0 && ink == null) continue;
            // Every Opaque renderer this camera sees, as world points: the true shapes against
            // which the drawn depth is measured.
            var truly = UnityEngine.Object.FindObjectsOfType<Renderer>()
                .Where(r => r.sharedMaterial?.shader?.name == "Opaque" && cam.Sees(r)).SelectMany(r => r.WorldPoints());
            // A draw without an Original counts as squashed and one with an Original as whole; the
            // depth part is left out when nothing solid was drawn.
            Console.WriteLine($"  {cam.name}: {solid.Count(d => d.Original == null)} squashed, {solid.Count(d => d.Original != null)} whole, "
                + $"{cam.Drawn.Count(d => d.Shadows == ShadowCastingMode.ShadowsOnly)} shadows only, "
                + $"{cam.Drawn.Count(d => d.Mesh?.name == "Anime Look: particles")} clouds moved"
                + (solid.Count == 0 ? "" : $"; depth along the view {cam.DepthOf(solid.SelectMany(d => d.Points)):0.00} m of {cam.DepthOf(truly):0.00} m")
                + (ink == null ? "" : "; ink pass"));
            if (ink == null) continue;
            string vectors = string.Join(", ", new[] { "_AnimeInk", "_AnimePaint", "_AnimeHow", "_AnimeMore" }
                .Select(name => name + " " + ink.GetVector(Shader.PropertyToID(name))));
            // The vectors print only when they changed for this camera name, which keeps repeated
            // steps short.
            if (vectorsShown.TryGetValue(cam.name, out var shown) && shown == vectors) continue;
            Console.WriteLine("    " + vectors);
            vectorsShown[cam.name] = vectors;
        }
    }
}
