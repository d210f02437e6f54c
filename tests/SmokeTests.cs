/*
 * Lights plumes on parts in a FlightScene, runs frames of 0.05 s, and reads the results from the
 * plume's transform, BoxSize, Age01 and its material's properties. Under the default config, these
 * tests trace a 0.65 full density reached by a 1.5 s fade-in and a growth that lasts 2.5 s. The
 * default box is 17.5 by 30 by 17.5 m. The module, the addon and the plume work together: the
 * module holds its plume, the addon counts and evicts plumes, and a plume that is put out fades
 * and then destroys itself. Tests that need plumes outside any module build them with NewPlume and
 * Init.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace RescueSmoke.Tests
{
    // Jobs 1, 2, 3, 5, 6 and 7: a plume lit on a part, as the game joins module, addon and plume.
    public class SmokeTests
    {
        [Fact]
        public void LightSmokeMakesAPlumeAtThePartsFoot()
        {
            using (FlightScene scene = new FlightScene(FlightScene.Node("footOffset", 1.2f, "height", 40f, "topWidth", 12f)))
            {
                SmokeVolume plume = scene.Light(scene.Module);

                Assert.Same(scene.Module, plume.Owner);
                Assert.Equal(1, scene.Addon.Count);
                Assert.True(plume.IsFollowing);
                // The foot is 1.2 m below the part; the box is 12 * 1.5 + 4 m wide and 40 m high.
                Assert.Equal(0.8f, FlightScene.Property(plume, "_BasePos").y, 4);
                // The box width is topWidth * 1.5 + 4, so a topWidth of 12 gives 22. By the same
                // rule, the default 17.5 implies a topWidth of 9.
                Assert.Equal(new Vector3(22f, 40f, 22f), plume.BoxSize);
                // The centre sits half the height above the foot: 0.8 + 40 / 2 = 20.8.
                Assert.Equal(20.8f, plume.transform.position.y, 4);
                // Before any frame runs, the cube is twice the box width; after frames, it grows
                // to reach the camera instead.
                Assert.Equal(44f, plume.transform.localScale.x, 4);
                Assert.Same(SmokeMesh.Get(), plume.GetComponent<MeshFilter>().sharedMesh);
                Assert.Equal("RescueSmoke/Volume", FlightScene.MaterialOf(plume).shader.name);
                // Density starts at 0 and rises only as frames run.
                Assert.Equal(0f, FlightScene.Float(plume, "_Density"));

                // Nothing while its plume burns.
                scene.Module.LightSmoke();
                Assert.Same(plume, FlightScene.Held(scene.Module));
                Assert.Equal(1, scene.Addon.Count);
            }
        }

        [Fact]
        public void InitSanitizesTheConfig()
        {
            using (FlightScene scene = new FlightScene())
            {
                RescueSmokeConfig low = new RescueSmokeConfig();
                low.topWidth = 0f;
                low.bottomWidth = -1f;
                low.height = float.NaN;
                low.r = float.NaN;
                low.g = 2f;
                low.b = -1f;
                low.steps = 0;
                SmokeVolume lowPlume = scene.NewPlume();
                // Init is called directly here, with no module or part involved.
                lowPlume.Init(new Vector3(0f, 1f, 0f), low);

                // Zero, negative and NaN take the defaults; colour channels clamp to 0..1.
                Assert.Equal(new Vector3(17.5f, 30f, 17.5f), lowPlume.BoxSize);
                // Half of the 0.35 default bottom width. The red NaN takes its default of 1, green
                // 2 clamps to 1 and blue -1 clamps to 0.
                Assert.Equal(0.175f, FlightScene.Float(lowPlume, "_BottomRadius"), 4);
                Color color = FlightScene.MaterialOf(lowPlume).GetColor("_BaseColor");
                Assert.Equal(new Color(1f, 1f, 0f, 1f), color);
                Assert.Equal(1f, FlightScene.Float(lowPlume, "_Steps"));
                Assert.Equal(4f, FlightScene.Float(lowPlume, "_Octaves"));

                RescueSmokeConfig high = new RescueSmokeConfig();
                high.topWidth = 100f;
                high.bottomWidth = 100f;
                high.height = 500f;
                SmokeVolume highPlume = scene.NewPlume();
                highPlume.Init(new Vector3(0f, 1f, 0f), high);

                // Too large clamps: top 40 m, height 120 m, and the bottom no wider than the top.
                Assert.Equal(new Vector3(64f, 120f, 64f), highPlume.BoxSize);
                Assert.Equal(20f, FlightScene.Float(highPlume, "_BottomRadius"), 4);
            }
        }

        [Fact]
        public void PlumeFadesInGrowsAndIsLitEachFrame()
        {
            using (FlightScene scene = new FlightScene())
            {
                SmokeVolume plume = scene.Light(scene.Module);
                // 15 frames is 0.75 s. That is half of the 1.5 s fade-in, where smoothstep gives
                // 0.5, and 0.75 / 2.5 = 0.3 of the growth.
                FlightScene.Run(0.75f);

                // Halfway through the smoothstep fade-in, 0.3 of the way through growth.
                Assert.Equal(0.65f * 0.5f, FlightScene.Float(plume, "_Density"), 3);
                Assert.Equal(0.3f, plume.Age01, 3);
                Assert.Equal(1f, FlightScene.Float(plume, "_Daylight"), 3);
                Assert.Equal(1f, FlightScene.Property(plume, "_SunDir").y, 3);
                // The cover cube reaches out to the camera.
                float distance = Vector3.Distance(scene.Camera.transform.position, plume.transform.position);
                Assert.Equal(2f * (distance + 2f), plume.transform.localScale.x, 2);
            }
        }

        [Fact]
        public void FadeInAndGrowthEndAtFull()
        {
            using (FlightScene scene = new FlightScene())
            {
                SmokeVolume plume = scene.Light(scene.Module);
                // At 1.5 s the fade-in is done, and growth has reached 1.5 / 2.5 = 0.6. Two more
                // seconds pass the 2.5 s mark, so Age01 holds at 1.
                FlightScene.Run(1.5f);
                Assert.Equal(0.65f, FlightScene.Float(plume, "_Density"), 3);
                Assert.Equal(0.6f, plume.Age01, 3);

                FlightScene.Run(2f);
                Assert.Equal(1f, plume.Age01);
                Assert.Equal(0.65f, FlightScene.Float(plume, "_Density"), 3);
            }
        }

        [Fact]
        public void NightDimsTheSunAndNoPlanetariumKeepsTheDefaults()
        {
            using (FlightScene scene = new FlightScene())
            {
                // Moving the sun below the ground makes it night at the part. After that, the
                // Planetarium's object is destroyed, and the plume must fall back to its daytime
                // defaults on the next frames.
                scene.Sun.transform.position = new Vector3(0f, -1.5e10f, 0f);
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(0.1f);
                Assert.Equal(0f, FlightScene.Float(plume, "_Daylight"), 3);
                Assert.Equal(0.05f, FlightScene.Float(plume, "_SunIntensity"), 3);
                Assert.Equal(0.12f, FlightScene.Float(plume, "_Ambient"), 3);

                UnityEngine.Object.Destroy(Planetarium.fetch.gameObject);
                FlightScene.Run(0.1f);
                Assert.Equal(1f, FlightScene.Float(plume, "_Daylight"));
                Assert.Equal(0.85f, FlightScene.Float(plume, "_SunIntensity"));
                Assert.Equal(1f, FlightScene.Property(plume, "_SunDir").y);
            }
        }

        [Fact]
        public void CameraInsideThePlumeBlendsInAndWidensTheNearFade()
        {
            using (FlightScene scene = new FlightScene())
            {
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(0.2f);
                Assert.Equal(0f, FlightScene.Float(plume, "_InsideFade"));
                Assert.Equal(1.5f, FlightScene.Float(plume, "_NearFade"));
                Assert.Equal(1f, FlightScene.Float(plume, "_DepthAvailable"));

                // The camera is moved to 8 m above the foot, inside the box, and its depth texture
                // is switched off. After 6 frames, the inside fade reads 0.6 and the near fade
                // widens from 1.5 to 2.2.
                scene.Camera.transform.position = new Vector3(0f, 10f, 0f);
                scene.Camera.depthTextureMode = DepthTextureMode.None;
                FlightScene.Run(0.3f);
                Assert.Equal(0.6f, FlightScene.Float(plume, "_InsideFade"), 3);
                Assert.Equal(2.2f, FlightScene.Float(plume, "_NearFade"));
                Assert.Equal(0f, FlightScene.Float(plume, "_DepthAvailable"));
            }
        }

        [Fact]
        public void PlumeFollowsThePartThatMoves()
        {
            using (FlightScene scene = new FlightScene())
            {
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(0.1f);

                // Past 1.5 m the base snaps to the part's foot at once.
                scene.Part.transform.position += new Vector3(1.6f, 0f, 0f);
                FlightScene.Run(FlightScene.FrameSeconds);

                Assert.True(plume.IsFollowing);
                Assert.Equal(1.6f, FlightScene.Property(plume, "_BasePos").x, 4);
            }
        }

        [Fact]
        public void FollowEasesSmallMovesAndStopsWhenThePartIsGone()
        {
            using (FlightScene scene = new FlightScene())
            {
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(0.1f);

                // 1.4 m eases: one frame closes 1 - exp(-dt / 0.12 s) of the gap.
                scene.Part.transform.position += new Vector3(1.4f, 0f, 0f);
                FlightScene.Run(FlightScene.FrameSeconds);
                // The expected value for one 0.05 s frame: 1.4 * (1 - exp(-0.05 / 0.12)), about
                // 0.48 m.
                Assert.Equal(1.4 * (1.0 - Math.Exp(-FlightScene.FrameSeconds / 0.12)), FlightScene.Property(plume, "_BasePos").x, 3);
                // Another 30 frames shrink what is left of the gap to well under a centimetre.
                FlightScene.Run(1.5f);
                Assert.Equal(1.4f, FlightScene.Property(plume, "_BasePos").x, 2);

                // A follow target that is gone leaves the plume burning where it stands.
                GameObject target = scene.Make("target");
                target.transform.position = new Vector3(50f, 2f, 0f);
                SmokeVolume loose = scene.NewPlume();
                // The same Init as in InitSanitizesTheConfig, but with a transform for the plume
                // to follow.
                loose.Init(new Vector3(50f, 1f, 0f), new RescueSmokeConfig(), target.transform, 1f);
                FlightScene.Run(0.1f);
                Assert.True(loose.IsFollowing);
                UnityEngine.Object.Destroy(target);
                FlightScene.Run(2f);
                Assert.False(loose.IsFollowing);
                // The base stays at the x of 50 given to Init, and the fade-in still completes to
                // full density.
                Assert.Equal(50f, FlightScene.Property(loose, "_BasePos").x, 4);
                Assert.Equal(0.65f, FlightScene.Float(loose, "_Density"), 3);
            }
        }

        [Fact]
        public void DifficultySettingsSetThePlumeHeight()
        {
            using (FlightScene scene = new FlightScene())
            {
                scene.Params.height = 50f;
                SmokeVolume plume = scene.Light(scene.Module);
                // A single frame is enough for the 50 m height from Params to reach the box.
                FlightScene.Run(FlightScene.FrameSeconds);
                Assert.Equal(50f, plume.BoxSize.y);

                // Re-read half a second after the last read.
                scene.Params.height = 20f;
                // 11 frames is 0.55 s, just past the half second after which the settings are read
                // again.
                FlightScene.Run(0.55f);
                Assert.Equal(20f, plume.BoxSize.y);
            }
        }

        [Fact]
        public void DifficultyIsClampedCapsTheLeanAndNoGameKeepsTheConfig()
        {
            using (FlightScene scene = new FlightScene(FlightScene.Node("height", 80f)))
            {
                scene.Params.height = 100f;
                scene.Params.windLeanDeg = 0f;
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(1f);
                // The config's 80 m is overridden by the game setting of 100, which is clamped to
                // 60. Later, 5 is raised to 10.
                Assert.Equal(60f, plume.BoxSize.y);
                // A cap of 0 holds the plume upright in the default breeze.
                Assert.Equal(new Vector4(0f, 1f, 0f, 0f), FlightScene.Property(plume, "_Up"));

                scene.Params.height = 5f;
                scene.Params.windLeanDeg = 45f;
                FlightScene.Run(0.55f);
                Assert.Equal(10f, plume.BoxSize.y);
                // With a 45 degree cap, the default wind, whose x component is positive, tilts the
                // axis toward +x.
                Assert.True(FlightScene.Property(plume, "_Up").x > 0f);

                // With no game, the next plume takes the module's own 80 m height unchanged.
                HighLogic.CurrentGame = null;
                SmokeVolume configured = scene.Light(scene.AddPart(new Vector3(100f, 2f, 0f), FlightScene.Node("height", 80f)));
                FlightScene.Run(1f);
                Assert.Equal(80f, configured.BoxSize.y);
            }
        }

        [Fact]
        public void PutOutFadesThePlumeAndDestroysIt()
        {
            using (FlightScene scene = new FlightScene(FlightScene.Node("fadeOut", 4f)))
            {
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(2f);
                Material material = FlightScene.MaterialOf(plume);

                // Putting the smoke out stops the plume following and makes the module forget it
                // at once, while the plume itself goes on fading.
                scene.Module.PutOutSmoke();
                Assert.False(plume.IsFollowing);
                Assert.Null(FlightScene.Held(scene.Module));
                FlightScene.Run(2f);
                // Two seconds is halfway through the 4 s fade-out, so density stands at half of
                // 0.65. After a further 2.1 s the plume is destroyed; the comparison with null
                // uses Unity's overload, which is true for destroyed objects, and the plume's
                // material is destroyed with it.
                Assert.Equal(0.65f * 0.5f, material.GetFloat("_Density"), 3);

                FlightScene.Run(2.1f);
                Assert.True(plume == null);
                Assert.True(material == null);
            }
        }

        [Fact]
        public void DestroyingThePartPutsTheSmokeOutWithinTheClampedFade()
        {
            using (FlightScene scene = new FlightScene(FlightScene.Node("fadeOut", 1f)))
            {
                SmokeVolume plume = scene.Light(scene.Module);
                FlightScene.Run(1f);

                // Destroying the part stops the follow on the next frame and starts the fade-out.
                UnityEngine.Object.Destroy(scene.Part.gameObject);
                FlightScene.Run(FlightScene.FrameSeconds);
                Assert.False(plume.IsFollowing);

                // A 1 s fade-out is held to 3 s, and a second shutdown does not restart it.
                FlightScene.Run(2f);
                // Called about 2.05 s into the 3 s fade. The plume still exists, and 1.1 s later
                // it is gone, so the fade-out did not start over.
                plume.BeginShutdown();
                Assert.True(plume != null);
                FlightScene.Run(1.1f);
                Assert.True(plume == null);
            }
        }

        [Fact]
        public void NinthPlumeEvictsTheOldestAndItsOwnerForgetsIt()
        {
            using (FlightScene scene = new FlightScene())
            {
                List<ModuleRescueSmoke> modules = new List<ModuleRescueSmoke>();
                List<SmokeVolume> plumes = new List<SmokeVolume>();
                modules.Add(scene.Module);
                for (int i = 1; i < 9; i++)
                {
                    // Nine parts in all, spaced 20 m apart along x.
                    modules.Add(scene.AddPart(new Vector3(i * 20f, 2f, 0f), FlightScene.Node()));
                }
                foreach (ModuleRescueSmoke module in modules)
                {
                    plumes.Add(scene.Light(module));
                }
                // One frame lets the eviction run. The first plume lit is destroyed, eight remain,
                // and its module holds null.
                FlightScene.Run(FlightScene.FrameSeconds);

                Assert.True(plumes[0] == null);
                Assert.True(plumes[1] != null);
                Assert.Equal(8, scene.Addon.Count);
                Assert.Null(FlightScene.Held(modules[0]));
            }
        }

        [Fact]
        public void QualityDropsWithTheNumberOfActivePlumes()
        {
            using (FlightScene scene = new FlightScene(FlightScene.Node("steps", 64)))
            {
                List<SmokeVolume> plumes = new List<SmokeVolume>();
                plumes.Add(scene.Light(scene.Module));
                for (int i = 1; i < 7; i++)
                {
                    plumes.Add(scene.Light(scene.AddPart(new Vector3(i * 20f, 2f, 0f), FlightScene.Node("steps", 64))));
                }

                // Steps and octaves for 1, 2, 4 and 7 active plumes.
                Assert.Equal(new float[] { 64f, 6f }, StepsAndOctaves(plumes[0]));
                Assert.Equal(new float[] { 40f, 4f }, StepsAndOctaves(plumes[1]));
                Assert.Equal(new float[] { 32f, 4f }, StepsAndOctaves(plumes[3]));
                Assert.Equal(new float[] { 24f, 3f }, StepsAndOctaves(plumes[6]));

                // Under load a low step count is capped, not raised.
                SmokeVolume few = scene.Light(scene.AddPart(new Vector3(140f, 2f, 0f), FlightScene.Node("steps", 16)));
                // With 8 plumes active, a configured 16 steps stays 16, and octaves drop to 3.
                Assert.Equal(new float[] { 16f, 3f }, StepsAndOctaves(few));
            }
        }

        [Fact]
        public void APlumeThatFadesOutDoesNotTellItsOwner()
        {
            using (FlightScene scene = new FlightScene(FlightScene.Node("fadeOut", 3f)))
            {
                SmokeVolume plume = scene.Light(scene.Module);
                plume.BeginShutdown();
                FlightScene.Run(3.2f);

                Assert.True(plume == null);
                // The destroyed plume still compares equal to null, yet the module holds the very
                // same reference, because a plume that fades out on its own never tells its
                // module.
                Assert.Same(plume, FlightScene.Held(scene.Module));
            }
        }

        private static float[] StepsAndOctaves(SmokeVolume plume)
        {
            return new float[] { FlightScene.Float(plume, "_Steps"), FlightScene.Float(plume, "_Octaves") };
        }
    }
}
