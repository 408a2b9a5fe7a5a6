/*
 * Fakes a flattened look for loaded craft by squeezing each one along the line from its pivot
 * toward the camera, so distances along that line are scaled by a depth factor between 0.02 and 1.
 * Update fades a strength value in and out and rebuilds the status text. Before runs as each
 * camera starts culling: it keeps the craft list and their renderers current, works out each
 * craft's pivot, axis and depth, draws reshaped mesh copies with Graphics.DrawMesh and hides the
 * originals, which After or the next Before puts back. Crew portrait cameras get the same
 * treatment for each kerbal's own meshes, and the FX cameras get a flattening view matrix for the
 * active craft. Vertex reshaping is held to a per-frame budget, and the drawing matrix corrects
 * copies that were reshaped for an older axis or depth.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;

namespace AnimeLook
{
    /// <summary>
    /// Awake hooks the camera callbacks and vessel events that OnDestroy unhooks. All per-craft
    /// state below belongs to this instance, except the portrait map, which is static.
    /// </summary>
    public sealed class Squash : MonoBehaviour
    {
        /// <summary>
        /// When set, each craft's eye point is pinned in the craft's own frame the first time it is
        /// framed, so the axis turns with the craft instead of following the camera; kerbals on a
        /// ladder take their lead's eye instead.
        /// </summary>
        internal static bool Held;
        /// <summary>
        /// Status text that Update rebuilds about every half second and OnDestroy clears.
        /// </summary>
        internal static string Said = "";
        internal static string Detail = "";
        /// <summary>
        /// 0 leaves particle clouds alone. 2 draws baked copies unmoved and leaves the originals
        /// showing, and 4 also shifts them 5 m to the camera's right. Any other positive value
        /// squashes the clouds and hides the originals.
        /// </summary>
        internal static int TestParticles = 1;
        /// <summary>
        /// Counts the FX camera matrices BeforeGlow has changed; nothing here reads it.
        /// </summary>
        internal static int glows;
        /// <summary>
        /// At 1, Shape hands back the source mesh, so the whole flattening is done by the drawing
        /// matrix.
        /// </summary>
        internal static int TestNormals;

        /// <summary>
        /// Maps each loaded vessel to its group. all holds the same groups as a list for index
        /// loops, and Tend rebuilds this map from it when groups are removed.
        /// </summary>
        private readonly Dictionary<Vessel, Group> groups = new Dictionary<Vessel, Group>();
        private readonly List<Group> all = new List<Group>();
        /// <summary>
        /// Last group seen for each part, used by Tend to carry a pivot over to a new vessel that
        /// takes over a known root part.
        /// </summary>
        private readonly Dictionary<Part, Group> partOf = new Dictionary<Part, Group>();
        /// <summary>
        /// Vertex arrays keyed by mesh instance id, shared by every piece that uses the same mesh.
        /// A null entry marks a mesh that cannot be read.
        /// </summary>
        private readonly Dictionary<int, Vector3[]> sources = new Dictionary<int, Vector3[]>();
        /// <summary>
        /// Originals changed while a flight camera draws, undone after it renders; hiddenCrew does
        /// the same for portrait cameras.
        /// </summary>
        private readonly List<Hidden> hidden = new List<Hidden>(1024);
        private readonly List<Hidden> hiddenCrew = new List<Hidden>(64);
        private readonly List<Group> crew = new List<Group>();
        private readonly List<Animator> animators = new List<Animator>(8);
        /// <summary>
        /// Time of the last TendCrew, which runs at most once a second.
        /// </summary>
        private float crewLooked = -10f;
        /// <summary>
        /// Portrait camera to kerbal group. It is static so IsPortrait and Portraits can answer
        /// without an instance.
        /// </summary>
        private static readonly Dictionary<Camera, Group> crewBy = new Dictionary<Camera, Group>();
        /// <summary>
        /// Reused lists: found gathers renderers for Reconcile, more gathers one part's renderers,
        /// materials holds one renderer's materials, and pose holds baked vertices.
        /// </summary>
        private readonly List<Renderer> found = new List<Renderer>(1024);
        private readonly List<Renderer> more = new List<Renderer>(64);
        private readonly List<Material> materials = new List<Material>(8);
        private readonly List<Vector3> pose = new List<Vector3>(4096);
        private readonly List<Vessel> gone = new List<Vessel>();
        /// <summary>
        /// Grows to the next power of two when a mesh has more vertices than it holds.
        /// </summary>
        private Vector3[] scratch = new Vector3[8192];
        private MaterialPropertyBlock block;
        /// <summary>
        /// 0 to 1 fade of the whole effect, eased in Update.
        /// </summary>
        private float strength;
        /// <summary>
        /// FX cameras whose view matrix was changed this frame and still needs resetting.
        /// </summary>
        private readonly List<Camera> glowing = new List<Camera>(2);
        /// <summary>
        /// Before runs once per camera, so these frame numbers make sure the budget reset and Tend
        /// happen once per frame.
        /// </summary>
        private int budgetFrame = -1;
        private int tendFrame = -1;
        /// <summary>
        /// Vertices still allowed to be reshaped this frame.
        /// </summary>
        private int budget;
        private float lastChecked = -10f;
        /// <summary>
        /// Failures logged so far; logging stops after five.
        /// </summary>
        private int faults;
        private int drawnPieces, drawnGroups, reshaped, unread, waiting;
        private int clouds, cloudPoints, glowLeft;
        /// <summary>
        /// Time spent in Before, summed over counted frames and averaged into Detail.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        private double spent;
        private int spentFrames;
        private float spentSaid;

        /// <summary>
        /// One renderer of a group, together with the copy drawn in its place.
        /// </summary>
        internal sealed class Piece
        {
            public Renderer Renderer;
            public MeshFilter Filter;
            public SkinnedMeshRenderer Skinned;
            public ParticleSystemRenderer Particles;
            public ParticleSystem System;
            public Part Part;
            /// <summary>
            /// The mesh the copy was built from. Shape rebuilds everything when the renderer's mesh
            /// differs from it.
            /// </summary>
            public Mesh Source;
            public Mesh Copy;
            public Vector3[] From;
            /// <summary>
            /// State baked into Copy: U is the local direction the vertices were moved along, C the
            /// local vector whose dot with a vertex gives its world distance along the axis, and S
            /// the depth used. S at 1 means nothing is baked in.
            /// </summary>
            public Vector3 U, C;
            /// <summary>
            /// Set when the bounds reach 2000 or more from the origin, or are not a number; such
            /// copies keep the source bounds after reshaping.
            /// </summary>
            public bool Boundless;
            public float S = 1f;
            /// <summary>
            /// Estimated world radius around the renderer's origin, used for a group's Near, Radius
            /// and Below.
            /// </summary>
            public float Radius = 1f;
            /// <summary>
            /// Frame in which Pose last baked this skinned mesh, so several cameras in one frame
            /// share the bake.
            /// </summary>
            public int Frame = -1;
        }

        /// <summary>
        /// A loaded vessel, or a crew member seen through a portrait camera.
        /// </summary>
        internal sealed class Group
        {
            public Vessel Vessel;
            public KerbalEVA Kerbal;
            public Kerbal Crew;
            public Camera Portrait;
            /// <summary>
            /// Parallel lists: each animator and the culling mode it had before KeepAnimating,
            /// restored by Drop.
            /// </summary>
            public List<Animator> Animators;
            public List<AnimatorCullingMode> AnimatorsWere;
            /// <summary>
            /// Pivot in the vessel transform's space, eased toward the centre of mass.
            /// </summary>
            public Vector3 PivotLocal;
            public bool PivotSet;
            public Vector3 EyeLocal;
            public bool EyeSet;
            /// <summary>
            /// Near, Below and Radius are written by Draw from the opaque pieces and read by the
            /// next Frame.
            /// </summary>
            public float Near;
            public float Below;
            /// <summary>
            /// The Firefly module cached until the next Scan clears FireflyLooked.
            /// </summary>
            public object Firefly;
            public bool FireflyLooked;
            public bool GlowThere;
            /// <summary>
            /// 0 to 1 ease toward whether Firefly's glow shows on the craft.
            /// </summary>
            public float Aglow;
            /// <summary>
            /// World values for the current frame; Axis is the unit vector from Pivot toward Eye.
            /// </summary>
            public Vector3 Pivot, Eye, Axis;
            public float Dist;
            public bool Drawn;
            public readonly List<Piece> Pieces = new List<Piece>();
            public readonly Dictionary<Renderer, Piece> By = new Dictionary<Renderer, Piece>();
            /// <summary>
            /// Part count at the last scan; -1 forces the first scan.
            /// </summary>
            public int Parts = -1;
            public float Scanned = -100f;
            public bool Stale = true;
            public float Radius = 5f;
            public float GlowLooked = -10f;
            /// <summary>
            /// -1 until first framed, then 0 on the ground up to 1 well clear of it.
            /// </summary>
            public float Fly = -1f;
            public Vector3 Up = Vector3.up;
            /// <summary>
            /// Frame in which Frame last ran for this group; Lead relies on it.
            /// </summary>
            public int Frame = -1;
            /// <summary>
            /// Fraction of depth kept along the axis; 1 means not flattened.
            /// </summary>
            public float Depth = 1f;
        }

        /// <summary>
        /// How to undo one change: restore a particle size, clear forceRenderingOff, or put back
        /// the shadow mode.
        /// </summary>
        private struct Hidden
        {
            public Renderer Renderer;
            public ShadowCastingMode Was;
            public bool Forced;
            public ParticleSystemRenderer Cloud;
            public float Size;
        }

        internal static bool IsPortrait(Camera cam) { return crewBy.ContainsKey(cam); }
        internal static Dictionary<Camera, Group>.KeyCollection Portraits { get { return crewBy.Keys; } }

        /// <summary>
        /// The property block is reused by every draw to copy renderers' own blocks.
        /// </summary>
        private void Awake()
        {
            block = new MaterialPropertyBlock();
            Camera.onPreCull += Before;
            Camera.onPostRender += After;
            GameEvents.onVesselWasModified.Add(Changed);
            GameEvents.onVesselCreate.Add(Changed);
            GameEvents.onVesselPartCountChanged.Add(Changed);
        }

        /// <summary>
        /// Puts back every original and FX matrix, destroys the copies and restores the animators
        /// before clearing the maps.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= Before;
            Camera.onPostRender -= After;
            GameEvents.onVesselWasModified.Remove(Changed);
            GameEvents.onVesselCreate.Remove(Changed);
            GameEvents.onVesselPartCountChanged.Remove(Changed);
            ShowAgain(hidden);
            AfterGlow();
            DropCrew();
            foreach (var g in all) Drop(g);
            all.Clear(); groups.Clear(); partOf.Clear(); sources.Clear();
            Held = false;
            Said = "";
            Detail = "";
        }

        /// <summary>
        /// Puts back every hidden original and FX matrix.
        /// </summary>
        private void OnDisable()
        {
            ShowAgain(hidden);
            ShowAgain(hiddenCrew);
            AfterGlow();
        }

        /// <summary>
        /// Any event on any vessel marks every group stale, so each one rescans in the next Tend.
        /// </summary>
        private void Changed(Vessel v)
        {
            for (int i = 0; i < all.Count; i++) all[i].Stale = true;
        }

        private static void DropCopy(Piece p)
        {
            if (p.Copy != null) Destroy(p.Copy);
            p.Copy = null;
        }

        /// <summary>
        /// Frees the copies and restores the culling modes KeepAnimating recorded, matching the two
        /// lists by index.
        /// </summary>
        private static void Drop(Group g)
        {
            foreach (var p in g.Pieces) DropCopy(p);
            g.Pieces.Clear();
            g.By.Clear();
            if (g.Animators != null) for (int i = 0; i < g.Animators.Count; i++) if (g.Animators[i] != null) g.Animators[i].cullingMode = g.AnimatorsWere[i];
            g.Animators = null; g.AnimatorsWere = null;
        }

        /// <summary>
        /// Sets every animator under root to AlwaysAnimate, so it animates whether or not its
        /// renderers are visible. Contains makes sure each animator's first mode is the one
        /// recorded.
        /// </summary>
        private void KeepAnimating(Group g, Transform root)
        {
            animators.Clear();
            root.GetComponentsInChildren(true, animators);
            if (g.Animators == null) { g.Animators = new List<Animator>(); g.AnimatorsWere = new List<AnimatorCullingMode>(); }
            for (int i = 0; i < animators.Count; i++)
            {
                var a = animators[i];
                if (a == null || g.Animators.Contains(a)) continue;
                g.Animators.Add(a); g.AnimatorsWere.Add(a.cullingMode);
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            animators.Clear();
        }

        private void DropCrew()
        {
            ShowAgain(hiddenCrew);
            foreach (var g in crew) Drop(g);
            crew.Clear();
            crewBy.Clear();
        }

        private void Update()
        {
            try
            {
                // The effect is on only when both settings exist and are set, and the map view is
                // closed.
                bool on = Anime.On != null && Anime.On.Value && Anime.SquashOn != null && Anime.SquashOn.Value
                    && !MapView.MapIsEnabled;
                // Once a second, if another handler was added to onPreCull after Before, Before is
                // moved to the end of the invocation list so it runs last for each camera.
                if (on && Time.unscaledTime - lastChecked > 1f)
                {
                    lastChecked = Time.unscaledTime;
                    var calls = Camera.onPreCull == null ? null : Camera.onPreCull.GetInvocationList();
                    if (calls != null && calls.Length > 0 && calls[calls.Length - 1].Target != this)
                    {
                        Camera.onPreCull -= Before;
                        Camera.onPreCull += Before;
                    }
                }
                // Moves by unscaled delta over 0.35, so a full fade in or out takes 0.35 s.
                strength = Mathf.MoveTowards(strength, on ? 1f : 0f, Time.unscaledDeltaTime / 0.35f);
                if (strength <= 0f)
                {
                    // Once fully faded out, every copy, group and cached vertex array is dropped
                    // until the effect comes back.
                    if (all.Count > 0) { foreach (var g in all) Drop(g); all.Clear(); groups.Clear(); partOf.Clear(); sources.Clear(); }
                    if (crew.Count > 0) DropCrew();
                    Said = on ? "" : "the squash is off"; Detail = "";
                    return;
                }
                float now = Time.unscaledTime;
                if (now - crewLooked > 1f) { crewLooked = now; TendCrew(); }
                // Every half second the status is rebuilt from the last frame's counters, and the
                // timing average is reset.
                if (now - spentSaid > 0.5f)
                {
                    Said = drawnGroups == 0
                        ? (glowLeft > 0 ? "the craft left its depth while Firefly's glow shows on it" : "nothing near enough to squash")
                        : "squashing " + drawnGroups + (drawnGroups == 1 ? " craft" : " craft and kerbals") + " (" + drawnPieces + " meshes) to "
                          + Mathf.Lerp(1f, Anime.Of(Anime.Depth, 0.2f), strength).ToString("0.00") + " of their depth"
                          + (Held ? ", held" : "")
                          + (crew.Count > 0 ? "; " + crew.Count + " of the crew in their portraits" : "");
                    Detail = (spentFrames > 0 ? (spent / spentFrames).ToString("0.00") + " ms a frame; " : "")
                        + reshaped + " vertices reshaped in the last frame, " + waiting + " meshes waiting their turn, "
                        + unread + " that cannot be read (drawn by matrix, their shading flattened)"
                        + (clouds > 0 ? "; " + clouds + " clouds of particles moved with their craft (" + cloudPoints + " points)" : "");
                    spent = 0d; spentFrames = 0;
                    spentSaid = now;
                }
            }
            catch (Exception e) { Kit.Log("Anime Look", "the squash, looking for craft: " + e); }
        }

        /// <summary>
        /// Adds groups for newly loaded vessels, drops groups whose vessel is gone and rescans
        /// groups that are due.
        /// </summary>
        private void Tend()
        {
            var set = FlightGlobals.VesselsLoaded;
            if (set == null) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < set.Count; i++)
            {
                var v = set[i];
                if (v == null || v.rootPart == null || groups.ContainsKey(v)) continue;
                var g = new Group { Vessel = v };
                Group other;
                // A new vessel whose root part belonged to another craft's group takes that
                // group's pivot, converted through world space into its own frame, so the
                // flattening does not jump.
                if (partOf.TryGetValue(v.rootPart, out other) && other.PivotSet && other.Vessel != null && other.Vessel != v)
                { g.PivotLocal = v.transform.InverseTransformPoint(other.Vessel.transform.TransformPoint(other.PivotLocal)); g.PivotSet = true; }
                groups[v] = g; all.Add(g);
            }
            gone.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                var g = all[i]; var v = g.Vessel;
                // i-- keeps the loop on the entry that moved into the removed slot.
                if (v == null || !v.loaded || v.rootPart == null) { gone.Add(v); Drop(g); all.RemoveAt(i--); continue; }
                // Rescans are staggered: 3 s plus 0.2 s for each step of index mod 7, so the group
                // at index 9 rescans after 3.4 s.
                if (g.Stale || v.parts.Count != g.Parts || now - g.Scanned > 3f + (i % 7) * 0.2f) Scan(g, now);
            }
            // gone is only a signal here; the map is rebuilt from the groups that remain.
            if (gone.Count > 0)
            {
                groups.Clear();
                foreach (var g in all) groups[g.Vessel] = g;
            }
            // partOf is pruned once it passes 4096 plus 1024 per group, for example 7168 with
            // three groups, keeping only current parts.
            if (partOf.Count > 4096 + 1024 * Mathf.Max(1, all.Count))
            {
                partOf.Clear();
                foreach (var g in all) for (int i = 0; i < g.Vessel.parts.Count; i++) if (g.Vessel.parts[i] != null) partOf[g.Vessel.parts[i]] = g;
            }
        }

        /// <summary>
        /// Collects renderers under the root part and under any part whose transform sits outside
        /// the root's hierarchy, then turns them into pieces.
        /// </summary>
        private void Scan(Group g, float now)
        {
            var v = g.Vessel;
            var root = v.rootPart.transform;
            found.Clear();
            root.GetComponentsInChildren(true, found);
            for (int i = 0; i < v.parts.Count; i++)
            {
                var part = v.parts[i];
                if (part == null) continue;
                partOf[part] = g;
                if (part.transform == root || part.transform.IsChildOf(root)) continue;
                more.Clear();
                part.transform.GetComponentsInChildren(true, more);
                found.AddRange(more);
            }
            Reconcile(g);
            // EVA kerbals keep their animators running while their originals are hidden.
            g.Kerbal = v.isEVA ? v.rootPart.FindModuleImplementing<KerbalEVA>() : null;
            if (g.Kerbal != null) KeepAnimating(g, root);
            // Makes OthersGlow look for the Firefly module again.
            g.FireflyLooked = false;
            g.Parts = v.parts.Count; g.Scanned = now; g.Stale = false;
        }

        /// <summary>
        /// Brings a group's pieces in line with found. fresh holds every renderer of an accepted
        /// kind, and any piece whose renderer is not in it is dropped with its copy.
        /// </summary>
        private void Reconcile(Group g)
        {
            var fresh = new HashSet<Renderer>();
            for (int i = 0; i < found.Count; i++)
            {
                var r = found[i];
                if (r == null) continue;
                // Only mesh, skinned mesh and particle renderers become pieces.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer) && !(r is ParticleSystemRenderer)) continue;
                // Skips repeats in found and renderers that already have a piece.
                if (!fresh.Add(r) || g.By.ContainsKey(r)) continue;
                var p = new Piece { Renderer = r, Skinned = r as SkinnedMeshRenderer, Particles = r as ParticleSystemRenderer, Part = r.GetComponentInParent<Part>() };
                if (p.Particles != null)
                {
                    // A particle renderer needs its system, and a plain mesh renderer needs a
                    // MeshFilter.
                    if ((p.System = r.GetComponent<ParticleSystem>()) == null) continue;
                }
                else if (p.Skinned == null)
                {
                    if ((p.Filter = r.GetComponent<MeshFilter>()) == null) continue;
                }
                // Renderers with a Camera above them are never pieces.
                if (r.GetComponentInParent<Camera>() != null) continue;
                g.By[r] = p; g.Pieces.Add(p);
            }
            for (int i = 0; i < g.Pieces.Count; i++)
            {
                var p = g.Pieces[i];
                if (p.Renderer == null || !fresh.Contains(p.Renderer))
                { DropCopy(p); if (p.Renderer != null) g.By.Remove(p.Renderer); g.Pieces.RemoveAt(i--); }
            }
            // A count mismatch means By holds stale or colliding keys, so it is rebuilt from
            // Pieces.
            if (g.By.Count != g.Pieces.Count)
            {
                g.By.Clear();
                foreach (var p in g.Pieces) g.By[p.Renderer] = p;
            }
        }

        /// <summary>
        /// Keeps one group for each crew member of the active vessel who has a portrait camera, and
        /// drops the rest.
        /// </summary>
        private void TendCrew()
        {
            // With the crew setting off, or no active loaded vessel, every crew group is dropped.
            Vessel v = Anime.CrewOn != null && !Anime.CrewOn.Value ? null : FlightGlobals.ActiveVessel;
            if (v == null || !v.loaded) { if (crew.Count > 0) DropCrew(); return; }
            var live = new HashSet<Kerbal>();
            foreach (var pc in v.GetVesselCrew())
            {
                var k = pc == null ? null : pc.KerbalRef;
                if (k == null) continue;
                // The seat's portrait camera is preferred, with the kerbal's own camera as the
                // fallback.
                var cam = pc.seat != null && pc.seat.portraitCamera != null ? pc.seat.portraitCamera : k.kerbalCam;
                if (cam == null) continue;
                live.Add(k);
                Group g = null;
                for (int i = 0; i < crew.Count; i++) if (crew[i].Crew == k) g = crew[i];
                // If a kerbal's camera has changed, the map is moved to the new camera.
                if (g != null && g.Portrait != cam) { crewBy.Remove(g.Portrait); g.Portrait = cam; crewBy[cam] = g; }
                if (g == null) { g = new Group { Crew = k, Portrait = cam }; crew.Add(g); crewBy[cam] = g; }
                // Each pass collects the kerbal's renderers and animators again.
                found.Clear();
                k.GetComponentsInChildren(true, found);
                Reconcile(g);
                KeepAnimating(g, k.transform);
            }
            for (int i = 0; i < crew.Count; i++)
            {
                var g = crew[i];
                if (g.Crew == null || !live.Contains(g.Crew))
                {
                    // Originals are put back before the group goes, and the camera map is rebuilt
                    // from the crew that remain.
                    ShowAgain(hiddenCrew);
                    Drop(g); crew.RemoveAt(i--);
                    crewBy.Clear();
                    foreach (var h in crew) if (h.Portrait != null) crewBy[h.Portrait] = h;
                }
            }
        }

        /// <summary>
        /// True for the cameras held by FlightCamera.fetch.
        /// </summary>
        private static bool Flight(Camera cam)
        {
            var fc = FlightCamera.fetch;
            if (fc == null || fc.cameras == null) return false;
            for (int i = 0; i < fc.cameras.Length; i++) if (fc.cameras[i] == cam) return true;
            return false;
        }

        /// <summary>
        /// Squashes what an FX camera sees, using the active vessel's group as framed this frame.
        /// It does nothing if that group was not drawn this frame, and runs once per camera until
        /// the matrix is reset.
        /// </summary>
        private void BeforeGlow(Camera cam)
        {
            for (int i = 0; i < glowing.Count; i++) if (glowing[i] == cam) return;
            var v = FlightGlobals.ActiveVessel;
            Group g;
            if (v == null || !groups.TryGetValue(v, out g) || g.Frame != Time.frameCount || !g.Drawn) return;
            var ax = g.Axis;
            // F maps x to x − a·c·(c·(x − pivot)), which is a linear part I − a·c·cᵀ plus a
            // translation a·c·(c·pivot). With depth 0.2, a is 0.8, so a point 10 m along the axis
            // from the pivot ends up 2 m from it.
            float a = 1f - g.Depth, d = a * Vector3.Dot(ax, g.Pivot);
            var F = Matrix4x4.identity;
            F.m00 = 1f - a * ax.x * ax.x; F.m01 = -a * ax.x * ax.y; F.m02 = -a * ax.x * ax.z; F.m03 = ax.x * d;
            F.m10 = -a * ax.y * ax.x; F.m11 = 1f - a * ax.y * ax.y; F.m12 = -a * ax.y * ax.z; F.m13 = ax.y * d;
            F.m20 = -a * ax.z * ax.x; F.m21 = -a * ax.z * ax.y; F.m22 = 1f - a * ax.z * ax.z; F.m23 = ax.z * d;
            // Multiplying on the right applies F to world points before the view transform.
            cam.worldToCameraMatrix = cam.worldToCameraMatrix * F;
            glowing.Add(cam); glows++;
        }

        private void AfterGlow()
        {
            for (int i = 0; i < glowing.Count; i++) if (glowing[i] != null) glowing[i].ResetWorldToCameraMatrix();
            glowing.Clear();
        }

        /// <summary>
        /// Per-camera entry point: portrait cameras take the kerbal path, FX cameras the glow path,
        /// and flight cameras squash every loaded craft.
        /// </summary>
        private void Before(Camera cam)
        {
            if (strength <= 0f) return;
            Group portrait;
            if (crew.Count > 0 && crewBy.TryGetValue(cam, out portrait)) { BeforePortrait(portrait, cam); return; }
            if (!Flight(cam))
            {
                if (Names.Is(cam, "FXCamera") || Names.Is(cam, "FXDepthCamera")) try { BeforeGlow(cam); }
                    catch (Exception e) { if (faults++ < 5) Kit.Log("Anime Look", "the squash, the glow: " + e); }
                return;
            }
            try
            {
                // Originals hidden for an earlier flight camera in this frame must be shown again
                // first. Draw skips renderers with forceRenderingOff and would otherwise record
                // the wrong shadow mode.
                if (hidden.Count > 0) ShowAgain(hidden);
                if (CameraManager.Instance != null)
                {
                    var mode = CameraManager.Instance.currentCameraMode;
                    // From inside the craft nothing is squashed, and the originals stay as they
                    // are.
                    if (mode == CameraManager.CameraMode.IVA || mode == CameraManager.CameraMode.Internal) return;
                }
                clock.Restart();
                int frameId = Time.frameCount;
                // Resets per frame: the budget is the Work setting in thousands of vertices,
                // 300,000 by default, and the status counters start over.
                if (budgetFrame != frameId) { budgetFrame = frameId; budget = (int)(Anime.Of(Anime.Work, 300f) * 1000f); drawnPieces = 0; drawnGroups = 0; reshaped = 0; unread = 0; waiting = 0; clouds = 0; cloudPoints = 0; glowLeft = 0; }
                if (tendFrame != frameId) { tendFrame = frameId; Tend(); }
                // Smoothstep of strength, so depth eases in and out without a jump in speed.
                float s = strength * strength * (3f - 2f * strength);
                float depth = Mathf.Lerp(1f, Mathf.Clamp(Anime.Of(Anime.Depth, 0.2f), 0.02f, 1f), s);
                var camera = cam.transform.position;
                // Craft that are not on a ladder are framed first, so a ladder kerbal's lead has
                // already been framed this frame when Lead looks for it.
                for (int k = 0; k < all.Count; k++) if (!OnLadder(all[k])) Frame(all[k], camera, depth, frameId, null);
                for (int k = 0; k < all.Count; k++) if (OnLadder(all[k])) Frame(all[k], camera, depth, frameId, Lead(all[k], frameId));
                bool trueShadows = Anime.Shadows == null || Anime.Shadows.Value == 0;
                for (int k = 0; k < all.Count; k++) if (all[k].Drawn) Draw(all[k], cam, trueShadows, frameId, hidden);
                clock.Stop(); spent += clock.Elapsed.TotalMilliseconds;
                // Only the first flight camera counts a frame for the timing average.
                if (cam == FlightCamera.fetch.cameras[0]) spentFrames++;
            }
            catch (Exception e)
            {
                if (faults++ < 5) Kit.Log("Anime Look", "the squash: " + e);
                // On failure the originals are put back, so nothing stays hidden without its copy.
                ShowAgain(hidden);
            }
        }

        /// <summary>
        /// Flattens one kerbal for its portrait camera along the line from its head to the camera.
        /// </summary>
        private void BeforePortrait(Group g, Camera cam)
        {
            try
            {
                if (hiddenCrew.Count > 0) ShowAgain(hiddenCrew);
                var k = g.Crew;
                if (k == null) return;
                int frameId = Time.frameCount;
                if (budgetFrame != frameId) { budgetFrame = frameId; budget = (int)(Anime.Of(Anime.Work, 300f) * 1000f); drawnPieces = 0; drawnGroups = 0; reshaped = 0; unread = 0; waiting = 0; clouds = 0; cloudPoints = 0; glowLeft = 0; }
                float sp = strength * strength * (3f - 2f * strength);
                var head = k.headTransform != null ? k.headTransform : k.transform;
                g.Pivot = head.position;
                var toCam = cam.transform.position - g.Pivot;
                g.Dist = toCam.magnitude;
                // Within 2 cm of the camera there is no usable axis, so the kerbal is left alone.
                if (g.Dist < 0.02f) return;
                g.Axis = toCam / g.Dist;
                g.Eye = cam.transform.position;
                g.Depth = Mathf.Lerp(1f, Mathf.Clamp(Anime.Of(Anime.Depth, 0.2f), 0.02f, 1f), sp);
                g.Frame = frameId;
                // Near full depth nothing is drawn, and the originals stay shown.
                if (g.Depth >= 0.995f) return;
                // Draw is passed false for trueShadows, so originals are forced off and copies
                // keep the renderer's own shadow settings. drawnGroups is restored so the craft
                // count ignores portraits.
                int before = drawnGroups;
                Draw(g, cam, false, frameId, hiddenCrew);
                drawnGroups = before;
            }
            catch (Exception e)
            {
                if (faults++ < 5) Kit.Log("Anime Look", "the squash, a portrait: " + e);
                ShowAgain(hiddenCrew);
            }
        }

        /// <summary>
        /// Reflection results shared by every group; fireflyAsked limits the assembly search to one
        /// pass.
        /// </summary>
        private static bool fireflyAsked;
        private static Type fireflyKind;
        private static FieldInfo fireflyStrength;

        /// <summary>
        /// True when the craft's Firefly module reports a last strength above 0.001.
        /// </summary>
        private static bool OthersGlow(Group g)
        {
            try
            {
                if (!fireflyAsked)
                {
                    fireflyAsked = true;
                    foreach (var la in AssemblyLoader.loadedAssemblies)
                    {
                        if (la == null || la.assembly == null || la.name != "Firefly") continue;
                        fireflyKind = la.assembly.GetType("Firefly.AtmoFxModule");
                        if (fireflyKind != null) fireflyStrength = fireflyKind.GetField("lastStrength", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        // The field is used only if it is a float.
                        if (fireflyStrength != null && fireflyStrength.FieldType != typeof(float)) fireflyStrength = null;
                        Kit.Log("Anime Look", fireflyStrength != null
                            ? "Firefly is here: a craft is left its depth while Firefly's glow shows on it"
                            : "Firefly is here, and its glow's strength is not where it was: its glow will stand off a squashed craft");
                    }
                }
                if (fireflyStrength == null || g.Vessel == null) return false;
                // The module is looked up once per scan and then cached.
                if (!g.FireflyLooked)
                {
                    g.FireflyLooked = true; g.Firefly = null;
                    var modules = g.Vessel.vesselModules;
                    if (modules != null) for (int i = 0; i < modules.Count; i++) if (modules[i] != null && fireflyKind.IsInstanceOfType(modules[i])) g.Firefly = modules[i];
                }
                // The Unity object compare treats a destroyed module as null.
                if (g.Firefly == null || g.Firefly as UnityEngine.Object == null) return false;
                return (float)fireflyStrength.GetValue(g.Firefly) > 0.001f;
            }
            catch (Exception) { fireflyStrength = null; return false; }
        }

        private static bool OnLadder(Group g)
        {
            try { return g.Kerbal != null && g.Kerbal.OnALadder; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Finds the group of the other vessel whose ladder the kerbal is on. It is returned only
        /// if it was framed this frame and is not too close, otherwise null, and the kerbal is then
        /// framed on its own.
        /// </summary>
        private Group Lead(Group g, int frame)
        {
            try
            {
                var part = g.Kerbal.LadderPart;
                if (part == null || part.vessel == null || part.vessel == g.Vessel) return null;
                Group lead;
                return groups.TryGetValue(part.vessel, out lead) && lead.Frame == frame && lead.Dist >= 0.05f ? lead : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Works out a group's pivot, eye, axis and depth for this frame and whether it is drawn.
        /// Depth starts at the given value and is raised by the ground, near-surface, glow, lead
        /// and reach rules below.
        /// </summary>
        private void Frame(Group g, Vector3 camera, float depth, int frame, Group lead)
        {
            var v = g.Vessel;
            if (v == null) { g.Drawn = false; return; }
            var root = v.transform;
            // Only the first camera to frame a group in a frame advances its easing.
            bool fresh = g.Frame != frame;
            if (lead == null)
            {
                // Eases toward the centre of mass by 1 − e^(−6·dt), with dt capped at 0.1 s; at 60
                // fps that is about 0.095 per frame.
                var pivot = v.localCoM;
                if (!g.PivotSet) { g.PivotLocal = pivot; g.PivotSet = true; }
                else if (fresh) g.PivotLocal = Vector3.Lerp(g.PivotLocal, pivot, 1f - Mathf.Exp(-6f * Mathf.Min(Time.deltaTime, 0.1f)));
                if (Held)
                {
                    if (!g.EyeSet) { g.EyeLocal = root.InverseTransformPoint(camera); g.EyeSet = true; }
                    g.Eye = root.TransformPoint(g.EyeLocal);
                }
                else { g.EyeSet = false; g.Eye = camera; }
            }
            else
            {
                // A ladder kerbal eases its pivot toward its lead's pivot and looks from its
                // lead's eye, so the two flatten as one.
                var target = root.InverseTransformPoint(lead.Pivot);
                if (!g.PivotSet) { g.PivotLocal = target; g.PivotSet = true; }
                else if (fresh) g.PivotLocal = Vector3.Lerp(g.PivotLocal, target, 1f - Mathf.Exp(-6f * Mathf.Min(Time.deltaTime, 0.1f)));
                g.Eye = lead.Eye;
            }
            g.Frame = frame;
            g.Pivot = root.TransformPoint(g.PivotLocal);
            var view = g.Eye - g.Pivot;
            g.Dist = view.magnitude;
            g.Drawn = false;
            // Closer than 5 cm, the group stays undrawn.
            if (g.Dist < 0.05f) return;
            g.Axis = view / g.Dist;
            float full = depth;
            var pull = lead ?? g;
            if (lead == null)
            {
                g.Up = (Vector3)v.upAxis;
                // Below is zero or negative, so this is roughly the height of the lowest opaque
                // piece.
                float agl = (float)v.radarAltitude + g.Below;
                // 0 when landed or splashed; otherwise it rises smoothly from 0 at 0.5 m to 1 at
                // the larger of 8 m and Radius.
                float target = v.Landed || v.Splashed ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, Mathf.Max(8f, g.Radius), agl));
                // Fly moves at 1.5 per second toward its target.
                if (g.Fly < 0f) g.Fly = target;
                else if (fresh) g.Fly = Mathf.MoveTowards(g.Fly, target, 1.5f * Mathf.Min(Time.deltaTime, 0.1f));
            }
            else { g.Up = lead.Up; g.Fly = lead.Fly; }
            if (lead == null && fresh)
            {
                float now = Time.unscaledTime;
                // Firefly is checked every 0.2 s, and Aglow moves 1.2 per second toward the
                // result.
                if (now - g.GlowLooked > 0.2f) { g.GlowLooked = now; g.GlowThere = OthersGlow(g); }
                g.Aglow = Mathf.MoveTowards(g.Aglow, g.GlowThere ? 1f : 0f, 1.2f * Mathf.Min(Time.unscaledDeltaTime, 0.1f));
            }
            // Near the ground the axis is bent toward the horizontal, blending by Fly from the
            // view direction without its up part to the true axis. The flattening is scaled by
            // that length: with Fly at 0, looking 60° down gives 0.5, so depth 0.2 becomes 1 −
            // 0.8·0.5 = 0.6.
            if (pull.Fly < 0.999f)
            {
                var across = Vector3.Lerp(g.Axis - g.Up * Vector3.Dot(g.Axis, g.Up), g.Axis, Mathf.Max(pull.Fly, 0f));
                float len = across.magnitude;
                // Looking almost straight down leaves nothing across, so the group stays undrawn.
                if (len < 0.03f) return;
                g.Axis = across / len;
                full = 1f - (1f - full) * Mathf.Min(len, 1f);
            }
            float shrink = Mathf.Clamp(Anime.Of(Anime.Shrink, 0.6f), 0.2f, 0.99f);
            // When the nearest opaque surface (Near, from the last Draw) reaches past (1 - shrink)
            // of the way to the eye, depth is held up. With shrink 0.6, Dist 10 and Near 8, full
            // becomes at least (8 - 4) / (0.6 · 8) ≈ 0.83.
            if (g.Near > (1f - shrink) * g.Dist) full = Mathf.Max(full, (g.Near - (1f - shrink) * g.Dist) / (shrink * g.Near));
            // A ladder kerbal is never flatter than its lead.
            if (lead != null) full = Mathf.Max(full, lead.Depth);
            else if (g.Aglow > 0f)
            {
                // Smoothstep of Aglow eases depth back to 1 while the glow shows; above half it
                // counts toward the status.
                float t = g.Aglow * g.Aglow * (3f - 2f * g.Aglow);
                full = Mathf.Lerp(full, 1f, t);
                if (t > 0.5f) glowLeft++;
            }
            if (!Held && lead == null)
            {
                // Beyond Reach times the larger of Radius and 0.5, the craft is left whole: with
                // the default 40 and radius 5 that is past 200 m.
                if (g.Dist > Anime.Of(Anime.Reach, 40f) * Mathf.Max(g.Radius, 0.5f)) full = 1f;
            }
            g.Depth = Mathf.Min(full, 1f);
            g.Drawn = g.Depth < 0.995f;
        }

        /// <summary>
        /// Draws each visible piece of a group flattened about its pivot for one camera, hides the
        /// original, and records Near, Radius and Below for the next Frame.
        /// </summary>
        private void Draw(Group g, Camera cam, bool trueShadows, int frame, List<Hidden> hidden)
        {
            var c = g.Axis;
            var pivot = g.Pivot;
            float s = g.Depth, a = 1f - s;
            float near = 0f, radius = 0f, below = 0f;
            var up = g.Up;
            int mask = cam.cullingMask;
            // Particle clouds are moved only for craft, when the flames setting is on or absent
            // and TestParticles is positive.
            bool clouds = g.Crew == null && (Anime.FlamesOn == null || Anime.FlamesOn.Value) && TestParticles > 0;
            // Every flight camera draws each group; only the first one's drawing is counted.
            bool counted = g.Crew != null || cam == FlightCamera.fetch.cameras[0];
            if (counted) drawnGroups++;
            for (int i = 0; i < g.Pieces.Count; i++)
            {
                var p = g.Pieces[i];
                var r = p.Renderer;
                // A renderer that is gone, or whose part now belongs to another vessel, marks the
                // group for a rescan.
                if (r == null) { g.Stale = true; continue; }
                if (p.Part != null && p.Part.vessel != g.Vessel) { g.Stale = true; continue; }
                // Already hidden or inactive renderers are skipped, which is why Before puts
                // originals back before drawing.
                if (!r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                int layer = r.gameObject.layer;
                if ((mask & (1 << layer)) == 0) continue;
                if (p.Particles != null)
                {
                    if (clouds) Cloud(g, p, cam, layer, hidden);
                    continue;
                }
                var source = p.Skinned != null ? p.Skinned.sharedMesh : p.Filter.sharedMesh;
                if (source == null) continue;
                var shadows = r.shadowCastingMode;
                // With true shadows, shadow-only renderers are left to cast their own shadows.
                if (trueShadows && shadows == ShadowCastingMode.ShadowsOnly) continue;
                Matrix4x4 v; Vector3 u, d, w;
                // Skinned meshes are placed by position and rotation alone. Under a pure rotation
                // the local axis also gives the distance along it, so it serves as both u and d.
                if (p.Skinned != null)
                {
                    var t = r.transform; var rot = t.rotation;
                    v = Matrix4x4.TRS(t.position, rot, Vector3.one);
                    u = Quaternion.Inverse(rot) * c;
                    d = u;
                }
                else
                {
                    // u is the axis in local space, the direction vertices move. d is the linear
                    // part transposed times c, so d·v is a local vertex's world distance along the
                    // axis from the renderer's origin.
                    v = r.localToWorldMatrix;
                    var w2l = r.worldToLocalMatrix;
                    u = w2l.MultiplyVector(c);
                    d = new Vector3(v.m00 * c.x + v.m10 * c.y + v.m20 * c.z, v.m01 * c.x + v.m11 * c.y + v.m21 * c.z, v.m02 * c.x + v.m12 * c.y + v.m22 * c.z);
                }
                w = new Vector3(v.m03, v.m13, v.m23);
                Mesh built = p.Skinned != null ? Pose(p, source, u, d, s, frame) : Shape(p, source, u, d, s);
                // lift adds back what the copy's baked flatten took out, so the matrix can apply
                // the current axis and depth once. The baked distance along C is S times the
                // original: with S 0.5, 4 became 2, ds is 1, and 2 is added back.
                float ds = p.S < 0.999f ? (1f - p.S) / p.S : 0f;
                Vector3 lift = ds > 0f ? v.MultiplyVector(p.U) * ds : Vector3.zero;
                float xx = v.m00 + lift.x * p.C.x, xy = v.m01 + lift.x * p.C.y, xz = v.m02 + lift.x * p.C.z,
                      yx = v.m10 + lift.y * p.C.x, yy = v.m11 + lift.y * p.C.y, yz = v.m12 + lift.y * p.C.z,
                      zx = v.m20 + lift.z * p.C.x, zy = v.m21 + lift.z * p.C.y, zz = v.m22 + lift.z * p.C.z;
                float cx = c.x * xx + c.y * yx + c.z * zx, cy = c.x * xy + c.y * yy + c.z * zy, cz = c.x * xz + c.y * yz + c.z * zz;
                float depthw = Vector3.Dot(c, w - pivot);
                // The flatten about the pivot applied after the corrected transform: linear part X
                // − a·c·(cᵀX) and translation w − a·c·depthw. A point t along the axis from the
                // pivot ends at s·t.
                var move = new Matrix4x4();
                move.m00 = xx - a * c.x * cx; move.m01 = xy - a * c.x * cy; move.m02 = xz - a * c.x * cz; move.m03 = w.x - a * c.x * depthw;
                move.m10 = yx - a * c.y * cx; move.m11 = yy - a * c.y * cy; move.m12 = yz - a * c.y * cz; move.m13 = w.y - a * c.y * depthw;
                move.m20 = zx - a * c.z * cx; move.m21 = zy - a * c.z * cy; move.m22 = zz - a * c.z * cz; move.m23 = w.z - a * c.z * depthw; move.m33 = 1f;
                r.GetSharedMaterials(materials);
                // Only pieces whose first material is in queue 2500 or below count toward Near,
                // Radius and Below.
                if (materials.Count > 0 && materials[0] != null && materials[0].renderQueue <= 2500)
                {
                    float through = depthw + p.Radius; if (through > near) near = through;
                    float reaches = (w - pivot).magnitude + p.Radius; if (reaches > radius) radius = reaches;
                    float height = Vector3.Dot(w - pivot, up); if (height < below) below = height;
                }
                MaterialPropertyBlock properties = null;
                if (r.HasPropertyBlock())
                {
                    r.GetPropertyBlock(block);
                    properties = block;
                }
                // With true shadows, copies neither cast nor receive shadows, and the original
                // stays as a shadow-only caster of the unflattened shape. Otherwise the copy takes
                // the renderer's modes and the original is forced off.
                var casting = trueShadows ? ShadowCastingMode.Off : shadows;
                bool receiving = !trueShadows && r.receiveShadows;
                int subs = built.subMeshCount;
                for (int k = 0; k < materials.Count; k++)
                {
                    var material = materials[k];
                    if (material == null || subs == 0) continue;
                    // Materials beyond the submesh count reuse the last submesh.
                    Graphics.DrawMesh(built, move, material, layer, cam, k < subs ? k : subs - 1, properties, casting, receiving, null, r.lightProbeUsage);
                }
                materials.Clear();
                if (trueShadows && shadows != ShadowCastingMode.Off)
                {
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    hidden.Add(new Hidden { Renderer = r, Was = shadows });
                }
                else
                {
                    r.forceRenderingOff = true;
                    hidden.Add(new Hidden { Renderer = r, Forced = true });
                }
                if (counted) drawnPieces++;
            }
            // Distances are from the pivot: near is the farthest reach toward the eye, below the
            // lowest height along Up.
            g.Near = near; g.Radius = radius; g.Below = below;
        }

        /// <summary>
        /// Bakes a particle system's current billboards for this camera, moves the points toward
        /// the pivot along the axis, draws them, and hides the original by zeroing its particle
        /// size.
        /// </summary>
        private void Cloud(Group g, Piece p, Camera cam, int layer, List<Hidden> hidden)
        {
            var sr = p.Particles;
            if (sr.renderMode == ParticleSystemRenderMode.Mesh || sr.renderMode == ParticleSystemRenderMode.None || p.System.particleCount == 0) return;
            var material = sr.sharedMaterial;
            if (material == null) return;
            // The copy is made once per piece and rebaked each call.
            if (p.Copy == null)
            {
                p.Copy = new Mesh { name = "Anime Look: particles" };
                p.Copy.MarkDynamic();
            }
            var main = p.System.main;
            bool world = main.simulationSpace == ParticleSystemSimulationSpace.World;
            sr.BakeMesh(p.Copy, cam, !world);
            p.Copy.GetVertices(pose);
            int n = pose.Count;
            if (n == 0) return;
            // Points from a system simulated in local space are placed by the renderer's position
            // only.
            Matrix4x4 space = world ? Matrix4x4.identity : Matrix4x4.Translate(sr.transform.position);
            if (TestParticles == 4)
            {
                space = Matrix4x4.Translate(cam.transform.right * 5f) * space;
            }
            else if (TestParticles != 2)
            {
                var c = g.Axis; var pivot = g.Pivot; float a = 1f - g.Depth;
                float limit = Mathf.Max(g.Radius, 0.5f);
                var low = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); var high = -low;
                for (int i = 0; i < n; i++)
                {
                    var pt = world ? pose[i] : space.MultiplyPoint3x4(pose[i]);
                    float along = c.x * (pt.x - pivot.x) + c.y * (pt.y - pivot.y) + c.z * (pt.z - pivot.z);
                    // Points move at most a·limit along the axis. With radius 5 and a at 0.8, a
                    // point 50 m behind moves 4 m, the same as one 5 m behind.
                    float move = a * (along > limit ? limit : along < -limit ? -limit : along);
                    pt.x -= c.x * move; pt.y -= c.y * move; pt.z -= c.z * move;
                    pose[i] = pt;
                    if (pt.x < low.x) low.x = pt.x; if (pt.y < low.y) low.y = pt.y; if (pt.z < low.z) low.z = pt.z;
                    if (pt.x > high.x) high.x = pt.x; if (pt.y > high.y) high.y = pt.y; if (pt.z > high.z) high.z = pt.z;
                }
                p.Copy.SetVertices(pose);
                // Bounds are recomputed from the moved points, which are now in world space, so
                // they are drawn with the identity matrix.
                p.Copy.bounds = new Bounds((low + high) * 0.5f, high - low);
                space = Matrix4x4.identity;
            }
            clouds++; cloudPoints += n;
            MaterialPropertyBlock properties = null;
            if (sr.HasPropertyBlock()) { sr.GetPropertyBlock(block); properties = block; }
            Graphics.DrawMesh(p.Copy, space, material, layer, cam, 0, properties, ShadowCastingMode.Off, false, null, LightProbeUsage.Off);
            if (TestParticles == 2 || TestParticles == 4) return;
            hidden.Add(new Hidden { Renderer = sr, Cloud = sr, Size = sr.maxParticleSize });
            sr.maxParticleSize = 0f;
        }

        /// <summary>
        /// Returns the mesh to draw for a plain renderer: a copy whose vertices are flattened along
        /// up by depth s, rebuilt only when the axis or depth has drifted enough and the budget
        /// allows. Otherwise it returns the older copy, which Draw's matrix corrects.
        /// </summary>
        private Mesh Shape(Piece p, Mesh source, Vector3 up, Vector3 c, float s)
        {
            if (p.Source != source)
            {
                if (p.Copy != null) Destroy(p.Copy);
                p.Copy = null; p.Source = source; p.S = 1f; p.From = null;
                var bb = source.bounds;
                // Bounds radius from the origin: a center 5 m out with extents of length 1 gives
                // 6.
                float local = bb.center.magnitude + bb.extents.magnitude;
                p.Boundless = !(local < 2000f);
                p.Radius = (p.Boundless ? 1f : local) * MaxScale(p.Renderer.transform);
                int id = source.GetInstanceID();
                // The cached array is reused unless the mesh's vertex count has changed.
                if (!sources.TryGetValue(id, out p.From) || (p.From != null && p.From.Length != source.vertexCount))
                {
                    // An unreadable or empty mesh gets no copy and is drawn by matrix alone,
                    // counted as unread.
                    p.From = source.isReadable && source.vertexCount > 0 ? source.vertices : null;
                    sources[id] = p.From;
                }
                if (p.From != null)
                {
                    float squared = 0f;
                    // Radius is refined to the farthest vertex times the largest axis scale.
                    foreach (var v in p.From) { float q = v.sqrMagnitude; if (q > squared) squared = q; }
                    p.Radius = Mathf.Sqrt(squared) * MaxScale(p.Renderer.transform);
                    p.Copy = Instantiate(source);
                    p.Copy.name = "Anime Look: " + source.name;
                    p.Copy.MarkDynamic();
                }
            }
            if (p.Copy == null || TestNormals == 1) { unread++; p.S = 1f; return source; }
            bool redo;
            // A copy with nothing baked in is always reshaped.
            if (p.S >= 0.999f)
                redo = true;
            else
            {
                // along is the cosine between the new and baked C, and √(2−2·along) is the chord
                // between them. Scaled by (1−s)/s and added to the relative depth change, it must
                // pass 0.03: at s 0.5 with the same depth, a chord of 0.04 redoes and 0.02 does
                // not.
                float along = Vector3.Dot(c, p.C) / Mathf.Sqrt(c.sqrMagnitude * p.C.sqrMagnitude + 1e-30f);
                redo = Mathf.Sqrt(Mathf.Max(0f, 2f - 2f * along)) * (1f - s) / s + Mathf.Abs(s - p.S) / Mathf.Min(s, p.S) > 0.03f;
            }
            if (!redo) return p.Copy;
            var from = p.From;
            int n = from.Length;
            // Once the budget is spent the older copy is drawn. The budget is checked before
            // subtracting, so the last mesh reshaped may overrun it.
            if (budget <= 0) { waiting++; return p.Copy; }
            budget -= n;
            reshaped += n;
            if (scratch.Length < n) scratch = new Vector3[Mathf.NextPowerOfTwo(n)];
            var into = scratch;
            float a = 1f - s;
            float ux = up.x * a, uy = up.y * a, uz = up.z * a;
            float ax = c.x, ay = c.y, az = c.z;
            // Each vertex moves along up by a times its world distance along the axis from the
            // renderer's origin; Draw's matrix handles the offset to the pivot.
            for (int i = 0; i < n; i++)
            {
                var v = from[i];
                float along = ax * v.x + ay * v.y + az * v.z;
                v.x -= ux * along; v.y -= uy * along; v.z -= uz * along;
                into[i] = v;
            }
            p.Copy.SetVertices(into, 0, n);
            if (p.Boundless) p.Copy.bounds = source.bounds;
            p.U = up; p.C = c; p.S = s;
            return p.Copy;
        }

        /// <summary>
        /// Bakes a skinned renderer's current pose into its own copy once per frame and flattens it
        /// the same way as Shape. It does this whether or not budget is left, though it still
        /// deducts from it.
        /// </summary>
        private Mesh Pose(Piece p, Mesh source, Vector3 up, Vector3 c, float s, int frame)
        {
            if (p.Frame == frame && p.Copy != null) return p.Copy;
            if (p.Copy == null) { p.Copy = new Mesh { name = "Anime Look: " + source.name }; p.Copy.MarkDynamic(); }
            p.Source = source;
            p.Skinned.BakeMesh(p.Copy);
            p.Copy.GetVertices(pose);
            int n = pose.Count; budget -= n; reshaped += n;
            float a = 1f - s, ux = up.x * a, uy = up.y * a, uz = up.z * a, ax = c.x, ay = c.y, az = c.z;
            float squared = 0f;
            for (int i = 0; i < n; i++)
            {
                var v = pose[i];
                float q = v.sqrMagnitude; if (q > squared) squared = q;
                float along = ax * v.x + ay * v.y + az * v.z;
                v.x -= ux * along; v.y -= uy * along; v.z -= uz * along;
                pose[i] = v;
            }
            p.Copy.SetVertices(pose);
            // Radius comes from the baked vertices without any transform scale.
            p.Radius = Mathf.Sqrt(squared);
            p.U = up; p.C = c; p.S = s; p.Frame = frame;
            return p.Copy;
        }

        /// <summary>
        /// Largest absolute axis of the lossy scale, so radii cover stretched and mirrored
        /// transforms.
        /// </summary>
        private static float MaxScale(Transform t)
        {
            var s = t.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        /// <summary>
        /// After a camera renders, undoes what Before did for it: the FX matrix, the portrait
        /// originals, or the flight originals.
        /// </summary>
        private void After(Camera cam)
        {
            for (int i = 0; i < glowing.Count; i++) if (glowing[i] == cam) { cam.ResetWorldToCameraMatrix(); glowing.RemoveAt(i); return; }
            if (hiddenCrew.Count > 0 && crewBy.ContainsKey(cam)) { ShowAgain(hiddenCrew); return; }
            if (hidden.Count == 0 || !Flight(cam)) return;
            ShowAgain(hidden);
        }

        /// <summary>
        /// Undoes each recorded change in its own way, skips destroyed renderers, and empties the
        /// list.
        /// </summary>
        private static void ShowAgain(List<Hidden> hidden)
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                var h = hidden[i];
                if (h.Renderer == null) continue;
                if (h.Cloud != null) h.Cloud.maxParticleSize = h.Size;
                else if (h.Forced) h.Renderer.forceRenderingOff = false;
                else h.Renderer.shadowCastingMode = h.Was;
            }
            hidden.Clear();
        }
    }
}
