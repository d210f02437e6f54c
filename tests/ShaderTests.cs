/*
 * Tests SmokeShaderLoader against bundle files written under a fresh temporary root, which
 * KSPUtil.ApplicationRootPath points at. WriteBundle writes a bundle file with one asset name per
 * line. The tests expect a loaded shader to be named by that asset path without its .shader
 * extension. Both shader caches are static, so ForgetShaders clears them, and unloads every
 * bundle, before and after each test. Dispose also puts the graphics device back to Direct3D11 and
 * deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RescueSmoke.Tests
{
    // Job 8: SmokeShaderLoader on bundle files written under a root of the tests' own, and the
    // plume's fallback material.
    public class ShaderTests : IDisposable
    {
        /// <summary>
        /// Each test class instance gets its own directory. The trailing separator is needed
        /// because every path below is joined to it by plain string concatenation.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "rescuesmoke-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly List<string> _log = new List<string>();

        public ShaderTests()
        {
            // Creates the folder the loader searches; with this folder in place, a missing bundle
            // shows up as a file-not-found failure.
            Directory.CreateDirectory(_root + "GameData/RescueSmoke/PluginData");
            KSPUtil.ApplicationRootPath = _root;
            Application.logMessageReceived += OnLog;
            ForgetShaders();
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            ForgetShaders();
            // Resets the device to the one the other tests load under; DeviceChoosesTheBundle
            // changes it.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
            Directory.Delete(_root, true);
        }

        [Fact]
        public void DeviceChoosesTheBundle()
        {
            WriteBundle("rescue-smoke-opengl.bundle", "assets/gl.shader");
            WriteBundle("rescue-smoke-d3d11.bundle", "assets/dx.shader");

            // OpenGLCore selects the opengl bundle. A successful load is cached, so the cache must
            // be cleared before the Null device is tried. Under Null, the d3d11 bundle is
            // selected.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
            Assert.Equal("assets/gl", SmokeShaderLoader.Load().name);
            ForgetShaders();
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Assert.Equal("assets/dx", SmokeShaderLoader.Load().name);
        }

        [Fact]
        public void VolumeAssetElseTheFirstShader()
        {
            // The Volume shader wins even when it is listed last, and a non-shader asset is
            // skipped.
            WriteBundle("rescue-smoke-d3d11.bundle", "assets/readme.txt", "assets/other.shader", "RescueSmoke/Volume.shader");
            Assert.Equal("RescueSmoke/Volume", SmokeShaderLoader.Load().name);
            ForgetShaders();
            // WriteAllLines overwrites the file, so this bundle replaces the first one. Without a
            // Volume asset, the first shader in the list is taken.
            WriteBundle("rescue-smoke-d3d11.bundle", "assets/readme.txt", "assets/first.shader", "assets/second.shader");
            Assert.Equal("assets/first", SmokeShaderLoader.Load().name);
        }

        [Fact]
        public void FailuresAreLoggedAndRetriedWhileSuccessIsCached()
        {
            // A failure returns null, marks the loader unavailable and logs an error. The next
            // Load tries again rather than caching the failure.
            Assert.Null(SmokeShaderLoader.Load());
            Assert.False(SmokeShaderLoader.Available);
            Assert.Contains(_log, line => line.StartsWith("Error: [RescueSmoke] shader bundle failed: file not found"));

            WriteBundle("rescue-smoke-d3d11.bundle", "assets/readme.txt");
            Assert.Null(SmokeShaderLoader.Load());
            Assert.False(SmokeShaderLoader.Available);
            Assert.Contains(_log, line => line.StartsWith("Error: [RescueSmoke] shader bundle failed: no Shader asset in bundle"));
            // A bundle that held no shader is unloaded again, not left loaded.
            Assert.Empty(AssetBundle.GetAllLoadedAssetBundles());

            WriteBundle("rescue-smoke-d3d11.bundle", "RescueSmoke/Volume.shader");
            Shader shader = SmokeShaderLoader.Load();
            Assert.NotNull(shader);
            Assert.True(SmokeShaderLoader.Available);
            // Once a load has succeeded, the file is no longer read: Load returns the same shader
            // object, and only that one bundle stays loaded.
            File.Delete(_root + "GameData/RescueSmoke/PluginData/rescue-smoke-d3d11.bundle");
            Assert.Same(shader, SmokeShaderLoader.Load());
            Assert.Single(AssetBundle.GetAllLoadedAssetBundles());
        }

        [Fact]
        public void PlumeFallsBackToTheBuiltInParticleShader()
        {
            using (FlightScene scene = new FlightScene())
            {
                // Set again after the scene is built, because the FlightScene constructor points
                // the root at the output directory.
                KSPUtil.ApplicationRootPath = _root;
                // Lit while no bundle exists, so this plume gets the fallback shader. Writing the
                // bundle afterwards lets the next plume load the Volume shader.
                SmokeVolume fallback = scene.Light(scene.Module);
                WriteBundle("rescue-smoke-d3d11.bundle", "RescueSmoke/Volume.shader");
                SmokeVolume volume = scene.Light(scene.AddPart(new Vector3(30f, 2f, 0f), FlightScene.Node()));
                // 15 frames puts both plumes halfway through the fade-in, the same point
                // PlumeFadesInGrowsAndIsLitEachFrame checks.
                FlightScene.Run(0.75f);

                // Half the colour and half the intensity in the tint; no volume properties.
                Material material = FlightScene.MaterialOf(fallback);
                Assert.Equal("Legacy Shaders/Particles/Alpha Blended", material.shader.name);
                Color tint = material.GetColor("_TintColor");
                Assert.Equal(0.5f, tint.r, 3);
                Assert.Equal(0.175f, tint.g, 3);
                Assert.Equal(0.25f, tint.a, 3);
                Assert.Equal(0f, material.GetFloat("_Density"));

                // The volume-shader plume carries the full base colour, half of the 0.65 density,
                // the default 17.5 by 30 by 17.5 box and an upright axis.
                Assert.Equal(new Color(1f, 0.35f, 0f, 1f), FlightScene.MaterialOf(volume).GetColor("_BaseColor"));
                Assert.Equal(0.65f * 0.5f, FlightScene.Float(volume, "_Density"), 3);
                Assert.Equal(new Vector4(17.5f, 30f, 17.5f, 0f), FlightScene.Property(volume, "_BoxSize"));
                Assert.Equal(1f, FlightScene.Property(volume, "_Up").y, 3);
            }
        }

        // Both shaders are cached for the life of the process, as in the game, where they are
        // loaded once; a test that needs a fresh start clears them here.
        private static void ForgetShaders()
        {
            // Sets both private static caches back to null through reflection.
            typeof(SmokeShaderLoader).GetField("_shader", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(SmokeVolume).GetField("_shader", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                // Unload(false) releases the bundles but leaves any assets already loaded from
                // them in place.
                bundle.Unload(false);
            }
        }

        private void WriteBundle(string file, params string[] assetNames)
        {
            File.WriteAllLines(_root + "GameData/RescueSmoke/PluginData/" + file, assetNames);
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            _log.Add(type + ": " + condition);
        }
    }
}
