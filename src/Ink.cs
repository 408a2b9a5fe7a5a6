using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using UnityEngine.Rendering;

using Keystone;

namespace AnimeLook
{
    // The ink over the picture: lines round every shape and along its hard edges, and the grain of
    // every texture smoothed into flat patches of colour with the shading held to a few steps of
    // brightness: the paint of cels. One pass over what has been drawn, through a command buffer
    // added to the camera. The shader comes from an asset bundle in the mod's folder.
    public sealed class Ink : MonoBehaviour
    {
        // After the solid shapes, before anything clear is drawn over them.
        const CameraEvent At = CameraEvent.AfterForwardOpaque;

        /// <summary>
        /// Property ids are looked up once and shared by every camera and material.
        /// </summary>
        static readonly int idScene = Shader.PropertyToID("_AnimeScene");
        static readonly int idInk = Shader.PropertyToID("_AnimeInk");
        static readonly int idPaint = Shader.PropertyToID("_AnimePaint");
        static readonly int idHow = Shader.PropertyToID("_AnimeHow");
        static readonly int idMore = Shader.PropertyToID("_AnimeMore");
        static readonly int idBehind = Shader.PropertyToID("_AnimeBehind");
        static readonly int idDepth = Shader.PropertyToID("_CameraDepthTexture");

        static Shader shader;
        static Mesh sheet;
        static bool tried;
        static string why = "";

        internal static string Said = "";
        internal static int Show;
        internal static int TestBehind = 1;     // whether the building's depth is kept behind the craft in the editor
        internal static float Lean = 0.25f, FadeFrom = 0.25f, Grain = 24f;

        Material material;
        CommandBuffer pass;
        Camera on;                              // where the pass has been added
        bool askedDepth;                        // whether it asked the camera for a depth texture
        Camera scenery;
        bool sceneryAskedDepth;
        /// <summary>
        /// Far enough in the past that the first call looks for the scenery camera at once.
        /// </summary>
        float sceneryLooked = -10;
        CommandBuffer copy;
        RenderTexture behind;
        readonly Dictionary<Camera, bool> portraits = new Dictionary<Camera, bool>();
        readonly List<Camera> gone = new List<Camera>();

        void Awake()
        {
            // A static event: it must be taken off in OnDestroy, or it would go on calling into a
            // destroyed object.
            Camera.onPreCull += Before;
        }

        void OnDestroy()
        {
            Camera.onPreCull -= Before;
            // The buffers are taken off every camera before they are released.
            Off();
            if (copy != null) { copy.Release(); copy = null; }
            if (pass != null) { pass.Release(); pass = null; }
            // Only the material is per object; the shader and the sheet are static and kept across
            // scenes.
            if (material != null) Destroy(material);
            Said = "";
        }

        static void Load()
        {
            // Set first, so that a failed load is not tried again each frame: one attempt per game
            // session.
            tried = true;
            bool opengl = SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore;
            string wanted = KSPUtil.ApplicationRootPath + "GameData/AnimeLook/PluginData/"
                     + (opengl ? "anime.bundle" : "anime-windows.bundle");
            try
            {
                if (!File.Exists(wanted))
                    why = opengl ? "this version has no ink and paint for OpenGL (the squash works there)"
                        : "its shader's file is not there (" + Path.GetFileName(wanted) + ")";
                else
                {
                    AssetBundle bundle = AssetBundle.LoadFromFile(wanted);
                    if (bundle == null) why = "its shader's file could not be read";
                    else
                    {
                        // The shader by its name, if it runs on this computer.
                        foreach (Shader s in bundle.LoadAllAssets<Shader>())
                            if (s != null && s.name == "AnimeLook/Ink" && s.isSupported) shader = s;
                        // Unloading with false frees the bundle but keeps the shader already
                        // loaded from it.
                        bundle.Unload(false);
                        if (shader == null) why = "its shader does not run on this computer";
                    }
                }
            }
            catch (Exception e)
            {
                shader = null;
                why = e.Message;
            }
            // Made whether or not the shader loaded. One triangle, (-1,-1), (3,-1), (-1,3), whose
            // long side passes through (1,1), so it covers the whole square from -1 to 1.
            sheet = new Mesh { name = "Anime Look: sheet" };
            sheet.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(3, -1, 0), new Vector3(-1, 3, 0) };
            sheet.triangles = new[] { 0, 1, 2 };
            // Huge bounds, so the sheet is never culled whatever the camera.
            sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000);
            Kit.Log("Anime Look", "ink and paint: " + (shader != null ? "shader loaded" : "not drawn: " + why));
        }

        // Takes off every pass done to the camera last used for the picture, and forgets it.
        void Off()
        {
            if (on != null && pass != null) on.RemoveCommandBuffer(At, pass);
            // The depth texture is turned off only if this code asked for it, so a camera's own
            // request is left alone.
            if (on != null && askedDepth) on.depthTextureMode &= ~DepthTextureMode.Depth;
            on = null;
            askedDepth = false;
            OffBehind();
            OffPortraits(false);
        }

        // Takes the building away: the pass over the building's camera, its depth asked of it, and
        // the texture its depth was copied into.
        void OffBehind()
        {
            if (scenery != null)
            {
                if (copy != null) scenery.RemoveCommandBuffer(At, copy);
                if (sceneryAskedDepth) scenery.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            scenery = null;
            sceneryAskedDepth = false;
            if (behind != null) { behind.Release(); Destroy(behind); behind = null; }
        }

        // The building's depth, copied from the scenery camera drawn under this one: only while that
        // camera looks exactly as this one does, into the same picture; otherwise nothing is kept.
        bool Behind(Camera cam)
        {
            // The scenery camera is looked for again once a second, or at once if the camera held
            // was destroyed (not a null reference, yet equal to null to Unity).
            if (Time.unscaledTime - sceneryLooked > 1 || (!ReferenceEquals(scenery, null) && scenery == null))
            {
                sceneryLooked = Time.unscaledTime;
                Camera now = Names.CameraNamed("sceneryCam", true);
                // Only a different camera drawn before this one, with lower depth, can hold the
                // building.
                if (now == cam || (now != null && now.depth >= cam.depth)) now = null;
                if (now != scenery) { OffBehind(); scenery = now; }
            }
            if (scenery == null) return false;
            // Any difference drops the copy. A squared distance of 1e-4 is 0.01 units apart.
            if (!scenery.isActiveAndEnabled || scenery.targetTexture != cam.targetTexture
                || (scenery.transform.position - cam.transform.position).sqrMagnitude >= 1e-4f
                || Quaternion.Angle(scenery.transform.rotation, cam.transform.rotation) >= 0.01f
                || Mathf.Abs(scenery.fieldOfView - cam.fieldOfView) >= 1e-3f
                || Mathf.Abs(scenery.nearClipPlane - cam.nearClipPlane) >= 1e-4f
                || Mathf.Abs(scenery.farClipPlane - cam.farClipPlane) >= 0.01f
                || scenery.pixelWidth != cam.pixelWidth || scenery.pixelHeight != cam.pixelHeight)
            {
                if (behind != null) OffBehind();
                // A mismatch also puts off the next search for a second.
                sceneryLooked = Time.unscaledTime;
                return false;
            }
            if ((scenery.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                scenery.depthTextureMode |= DepthTextureMode.Depth;
                sceneryAskedDepth = true;
            }
            // Remade when the picture's size changes. The copy is taken off first so that the
            // scenery camera never carries it twice.
            if (behind == null || behind.width != cam.pixelWidth || behind.height != cam.pixelHeight)
            {
                if (behind != null)
                {
                    if (copy != null) scenery.RemoveCommandBuffer(At, copy);
                    behind.Release();
                    Destroy(behind);
                }
                // One float channel with point filtering, so depth values are never blended
                // between pixels.
                behind = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0,
                    RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
                { name = "Anime Look: the building's depth", filterMode = FilterMode.Point };
                behind.Create();
                if (copy == null)
                    copy = new CommandBuffer { name = "Anime Look: the building's depth" };
                copy.Clear();
                copy.Blit(BuiltinRenderTextureType.Depth, behind);
                // Points drawing back at the camera's own target for whatever the scenery camera
                // draws after.
                copy.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                scenery.AddCommandBuffer(At, copy);
            }
            Shader.SetGlobalTexture(idBehind, behind);
            return true;
        }

        // Cameras in flight with a picture of their own to be done: the crew portraits, and the
        // internal camera while the view is inside the craft.
        static bool Over(Camera cam)
        {
            if (Squash.IsPortrait(cam)) return true;
            if (!Names.Is(cam, "InternalCamera")) return false;
            CameraManager manager = CameraManager.Instance;
            return manager != null
                && (manager.currentCameraMode == CameraManager.CameraMode.IVA
                    || manager.currentCameraMode == CameraManager.CameraMode.Internal);
        }

        // Takes the pass off those cameras: all of them, or with `onlyGone` only those pulled down
        // or no longer to be done.
        void OffPortraits(bool onlyGone)
        {
            // Removals are gathered in a list, since the dictionary cannot change while it is
            // enumerated. A destroyed camera still works as a key, so it can be removed.
            gone.Clear();
            foreach (KeyValuePair<Camera, bool> one in portraits)
                if (!onlyGone || one.Key == null || !Over(one.Key))
                {
                    if (one.Key != null)
                    {
                        if (pass != null) one.Key.RemoveCommandBuffer(At, pass);
                        // True only where this code turned the depth texture on.
                        if (one.Value) one.Key.depthTextureMode &= ~DepthTextureMode.Depth;
                    }
                    gone.Add(one.Key);
                }
            foreach (Camera one in gone) portraits.Remove(one);
            gone.Clear();
        }

        // The camera whose picture is drawn over: the editor's, the space centre's main camera, and
        // flight's first.
        static bool Ours(Camera cam)
        {
            if (HighLogic.LoadedSceneIsEditor)
            {
                EditorLogic editor = EditorLogic.fetch;
                return editor != null && editor.editorCamera == cam;
            }
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER) return Names.Is(cam, "Camera 00");
            FlightCamera fc = FlightCamera.fetch;
            return fc != null && fc.cameras != null && fc.cameras.Length > 0 && fc.cameras[0] == cam;
        }

        void Before(Camera cam)
        {
            // Portrait and internal cameras are handled only in flight.
            bool portrait = HighLogic.LoadedSceneIsFlight && Over(cam);
            if (!portrait && !Ours(cam)) return;
            try
            {
                // A strength of almost nothing counts as no lines.
                bool lines = Anime.InkOn != null && (bool)Anime.InkOn && Anime.Of(Anime.InkStrength, 0.6f) > 0.001f,
                     paint = Anime.PaintOn != null && (bool)Anime.PaintOn;
                float colour = Anime.Of(Anime.Colour, 1.15f);
                // Switched off, on the map, or nothing to draw: every camera is cleared.
                if (Anime.On == null || !(bool)Anime.On || MapView.MapIsEnabled
                    || !(lines || paint || Show > 0))
                {
                    if (on != null || portraits.Count > 0) Off();
                    Said = "";
                    return;
                }
                if (!tried) Load();
                // The reason is kept for the status line, and nothing is drawn.
                if (shader == null) { Said = "ink and paint not drawn: " + why; return; }

                if (material == null)
                    material = new Material(shader) { name = "Anime Look: ink and paint" };

                // One pass: the picture copied aside, then drawn over in full from the copy.
                if (pass == null)
                {
                    // Built once and shared by the main camera and every portrait. The picture is
                    // copied aside because the shader reads it while drawing over the same target.
                    pass = new CommandBuffer { name = "Anime Look: ink and paint" };
                    // A width and height of -1 take the camera's own pixel size.
                    pass.GetTemporaryRT(idScene, -1, -1, 0, FilterMode.Point, RenderTextureFormat.DefaultHDR);
                    pass.Blit(BuiltinRenderTextureType.CameraTarget, idScene);
                    pass.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    pass.DrawMesh(sheet, Matrix4x4.identity, material, 0, 0);
                    pass.ReleaseTemporaryRT(idScene);
                }
                if (portrait)
                {
                    // Each such camera gets the pass once, and its depth is asked for if it had none.
                    if (!portraits.ContainsKey(cam))
                    {
                        cam.AddCommandBuffer(At, pass);
                        // False until this code turns its depth on, so that taking it off leaves a
                        // depth the camera had already asked for.
                        portraits[cam] = false;
                    }
                    if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
                    {
                        cam.depthTextureMode |= DepthTextureMode.Depth;
                        portraits[cam] = true;
                    }
                }
                else
                {
                    // A new main camera: the old one loses the pass first, so only one main camera
                    // carries it.
                    if (on != cam)
                    {
                        Off();
                        cam.AddCommandBuffer(At, pass);
                        on = cam;
                    }
                    if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
                    {
                        cam.depthTextureMode |= DepthTextureMode.Depth;
                        askedDepth = true;
                    }
                    // Portrait cameras pulled down or out of use are pruned on main camera frames.
                    if (portraits.Count > 0) OffPortraits(true);
                }

                // Scaled to the picture's height, with 360 as the least. 1.2 px gives 2.4 px at
                // 2160 high, and 0.4 px at 360 or below.
                float width = Anime.Of(Anime.InkWidth, 1.2f) * Mathf.Max(cam.pixelHeight, 360) / 1080f;
                material.SetVector(idInk, new Vector4(width,
                    lines || Show > 0 ? Anime.Of(Anime.InkStrength, 0.6f) : 0,
                    Anime.Of(Anime.Fold, 0.002f), Anime.Of(Anime.InkReach, 300)));
                // One step in stops: four stops in this many steps.
                float step = paint ? 4 / Mathf.Clamp(Anime.Of(Anime.Bands, 6), 2, 12) : 0;
                material.SetVector(idPaint, new Vector4(step, Anime.Of(Anime.PaintStrength, 0.7f), colour, Show));

                // Never under 2 px. A patch of 4 at 720 high works out to about 2.67 px.
                float patch = paint ? Mathf.Max(2, Anime.Of(Anime.Patch, 4) * Mathf.Max(cam.pixelHeight, 360) / 1080f) : 0;

                // The building's depth behind the craft, in the editor only.
                bool kept = !portrait && HighLogic.LoadedSceneIsEditor && TestBehind != 0 && Behind(cam);
                // With the test off, whatever was held for the building is freed.
                if (TestBehind == 0 && scenery != null) OffBehind();
                material.SetVector(idHow, new Vector4(
                    SystemInfo.usesReversedZBuffer ? 1 : 0, Grain, patch, kept ? 1 : 0));
                // The pull toward steps of brightness, and the shader's fixed tuning.
                material.SetVector(idMore, new Vector4(
                    paint ? Anime.Of(Anime.Tones, 0.3f) : 0, Lean, FadeFrom, 0));

                // Only the main camera writes the status, so portraits do not overwrite it.
                if (!portrait) Said = (lines ? "ink lines " + width.ToString("0.0") + " px" : "no ink")
                    + (paint ? ", paint in steps of " + step.ToString("0.00") + " stops" : ", no paint")
                    + (HighLogic.LoadedSceneIsEditor
                        ? (kept ? ", on the building and the craft" : ", on the craft alone (the building's camera is not to be had)")
                        : "");
            }
            catch (Exception e)
            {
                // Logged rather than thrown out of the camera callback.
                Kit.Log("Anime Look", "ink and paint: " + e);
            }
        }
    }
}
