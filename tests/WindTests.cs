/*
 * Tests WindSampler by setting the weather add-ons' static values and sampling at a point,
 * comparing each axis to three decimals. Sample first runs 0.6 s of frames so that each call gets
 * past the sampler's 0.5 s cache and returns a fresh reading. EquatorScene places the origin on
 * Kerbin's equator at longitude 0, where local east, north and up lie along world +z, +y and +x;
 * this lets climate_api's components be checked by axis. The plume tests run for 15 s so that the
 * lean and spread settle before they are read.
 */
using System;
using FerramAerospaceResearch;
using KerbalWeatherProject;
using UnityEngine;
using Xunit;

namespace RescueSmoke.Tests
{
    // Jobs 4 and 9: WindSampler through the stand-in add-ons, and the plume leaning with it.
    public class WindTests
    {
        [Fact]
        public void PlumeLeansSpreadsAndThinsInAStrongWind()
        {
            using (FlightScene scene = new FlightScene())
            {
                FARAtmosphere.Current = new Vector3(20f, 0f, 0f);
                SmokeVolume plume = scene.Light(scene.Module);
                // 300 frames are enough for the plume to settle fully in the 20 m/s wind.
                FlightScene.Run(15f);

                // 1.5 degrees per m/s: 30 degrees toward the wind.
                Vector4 up = FlightScene.Property(plume, "_Up");
                Assert.Equal(Math.Sin(Math.PI / 6.0), up.x, 3);
                Assert.Equal(Math.Cos(Math.PI / 6.0), up.y, 3);
                // 14 m/s past the 6 m/s threshold of the 54 m/s ramp spreads the top and widens the box.
                float spread = 14f / 54f;
                Assert.Equal(4.5f * (1f + 1.8f * spread), FlightScene.Float(plume, "_TopRadius"), 3);
                Assert.Equal(4.5f * (1f + 1.8f * spread) * 2f + 6f, plume.BoxSize.x, 3);
                Assert.Equal(0.65f * (1f - 0.6f * spread), FlightScene.Float(plume, "_Density"), 3);
            }
        }

        [Fact]
        public void LeanIsCappedAndAGentleWindDoesNotSpread()
        {
            using (FlightScene scene = new FlightScene())
            {
                // Without a game the config's lean cap holds.
                HighLogic.CurrentGame = null;
                FARAtmosphere.Current = new Vector3(20f, 0f, 0f);
                SmokeVolume capped = scene.Light(scene.AddPart(new Vector3(0f, 2f, 30f), FlightScene.Node("windLeanDegMax", 20f)));
                SmokeVolume upright = scene.Light(scene.AddPart(new Vector3(0f, 2f, -30f), FlightScene.Node("windLeanDegMax", 0f)));
                FlightScene.Run(15f);
                Assert.Equal(20.0, LeanDegrees(capped), 1);
                Assert.Equal(0.0, LeanDegrees(upright), 3);

                FARAtmosphere.Current = new Vector3(5f, 0f, 0f);
                FlightScene.Run(15f);
                // 5 m/s * 1.5 gives 7.5 degrees, which is under the cap and below the spread
                // threshold.
                Assert.Equal(7.5, LeanDegrees(capped), 1);
                // Back to the calm box and density, within the thresholds that spare small resizes.
                Assert.Equal(17.5f, capped.BoxSize.x, 1);
                Assert.Equal(0.65f, FlightScene.Float(capped, "_Density"), 2);
            }
        }

        [Fact]
        public void SourcesAnswerInOrder()
        {
            using (FlightScene scene = EquatorScene())
            {
                // Every source is set to a different x speed, so the sampled value shows which one
                // answered; each is then silenced in turn.
                WindUnifier.WindCore.Active = true;
                WindUnifier.WindCore.Wind = new Vector3(1f, 0f, 0f);
                WindUnifier.WindCore.Visual = new Vector3(2f, 0f, 0f);
                Keystone.Weather.There = true;
                Keystone.Weather.Current = new Vector3d(3, 0, 0);
                FARAtmosphere.Current = new Vector3(4f, 0f, 0f);
                climate_api.East = 5;
                NaturalWeather.Bridge.Current = new Vector3d(6, 0, 0);
                VolumetricExplosions.Sources.Current = new Vector3d(7, 0, 0);

                // VisualWind before UnifiedWind, then each source once the one before it is silent.
                AssertWind(new Vector3(2f, 0f, 0f), Sample());
                WindUnifier.WindCore.Active = false;
                AssertWind(new Vector3(3f, 0f, 0f), Sample());
                Keystone.Weather.There = false;
                AssertWind(new Vector3(4f, 0f, 0f), Sample());
                FARAtmosphere.Current = Vector3.zero;
                // climate_api's East component comes out on world +z at this point.
                AssertWind(new Vector3(0f, 0f, 5f), Sample());
                climate_api.East = 0;
                AssertWind(new Vector3(6f, 0f, 0f), Sample());
                NaturalWeather.Bridge.Current = new Vector3d(0, 0, 0);
                AssertWind(new Vector3(7f, 0f, 0f), Sample());
                VolumetricExplosions.Sources.Current = new Vector3d(0, 0, 0);
                AssertWind(WindSampler.DefaultWind, Sample());
            }
        }

        [Fact]
        public void KwpAnswersOnKerbinWithEastAlongGrowingLongitude()
        {
            using (FlightScene scene = EquatorScene())
            {
                climate_api.East = 5;
                climate_api.North = 3;
                climate_api.Up = 1;
                // On the equator at longitude 0: east is +z, north +y, up +x.
                AssertWind(new Vector3(1f, 3f, 5f), Sample());
                double lat, lon, alt;
                // A point 1000 units along +z comes out at a positive longitude, which confirms
                // that east lies along +z here.
                scene.Kerbin.GetLatLonAlt(new Vector3d(0, 0, 1000), out lat, out lon, out alt);
                Assert.True(lon > 0.0);

                // The same values no longer count once the body is renamed Mun; only the default
                // wind remains.
                scene.Kerbin.bodyName = "Mun";
                AssertWind(WindSampler.DefaultWind, Sample());
            }
        }

        [Fact]
        public void BridgeNeedsAnActiveVessel()
        {
            using (FlightScene scene = EquatorScene())
            {
                NaturalWeather.Bridge.Current = new Vector3d(6, 0, 0);
                AssertWind(new Vector3(6f, 0f, 0f), Sample());
                // Without an active vessel, the bridge source is skipped.
                FlightGlobals.ActiveVessel = null;
                AssertWind(WindSampler.DefaultWind, Sample());
            }
        }

        [Fact]
        public void NaturesFuryReplacesAWeakerWindAndSwirlsNearItsVortex()
        {
            using (FlightScene scene = EquatorScene())
            {
                FARAtmosphere.Current = new Vector3(5f, 0f, 0f);
                OceanWaves.TornadoBridge.StormBody = scene.Kerbin;
                OceanWaves.TornadoBridge.DirWorld = new Vector3(0f, 0f, 2f);
                KSPTornadoWeather.Fresh = true;
                KSPTornadoWeather.WindNow = 10f;
                // A fresh storm of 10 m/s is stronger than the 5 m/s from FARAtmosphere, so the
                // storm wins and blows along DirWorld, (0, 0, 2) scaled to 10. At 3 m/s, or once
                // the reading is no longer fresh, FARAtmosphere answers instead.
                AssertWind(new Vector3(0f, 0f, 10f), Sample());
                KSPTornadoWeather.WindNow = 3f;
                AssertWind(new Vector3(5f, 0f, 0f), Sample());
                KSPTornadoWeather.WindNow = 10f;
                KSPTornadoWeather.Fresh = false;
                AssertWind(new Vector3(5f, 0f, 0f), Sample());

                // 100 m from the vortex at proximity 0.4: 10 * 0.6 m/s around it, turned 36 degrees outward.
                KSPTornadoWeather.Fresh = true;
                KSPTornadoWeather.VortexProx = 0.4f;
                GameObject vortex = scene.Make("Nature's Fury - storm");
                vortex.transform.position = new Vector3(0f, 0f, 100f);
                // One long frame lets the newly made vortex object be picked up and also passes
                // the cache.
                Frames.Run(2f);
                Vector3 swirl = new Vector3(0f, 0.75f, -0.55f).normalized * 6f;
                AssertWind(swirl, Sample());
                // Past 8 km, or below 0.05 proximity, the straight storm wind blows.
                vortex.transform.position = new Vector3(0f, 0f, 9000f);
                AssertWind(new Vector3(0f, 0f, 10f), Sample());
                vortex.transform.position = new Vector3(0f, 0f, 100f);
                KSPTornadoWeather.VortexProx = 0.04f;
                AssertWind(new Vector3(0f, 0f, 10f), Sample());
            }
        }

        [Fact]
        public void NonFiniteWindFallsBackAndSpeedIsBounded()
        {
            using (FlightScene scene = EquatorScene())
            {
                WindUnifier.WindCore.Active = true;
                WindUnifier.WindCore.Visual = new Vector3(float.NaN, 0f, 0f);
                AssertWind(WindSampler.DefaultWind, Sample());
                WindUnifier.WindCore.Visual = new Vector3(float.PositiveInfinity, 0f, 0f);
                AssertWind(WindSampler.DefaultWind, Sample());
                WindUnifier.WindCore.Visual = new Vector3(0f, 120f, 160f);
                // The input speed of 200 m/s is scaled down to 80 m/s along the same direction,
                // giving (0, 48, 64).
                AssertWind(new Vector3(0f, 48f, 64f), Sample());
            }
        }

        [Fact]
        public void SampleIsReusedWithinHalfASecondAnd50Metres()
        {
            using (FlightScene scene = EquatorScene())
            {
                FARAtmosphere.Current = new Vector3(4f, 0f, 0f);
                // Sampled at the origin.
                AssertWind(new Vector3(4f, 0f, 0f), Sample());
                FARAtmosphere.Current = new Vector3(9f, 0f, 0f);
                Frames.Run(0.4f);
                // 0.4 s later and 40 m up, the cached 4 is still returned. At 60 m up, the point
                // is too far, so a new sample reads 9.
                AssertWind(new Vector3(4f, 0f, 0f), WindSampler.Sample(new Vector3(0f, 40f, 0f), 0.0));
                AssertWind(new Vector3(9f, 0f, 0f), WindSampler.Sample(new Vector3(0f, 60f, 0f), 0.0));
                FARAtmosphere.Current = new Vector3(2f, 0f, 0f);
                // The last sample is now 0.55 s old, so even the same point reads the new value of
                // 2.
                Frames.Run(0.55f);
                AssertWind(new Vector3(2f, 0f, 0f), WindSampler.Sample(new Vector3(0f, 60f, 0f), 0.0));
            }
        }

        [Fact]
        public void SourceIsLoggedWhenItChanges()
        {
            using (FlightScene scene = EquatorScene())
            {
                Sample();
                // The log is cleared after one default sample, so that only the changes of source
                // that follow appear. The second FARAtmosphere sample adds no line, because the
                // source did not change.
                scene.Log.Clear();
                FARAtmosphere.Current = new Vector3(4f, 0f, 0f);
                Sample();
                Sample();
                FARAtmosphere.Current = Vector3.zero;
                Sample();
                Assert.Equal(new string[]
                {
                    "Log: [RescueSmoke] wind source: far-slot wind=(4.00, 0.00, 0.00)",
                    "Log: [RescueSmoke] wind source: default wind=(0.40, 0.00, 0.25)"
                }, scene.Log);
            }
        }

        // Kerbin's centre 600 km along -x, so the sample at the origin stands on the equator at longitude 0.
        private static FlightScene EquatorScene()
        {
            FlightScene scene = new FlightScene();
            scene.Kerbin.transform.position = new Vector3(-600000f, 0f, 0f);
            return scene;
        }

        /// <summary>
        /// Every call samples the origin at 0.0.
        /// </summary>
        private static Vector3 Sample()
        {
            // Past the 0.5 s cache.
            Frames.Run(0.6f);
            return WindSampler.Sample(Vector3.zero, 0.0);
        }

        private static double LeanDegrees(SmokeVolume plume)
        {
            // The y value is clamped to 1 so that a rounding overshoot cannot push Acos outside
            // its domain.
            return Math.Acos(Math.Min(1.0, FlightScene.Property(plume, "_Up").y)) * 180.0 / Math.PI;
        }

        private static void AssertWind(Vector3 expected, Vector3 actual)
        {
            // The axes are compared one at a time, to three decimals each, because the float
            // arithmetic rarely yields exact vectors.
            Assert.Equal(expected.x, actual.x, 3);
            Assert.Equal(expected.y, actual.y, 3);
            Assert.Equal(expected.z, actual.z, 3);
        }
    }
}
