/*
 * Checks how each craft is drawn flattened toward the camera: squashed copies replace part meshes,
 * the fade in and out, where the squash stops (inside the craft, on the map, near the camera, past
 * reach), the per-frame work budget, the sideways-only squash of a landed craft, rescans on vessel
 * events, shadow modes, kerbals on ladders, crew portraits, exhaust particles and the glow's pull
 * back to full depth. Most tests launch the test craft with Flight(), wait eight frames for the
 * fade to settle, then measure what a camera drew through Solid, Depth and Along.
 */
using System.Collections.Generic;
using System.Linq;
using Firefly;
using Keystone;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace AnimeLook.Tests
{
    public class SquashTests : Play
    {
        [Fact]
        public void EachCraftIsDrawnFlattenedTowardTheCameraInPlaceOfItsParts()
        {
            var ship = Flight();
            Frames(8);
            // Readable, unreadable and skinned parts alike: 0.2 of their depth, in 0.2 of the length.
            Assert.Equal(3, Solid(Main).Count);
            Assert.All(Solid(Main), d => Assert.Null(d.Original));
            Assert.All(Solid(Main), d => Assert.Equal(0.4f, Main.DepthOf(d.Points), 3));
            // 1.6 is 0.2 of the craft's 8 m, the depth it measures once the squash is off; the
            // flight camera's second camera sees the same squash.
            Assert.Equal(1.6f, Depth(Main), 3);
            Assert.Equal(1.6f, Depth(FlightCamera.fetch.cameras[1]), 3);
            // The originals are hidden only while a camera draws.
            var renderers = new List<Renderer>();
            ship.GetComponentsInChildren(true, renderers);
            Assert.All(renderers, r => Assert.False(r.forceRenderingOff));
            // The status opens with the craft and mesh counts and the depth factor.
            Assert.StartsWith("squashing 1 craft (3 meshes) to 0.20 of their depth\n", Page.Status());
        }

        [Fact]
        public void TheSquashFadesInAndOutOverAThirdOfASecond()
        {
            Flight();
            Frames(1);
            // One frame in, the depth lies between 8 and the squashed 1.6, so the change is
            // gradual; three more frames finish it.
            Assert.InRange(Depth(Main), 2f, 7.9f);
            Frames(3);
            Assert.Equal(1.6f, Depth(Main), 3);
            Row<Toggle>("on").Value = false;
            Frames(1);
            Assert.InRange(Depth(Main), 2f, 7.9f);
            // Fading out ends with the originals drawn again at the full 8 m.
            Frames(3);
            Assert.All(Solid(Main), d => Assert.NotNull(d.Original));
            Assert.Equal(8f, Depth(Main), 3);
        }

        [Fact]
        public void NothingIsSquashedInsideTheCraftOrOnTheMap()
        {
            Flight();
            Frames(8);
            CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.IVA);
            Frames(1);
            // In IVA the craft is drawn at full depth within one frame, and back in flight view it
            // is squashed again within one frame, with no fade; the map is given four frames.
            Assert.Equal(8f, Depth(Main), 3);
            CameraManager.Instance.SetCameraMode(CameraManager.CameraMode.Flight);
            Frames(1);
            Assert.Equal(1.6f, Depth(Main), 3);
            MapView.MapIsEnabled = true;
            Frames(4);
            Assert.Equal(8f, Depth(Main), 3);
        }

        [Fact]
        public void TheSquashEasesOffNearTheCameraAndStopsPastReach()
        {
            Flight();
            // The camera is put 6 m behind the craft's origin, close enough for the near-camera
            // easing.
            HighLogic.Look(FlightCamera.fetch, new Vector3(0, 0, -6), Vector3.zero);
            Frames(8);
            // The near end 2 m off would shrink; the squash holds it up to 0.6 of its size.
            Assert.InRange(Depth(Main), 5f, 7.9f);
            // With shrink at 0.2 the near end may flatten fully, so the usual 1.6 returns.
            Row<Slider>("shrink").Value = 0.2f;
            Frames(8);
            Assert.Equal(1.6f, Depth(Main), 2);

            // At 300 m the originals are drawn unsquashed; with reach set to 200 the craft is
            // squashed again.
            HighLogic.Look(FlightCamera.fetch, new Vector3(0, 0, -300), Vector3.zero);
            Frames(8);
            Assert.All(Solid(Main), d => Assert.NotNull(d.Original));
            Row<Slider>("reach").Value = 200;
            Frames(8);
            Assert.Equal(1.6f, Depth(Main), 2);
        }

        [Fact]
        public void TheWorkBudgetLeavesMeshesWaitingButInPlace()
        {
            HighLogic.LoadScene(GameScenes.FLIGHT);
            var ship = Craft.Launch("ship", Vector3.zero);
            // 30,000 points on the diagonal from -1 to just under 1 give each mesh bounds about 2
            // m on a side; one triangle suffices, since the work is counted in vertices.
            var points = Enumerable.Range(0, 30000).Select(i => Vector3.one * (i / 15000f - 1)).ToArray();
            for (int i = 0; i < 3; i++)
                Craft.AddPart(ship, "part", new Vector3(0, 0, 3 * i - 3), new Mesh { vertices = points, triangles = new[] { 0, 1, 2 } });
            Row<Slider>("work").Value = 50;
            // The fade reshapes two meshes a frame; the third waits until it is done.
            Frames(4);
            // Squashed copies are told apart by bounds under 1 m deep; the craft already measures
            // 1.6 while one mesh waits, and a frame later all three are squashed.
            Assert.Equal(2, Solid(Main).Count(d => d.Mesh.bounds.size.z < 1));
            Assert.Equal(1.6f, Depth(Main), 2);
            Frames(1);
            Assert.Equal(3, Solid(Main).Count(d => d.Mesh.bounds.size.z < 1));
        }

        [Fact]
        public void ALandedCraftIsSquashedSidewaysOnly()
        {
            var ship = Flight();
            ship.Landed = true;
            ship.radarAltitude = 0;
            // The camera sits 20 m up and 20 m back, 45 degrees above the craft.
            HighLogic.Look(FlightCamera.fetch, new Vector3(0, 20, -20), Vector3.zero);
            Frames(8);
            // Seen from 45° above, the level squash is weakened to 1 - 0.8 cos 45°.
            Assert.Equal(2f, Along(Main, Vector3.up), 3);
            Assert.Equal(8 * (1 - 0.8f * Mathf.Sqrt(0.5f)), Along(Main, Vector3.forward), 3);
        }

        [Fact]
        public void AVesselEventRescansTheCraftAtOnce()
        {
            var ship = Flight();
            Frames(8);
            // A box added after the scan is drawn as its original; firing onVesselWasModified
            // makes the next frame rescan it into a fourth squashed copy.
            var added = Craft.Model(ship.parts[1].transform, Craft.Box(Vector3.one), false, 0);
            Frames(1);
            Assert.Contains(Solid(Main), d => d.Original == added);
            GameEvents.onVesselWasModified.Fire(ship);
            Frames(1);
            Assert.DoesNotContain(Solid(Main), d => d.Original == added);
            Assert.Equal(4, Solid(Main).Count);
        }

        [Fact]
        public void TrueShadowsKeepTheOriginalsAsCastersAndSquashedOnesMoveToTheCopies()
        {
            Flight();
            Frames(8);
            // With the default shadow choice the three originals are drawn as shadow casters only,
            // while the copies neither cast nor receive; choice 1 drops the originals and lets the
            // copies do both.
            Assert.Equal(3, Main.Drawn.Count(d => d.Original != null && d.Shadows == ShadowCastingMode.ShadowsOnly));
            Assert.All(Solid(Main), d => Assert.True(d.Shadows == ShadowCastingMode.Off && !d.Receive));
            Row<Choice>("shadows").Value = 1;
            Frames(1);
            Assert.DoesNotContain(Main.Drawn, d => d.Original != null);
            Assert.All(Solid(Main), d => Assert.True(d.Shadows == ShadowCastingMode.On && d.Receive));
        }

        [Fact]
        public void AKerbalOnTheLadderFollowsTheCraftAndKeepsAnimating()
        {
            var ship = Flight();
            var bill = Craft.GoEva("Bill", new Vector3(1.5f, 0, 3));
            bill.OnALadder = true;
            bill.LadderPart = ship.parts[3];
            var animator = bill.GetComponent<Animator>();
            Frames(8);
            // While he is squashed his animator must keep animating, and switching the look off
            // returns it to CullUpdateTransforms.
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
            // Squashed about the craft's middle, not its own: 3 m out is drawn 0.6 m out.
            Assert.Equal(0.6f, Bill().Points.Average(p => p.z), 3);
            Assert.Equal(0.08f, Main.DepthOf(Bill().Points), 3);
            // Never flatter than the craft: as the craft eases back to its depth, so does he.
            ship.vesselModules.OfType<AtmoFxModule>().Single().lastStrength = 0.5f;
            Frames(15);
            Assert.Equal(0.4f, Main.DepthOf(Bill().Points), 3);
            Row<Toggle>("on").Value = false;
            Frames(4);
            Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, animator.cullingMode);

            // He is the one drawn item lying wholly beyond x = 1.1, having stepped out at 1.5 m.
            Drawn Bill() => Solid(Main).Single(d => d.Points.All(p => p.x > 1.1f));
        }

        [Fact]
        public void TheCrewAreSquashedTowardTheirPortraitsWhileTheSwitchIsOn()
        {
            var ship = Flight();
            var portrait = Craft.Board(ship, "Jeb").seat.portraitCamera;
            Frames(8);
            // 0.1 is 0.2 of the 0.5 the portrait measures once crew is switched off, and the
            // status names the crew only while the switch is on.
            Assert.Equal(0.1f, Depth(portrait), 3);
            Assert.Contains("; 1 of the crew in their portraits", Page.Status());
            Row<Toggle>("crew").Value = false;
            Frames(11);
            Assert.Equal(0.5f, Depth(portrait), 3);
            Assert.DoesNotContain("crew", Page.Status());
        }

        [Fact]
        public void FlamesMoveWithTheCraftAndTheTrueCloudIsHiddenWhileDrawn()
        {
            var ship = Flight();
            // The cloud runs from z = -6 to z = -9 behind part 1.
            var cloud = Craft.AddCloud(ship.parts[1], new Vector3(0, 0, -6), new Vector3(0, 0, -9)).GetComponent<ParticleSystemRenderer>();
            Frames(8);
            var moved = Main.Drawn.Single(d => d.Mesh?.name == "Anime Look: particles");
            // Each point moves 0.8 of the craft's radius (3 + √3 m) at most toward its middle.
            Assert.Equal(new[] { -2.21f, -5.21f }, moved.Points.Select(p => (float)System.Math.Round(p.z, 2)));
            Assert.DoesNotContain(Main.Drawn, d => d.Original == cloud);
            Assert.Equal(0.5f, cloud.maxParticleSize);
            // With flames off, one frame brings back the true cloud and removes the moved copy.
            Row<Toggle>("flames").Value = false;
            Frames(1);
            Assert.Contains(Main.Drawn, d => d.Original == cloud);
            Assert.DoesNotContain(Main.Drawn, d => d.Mesh?.name == "Anime Look: particles");
        }

        [Fact]
        public void FireflysGlowTakesTheCraftBackToItsDepthAndTheFXCamerasTakeTheSquash()
        {
            var ship = Flight();
            var fx = Names.CameraNamed("FXCamera", true);
            Frames(8);
            // The FX camera draws with the squash in its matrix, m22 at -0.2, while its own
            // world-to-camera matrix keeps -1.
            Assert.Equal(-0.2f, fx.DrawnWith.m22, 3);
            Assert.Equal(-1f, fx.worldToCameraMatrix.m22, 3);
            // Half glow strength takes the craft back to its 8 m and the status gives the reason;
            // a strength of 0 lets it squash to 1.6 again.
            ship.vesselModules.OfType<AtmoFxModule>().Single().lastStrength = 0.5f;
            Frames(15);
            Assert.Equal(8f, Depth(Main), 3);
            Assert.StartsWith("the craft left its depth while Firefly's glow shows on it", Page.Status());
            ship.vesselModules.OfType<AtmoFxModule>().Single().lastStrength = 0;
            Frames(15);
            Assert.Equal(1.6f, Depth(Main), 3);
        }
    }
}
