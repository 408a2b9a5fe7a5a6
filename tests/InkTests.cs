/*
 * Checks the ink-and-paint pass: which cameras carry its material in each scene, the vectors it
 * sets from the settings rows, how the editor's building camera is matched, the status line when
 * the shader bundle is missing or unreadable, and that the shader declares every property the pass
 * sets. Each test loads a scene or changes a row, advances frames so the per-frame update runs,
 * then reads back the drawn material, command buffers or Page.Status().
 */
using System.IO;
using System.Linq;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace AnimeLook.Tests
{
    public class InkTests : Play
    {
        /// <summary>
        /// Single throws unless exactly one drawn item carries the ink-and-paint material, so a
        /// missing or doubled pass fails here instead of reading the wrong vector.
        /// </summary>
        static Vector4 Vector(Camera cam, string name) =>
            cam.Drawn.Single(d => d.Material?.name == "Anime Look: ink and paint").Material.GetVector(Shader.PropertyToID(name));

        [Fact]
        public void ThePassGoesOnEachScenesCamerasFollowsTheSettingsAndComesOffWithTheLook()
        {
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            Frames(1);
            Assert.True(Inked(Names.CameraNamed("Camera 00", false)));
            HighLogic.LoadScene(GameScenes.EDITOR);
            Frames(1);
            Assert.True(Inked(EditorLogic.fetch.editorCamera));
            // The editor's scenery camera shares the scene with the inked editor camera but is
            // expected to stay without the pass.
            Assert.False(Inked(Names.CameraNamed("sceneryCam", false)));

            var ship = Flight();
            var portrait = Craft.Board(ship, "Jeb").seat.portraitCamera;
            // These rows show up in the vectors below: inkwidth 2 becomes the first component of
            // _AnimeInk and bands 4 the third of _AnimeHow.
            Row<Slider>("inkwidth").Value = 2;
            Row<Slider>("bands").Value = 4;
            Frames(2);
            Assert.True(Inked(Main) && Inked(portrait));
            // The flight camera's second camera is expected to stay without the pass while Main
            // carries it.
            Assert.False(Inked(FlightCamera.fetch.cameras[1]));
            Assert.Equal("(2, 0.6, 0.002, 300)", Vector(Main, "_AnimeInk").ToString());
            Assert.Equal("(1, 0.7, 1.15, 0)", Vector(Main, "_AnimePaint").ToString());
            Assert.Equal("(1, 24, 4, 0)", Vector(Main, "_AnimeHow").ToString());
            Assert.Equal("(0.3, 0.25, 0.25, 0)", Vector(Main, "_AnimeMore").ToString());
            Assert.EndsWith("\nink lines 2.0 px, paint in steps of 1.00 stops", Page.Status());
            CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.IVA);
            Frames(1);
            Assert.True(Inked(Names.CameraNamed("InternalCamera", false)));
            CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Flight);

            Row<Toggle>("on").Value = false;
            Frames(1);
            // Turning the look off takes the pass off every camera, the portrait included, within
            // one frame.
            Assert.False(Inked(Main) || Inked(portrait));
            Row<Toggle>("on").Value = true;
            MapView.MapIsEnabled = true;
            Frames(1);
            // The map view removes the pass even with the switch on.
            Assert.False(Inked(Main));
            MapView.MapIsEnabled = false;
            // With both ink and paint off, the pass is not drawn on Main.
            Row<Toggle>("ink").Value = Row<Toggle>("paint").Value = false;
            Frames(1);
            Assert.False(Inked(Main));
        }

        [Fact]
        public void TheBuildingsDepthIsKeptOnlyWhileItsCameraMatchesTheEditors()
        {
            HighLogic.LoadScene(GameScenes.EDITOR);
            var editor = EditorLogic.fetch.editorCamera;
            var scenery = Names.CameraNamed("sceneryCam", false);
            Frames(1);
            // The fourth component of _AnimeHow is 1 while the building's depth is used, and the
            // scenery camera then holds exactly one command buffer after forward opaque.
            Assert.Equal(1, Vector(editor, "_AnimeHow").w);
            Assert.Single(scenery.GetCommandBuffers(CameraEvent.AfterForwardOpaque));
            Assert.EndsWith(", on the building and the craft", Page.Status());
            // Moving the scenery camera half a metre sideways breaks its match with the editor
            // camera; one frame later the flag reads 0, the buffer is gone and the status says
            // why.
            scenery.transform.position += new Vector3(0.5f, 0, 0);
            Frames(1);
            Assert.Equal(0, Vector(editor, "_AnimeHow").w);
            Assert.Empty(scenery.GetCommandBuffers(CameraEvent.AfterForwardOpaque));
            Assert.EndsWith(", on the craft alone (the building's camera is not to be had)", Page.Status());
        }

        [Fact]
        public void AMissingOrUnreadableBundleGivesItsReasonInstead()
        {
            // The root is pointed at an empty temporary folder so the bundle cannot be found; the
            // finally block restores it so later tests load the real files.
            string root = KSPUtil.ApplicationRootPath, game = Directory.CreateTempSubdirectory().FullName + "/";
            try
            {
                KSPUtil.ApplicationRootPath = game;
                HighLogic.LoadScene(GameScenes.SPACECENTER);
                Frames(1);
                Assert.Equal("\nink and paint not drawn: its shader's file is not there (anime-windows.bundle)", Page.Status());

                NewGame();
                Directory.CreateDirectory(game + "GameData/AnimeLook/PluginData");
                // A file that exists but holds plain text gives the second reason, unreadable
                // rather than absent.
                File.WriteAllText(game + "GameData/AnimeLook/PluginData/anime-windows.bundle", "not a bundle");
                HighLogic.LoadScene(GameScenes.SPACECENTER);
                Frames(1);
                Assert.Equal("\nink and paint not drawn: its shader's file could not be read", Page.Status());
                // With no shader the space centre camera is left without the pass.
                Assert.False(Inked(Names.CameraNamed("Camera 00", false)));
            }
            finally { KSPUtil.ApplicationRootPath = root; }
        }

        [Fact]
        public void TheShaderDeclaresWhatInkSetsOnIt()
        {
            string folder = KSPUtil.ApplicationRootPath + "GameData/AnimeLook/PluginData/";
            // The Windows bundle is read as text only to search it for declarations, while
            // anime.bundle must load as exactly one shader named AnimeLook/Ink.
            string source = File.ReadAllText(folder + "anime-windows.bundle");
            Assert.Equal("AnimeLook/Ink", AssetBundle.LoadFromFile(folder + "anime.bundle").LoadAllAssets<Shader>().Single().name);
            // Each name must be declared as a sampler2D or float4, matched as a whole word before
            // the next semicolon.
            foreach (var name in new[] { "_AnimeScene", "_CameraDepthTexture", "_AnimeBehind", "_AnimeInk", "_AnimePaint", "_AnimeHow", "_AnimeMore" })
                Assert.Matches("(sampler2D|float4)[^;]*\\b" + name + "\\b", source);
        }
    }
}
