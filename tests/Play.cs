using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AnimeLook;
using Firefly;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimeLook.Tests
{
    // Each test plays a new game, with the mod and Firefly in GameData: the kit holds no page
    // yet, and the shader has not been looked for, as in a new process.
    public abstract class Play
    {
        protected Play() { NewGame(); }

        protected static void NewGame()
        {
            Kit.Unregister("Anime Look");
            foreach (var name in new[] { "tried", "shader" })
                typeof(Ink).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            HighLogic.StartGame(typeof(Anime).Assembly, typeof(AtmoFxModule).Assembly);
        }

        protected static Mod Page => Kit.Find("Anime Look");
        protected static T Row<T>(string id) where T : Row => (T)Page[id];
        protected static Camera Main => FlightCamera.fetch.cameras[0];

        protected static void Frames(int count, KeyCode key = KeyCode.None)
        {
            for (int i = 0; i < count; i++) Engine.Frame(0.1f, i == 0 ? key : KeyCode.None);
        }

        // A flight with one craft, 8 m long along the view from the camera 30 m behind it: a
        // readable, an unreadable and a skinned part of 2 m each, one after the other.
        protected static Vessel Flight()
        {
            HighLogic.LoadScene(GameScenes.FLIGHT);
            var ship = Craft.Launch("ship", Vector3.zero);
            var hidden = Craft.Box(new Vector3(2, 2, 2));
            hidden.UploadMeshData(true);
            Craft.AddPart(ship, "tank", new Vector3(0, 0, -3), Craft.Box(new Vector3(2, 2, 2)));
            Craft.AddPart(ship, "engine", Vector3.zero, hidden);
            Craft.AddPart(ship, "capsule", new Vector3(0, 0, 3), Craft.Box(new Vector3(2, 2, 2)), skinned: true);
            return ship;
        }

        // The solid shapes the camera drew in the last frame, but shadow casters.
        protected static List<Drawn> Solid(Camera cam) =>
            cam.Drawn.Where(d => d.Material?.shader?.name == "Opaque" && d.Shadows != ShadowCastingMode.ShadowsOnly).ToList();

        protected static float Depth(Camera cam) => cam.DepthOf(Solid(cam).SelectMany(d => d.Points));

        // How far the solid shapes drawn reach along the axis.
        protected static float Along(Camera cam, Vector3 axis)
        {
            var along = Solid(cam).SelectMany(d => d.Points).Select(p => Vector3.Dot(axis, p)).ToList();
            return along.Max() - along.Min();
        }

        protected static bool Inked(Camera cam) => cam.Drawn.Any(d => d.Material?.name == "Anime Look: ink and paint");
    }
}
