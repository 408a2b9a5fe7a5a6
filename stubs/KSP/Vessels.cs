// Stand-in for the game's craft, parts, kerbals and crew, and the game's part in making them:
// launching a craft, adding its parts with their meshes, a kerbal on EVA and the crew in seats.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public static class FlightGlobals
{
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vessel ActiveVessel;
}

public class VesselModule : MonoBehaviour { }

public sealed class Vessel : MonoBehaviour
{
    public Part rootPart;
    public readonly List<Part> parts = new List<Part>();
    public readonly List<VesselModule> vesselModules = new List<VesselModule>();
    public readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public bool loaded = true, isEVA, Landed, Splashed;
    public double radarAltitude = 1000;
    public Vector3d upAxis = new Vector3d(0, 1, 0);

    // The middle of the parts, in the craft's own frame.
    public Vector3 localCoM =>
        parts.Aggregate(Vector3.zero, (sum, p) => sum + transform.InverseTransformPoint(p.transform.position)) / parts.Count;

    public List<ProtoCrewMember> GetVesselCrew() => new List<ProtoCrewMember>(crew);
}

public sealed class Part : MonoBehaviour
{
    public Vessel vessel;

    public T FindModuleImplementing<T>() where T : class => GetComponent<T>();
}

public class PartModule : MonoBehaviour { }

public sealed class KerbalEVA : PartModule
{
    public bool OnALadder;
    public Part LadderPart;
}

public sealed class Kerbal : MonoBehaviour
{
    public Transform headTransform;
    public Camera kerbalCam;
}

public sealed class InternalSeat
{
    public Camera portraitCamera;
}

public sealed class ProtoCrewMember
{
    public string name;
    public Kerbal KerbalRef;
    public InternalSeat seat;
}

public static class Craft
{
    // The layer of the craft's insides and their crew, drawn by their own cameras only.
    public const int Inside = 16;

    // A new craft of one root part, loaded, with a vessel module of each kind that GameData holds;
    // the first one launched is the active craft.
    public static Vessel Launch(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var v = go.AddComponent<Vessel>();
        v.rootPart = go.AddComponent<Part>();
        v.rootPart.vessel = v;
        v.parts.Add(v.rootPart);
        foreach (var la in AssemblyLoader.loadedAssemblies)
            foreach (var kind in la.assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(VesselModule)) && !t.IsAbstract))
                v.vesselModules.Add((VesselModule)go.AddComponent(kind));
        FlightGlobals.VesselsLoaded.Add(v);
        if (FlightGlobals.ActiveVessel == null) FlightGlobals.ActiveVessel = v;
        GameEvents.onVesselCreate.Fire(v);
        return v;
    }

    // A part at `at` in the craft's frame, drawn with the shape given.
    public static Part AddPart(Vessel v, string name, Vector3 at, Mesh shape, bool skinned = false)
    {
        var go = new GameObject(name);
        go.transform.SetParent(v.rootPart.transform, false);
        go.transform.localPosition = at;
        var part = go.AddComponent<Part>();
        part.vessel = v;
        v.parts.Add(part);
        Model(go.transform, shape, skinned, 0);
        GameEvents.onVesselPartCountChanged.Fire(v);
        return part;
    }

    // A model under `on`: a child holding the shape's renderer with an opaque material.
    public static Renderer Model(Transform on, Mesh shape, bool skinned, int layer)
    {
        var go = new GameObject("model") { layer = layer };
        go.transform.SetParent(on, false);
        Renderer r;
        if (skinned)
        {
            var s = go.AddComponent<SkinnedMeshRenderer>();
            s.sharedMesh = shape;
            r = s;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = shape;
            r = go.AddComponent<MeshRenderer>();
        }
        r.sharedMaterials = new[] { new Material(Shader.Find("Opaque")) };
        return r;
    }

    // A cloud of particles in the world coming from a part, as an engine's flame and smoke.
    public static ParticleSystem AddCloud(Part part, params Vector3[] points)
    {
        var go = new GameObject("flame");
        go.transform.SetParent(part.transform, false);
        var cloud = go.AddComponent<ParticleSystem>();
        var main = cloud.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        cloud.Particles.AddRange(points);
        go.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Particles")) { renderQueue = 3000 } };
        return cloud;
    }

    // A kerbal out on EVA: a craft of its own with a skinned body and an animator.
    public static KerbalEVA GoEva(string name, Vector3 at)
    {
        var v = Launch(name, at);
        v.isEVA = true;
        Model(v.transform, Box(new Vector3(0.6f, 1.2f, 0.4f)), true, 0);
        v.gameObject.AddComponent<Animator>();
        return v.gameObject.AddComponent<KerbalEVA>();
    }

    // One of the crew in a seat of the craft, in the craft's inside far below, with the portrait's
    // camera before its head.
    public static ProtoCrewMember Board(Vessel v, string name)
    {
        var go = new GameObject(name) { layer = Inside };
        go.transform.position = new Vector3(0, -1000, v.crew.Count * 10);
        var k = go.AddComponent<Kerbal>();
        Model(go.transform, Box(new Vector3(0.6f, 1.2f, 0.5f)), true, Inside);
        go.AddComponent<Animator>();
        k.headTransform = new GameObject("head").transform;
        k.headTransform.SetParent(go.transform, false);
        k.headTransform.localPosition = new Vector3(0, 0.5f, 0);
        var cam = HighLogic.NewCamera(name + "'s portrait", -2, 1 << Inside);
        cam.farClipPlane = 5;
        cam.targetTexture = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        HighLogic.Look(cam, k.headTransform.position + new Vector3(0, 0, -1.5f), k.headTransform.position);
        var member = new ProtoCrewMember { name = name, KerbalRef = k, seat = new InternalSeat { portraitCamera = cam } };
        v.crew.Add(member);
        return member;
    }

    // A box of the size given about its middle: eight corners, twelve triangles.
    public static Mesh Box(Vector3 size)
    {
        var h = size * 0.5f;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        return new Mesh
        {
            name = "box", vertices = corners,
            triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }
        };
    }
}
