/*
 * Builds the whole flight scene a test runs in, and tears it down again. The constructor first
 * silences every weather add-on and routes Unity's log into Log. It then places Kerbin, the sun,
 * the flight camera, a Game and the addon, and adds the first part with its module as the active
 * vessel's root. Tests light plumes through Light and advance time with Run; Dispose destroys
 * everything made through Make or Light and clears the globals. All of this rewrites static state,
 * so the assembly attribute below keeps the tests from running side by side.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// The plug-in and the stand-ins hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RescueSmoke.Tests
{
    /// <summary>
    /// A flight scene built as the example builds it: Kerbin below the part, the sun overhead,
    /// the flight camera, a game with its difficulty settings, the addon and a part carrying
    /// ModuleRescueSmoke. Disposing it destroys all of that and leaves the weather add-ons quiet.
    /// </summary>
    internal sealed class FlightScene : IDisposable
    {
        /// <summary>
        /// The fixed step Run hands to Frames. Run rounds a duration to a whole number of these
        /// steps, so 0.75 s is 15 frames and 0.55 s is 11.
        /// </summary>
        public const float FrameSeconds = 0.05f;

        /// <summary>
        /// A reflection handle on the module's private _smoke field, which Held reads. It is looked
        /// up once for the whole process.
        /// </summary>
        private static readonly FieldInfo HeldField = typeof(ModuleRescueSmoke).GetField("_smoke", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Every GameObject made through Make or registered by Light, so that Dispose can destroy
        /// it.
        /// </summary>
        private readonly List<GameObject> _objects = new List<GameObject>();

        public readonly CelestialBody Kerbin;
        public readonly CelestialBody Sun;
        public readonly Camera Camera;
        public readonly RescueSmokeParams Params;
        public readonly RescueSmokeAddon Addon;
        public readonly Part Part;
        public readonly ModuleRescueSmoke Module;
        /// <summary>
        /// Each Unity log message as "Type: text". OnLog fills it from construction until Dispose
        /// unhooks the handler.
        /// </summary>
        public readonly List<string> Log = new List<string>();

        public FlightScene()
            : this(new ConfigNode("MODULE"))
        {
        }

        public FlightScene(ConfigNode moduleNode)
        {
            // Silenced first, so that wind left behind by an earlier test never reaches this
            // scene's plumes.
            Quiet();
            Application.logMessageReceived += OnLog;
            // This points the shader bundle lookup at the test output directory. ShaderTests
            // points it at its own root after building a scene.
            KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;

            Kerbin = Make("Kerbin").AddComponent<CelestialBody>();
            Kerbin.bodyName = "Kerbin";
            Kerbin.Radius = 600000.0;
            // Kerbin's centre sits 600 km straight below the origin, so with a 600 km radius the
            // origin lies on the surface and local up at the part is world +y.
            Kerbin.transform.position = new Vector3(0f, -600000f, 0f);
            FlightGlobals.currentMainBody = Kerbin;

            Sun = Make("Sun").AddComponent<CelestialBody>();
            // The sun sits far up the +y axis, so its direction from the part is straight up; this
            // is why the tests expect _SunDir.y to be 1 and full daylight.
            Sun.transform.position = new Vector3(0f, 1.5e10f, 0f);
            Make("Planetarium").AddComponent<Planetarium>().Sun = Sun;

            GameObject cameraObject = Make("FlightCamera");
            Camera = cameraObject.AddComponent<Camera>();
            // With depth on, plumes report _DepthAvailable 1; one test switches it off to see 0.
            Camera.depthTextureMode = DepthTextureMode.Depth;
            // 60 m to the side of the part, which is outside the default box, so the camera does
            // not start inside a plume.
            Camera.transform.position = new Vector3(60f, 5f, 0f);
            cameraObject.AddComponent<FlightCamera>().mainCamera = Camera;

            // A fresh Game is what gives RescueSmokeParams.Current. Tests edit Params to steer
            // height and lean, and set CurrentGame to null so that the module's own config applies
            // instead.
            HighLogic.CurrentGame = new Game();
            Params = RescueSmokeParams.Current;
            Addon = Make("RescueSmokeAddon").AddComponent<RescueSmokeAddon>();

            // The first part stands 2 m above the origin.
            Module = AddPart(new Vector3(0f, 2f, 0f), moduleNode);
            Part = Module.part;
            // The part is made the root of the active vessel; the wind bridge tests need an active
            // vessel, and clearing it silences that source.
            Vessel vessel = Part.gameObject.AddComponent<Vessel>();
            vessel.rootPart = Part;
            FlightGlobals.ActiveVessel = vessel;
        }

        /// <summary>
        /// Builds a ModuleRescueSmoke MODULE node from alternating key and value arguments. For
        /// example, Node("height", 40f) gives name = ModuleRescueSmoke and height = 40. The
        /// arguments must come in pairs, with each key a string.
        /// </summary>
        public static ConfigNode Node(params object[] nameValuePairs)
        {
            ConfigNode node = new ConfigNode("MODULE");
            node.AddValue("name", "ModuleRescueSmoke");
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                node.AddValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
            }
            return node;
        }

        public ModuleRescueSmoke AddPart(Vector3 position, ConfigNode moduleNode)
        {
            // Made through Make, so Dispose destroys every added part along with its module.
            GameObject pod = Make("pod");
            Part part = pod.AddComponent<Part>();
            part.transform.position = position;
            ModuleRescueSmoke module = pod.AddComponent<ModuleRescueSmoke>();
            // The link between module and part is set by hand, before Load reads the node.
            module.part = part;
            module.Load(moduleNode);
            return module;
        }

        public SmokeVolume Light(ModuleRescueSmoke module)
        {
            // If the module already holds a burning plume, LightSmoke leaves it in place, and Held
            // then returns that same plume.
            module.LightSmoke();
            SmokeVolume plume = Held(module);
            // The plume's object is registered so that Dispose destroys it even when no part or
            // addon does.
            _objects.Add(plume.gameObject);
            return plume;
        }

        /// <summary>
        /// A plume of its own, outside any module.
        /// </summary>
        public SmokeVolume NewPlume()
        {
            return Make("plume").AddComponent<SmokeVolume>();
        }

        public GameObject Make(string name)
        {
            GameObject go = new GameObject(name);
            _objects.Add(go);
            return go;
        }

        /// <summary>
        /// The plume the module holds, read as it is: a forgotten plume is null here, while a
        /// destroyed one that was never forgotten is still the same object.
        /// </summary>
        public static SmokeVolume Held(ModuleRescueSmoke module)
        {
            return (SmokeVolume)HeldField.GetValue(module);
        }

        public static Material MaterialOf(SmokeVolume plume)
        {
            // The shared material is where the plume's shader properties live; every Property and
            // Float read goes through it.
            return plume.GetComponent<MeshRenderer>().sharedMaterial;
        }

        public static Vector4 Property(SmokeVolume plume, string name)
        {
            return MaterialOf(plume).GetVector(name);
        }

        public static float Float(SmokeVolume plume, string name)
        {
            return MaterialOf(plume).GetFloat(name);
        }

        public static void Run(float seconds)
        {
            // Math.Round rounds half to even, so a duration of exactly half a frame or less runs
            // no frames at all. For example, 0.6 s runs 12 frames.
            int frames = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++)
            {
                Frames.Run(FrameSeconds);
            }
        }

        /// <summary>
        /// Every stand-in add-on installed but silent.
        /// </summary>
        public static void Quiet()
        {
            // Each value goes back to its idle form: sources off, zero vectors, no storm body and
            // no fresh tornado reading. With all of them idle, WindSampler answers with its
            // default wind.
            WindUnifier.WindCore.Active = false;
            WindUnifier.WindCore.Wind = Vector3.zero;
            WindUnifier.WindCore.Visual = Vector3.zero;
            Keystone.Weather.There = false;
            Keystone.Weather.Current = new Vector3d(0, 0, 0);
            FerramAerospaceResearch.FARAtmosphere.Current = Vector3.zero;
            KerbalWeatherProject.climate_api.East = 0;
            KerbalWeatherProject.climate_api.North = 0;
            KerbalWeatherProject.climate_api.Up = 0;
            NaturalWeather.Bridge.Current = new Vector3d(0, 0, 0);
            OceanWaves.TornadoBridge.StormBody = null;
            OceanWaves.TornadoBridge.DirWorld = Vector3.zero;
            KSPTornadoWeather.WindNow = 0f;
            KSPTornadoWeather.VortexProx = 0f;
            KSPTornadoWeather.Fresh = false;
            VolumetricExplosions.Sources.Current = new Vector3d(0, 0, 0);
        }

        public void Dispose()
        {
            foreach (GameObject go in _objects)
            {
                UnityEngine.Object.Destroy(go);
            }
            // The globals are cleared before the last frame runs, so anything that updates during
            // it sees no body, no vessel and no game.
            FlightGlobals.currentMainBody = null;
            FlightGlobals.ActiveVessel = null;
            HighLogic.CurrentGame = null;
            // A long last frame also outlasts WindSampler's 0.5 s cache.
            Frames.Run(1f);
            // The handler is unhooked only after the last frame, so messages logged during
            // teardown still reach Log. Quiet then resets the add-ons for the next test.
            Application.logMessageReceived -= OnLog;
            Quiet();
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            Log.Add(type + ": " + condition);
        }
    }

    /// <summary>
    /// Runs once, when the test assembly loads, before any test.
    /// </summary>
    internal static class InstalledAddons
    {
        // As the game lists the plug-ins it loaded, before any wind is sampled.
        [ModuleInitializer]
        internal static void List()
        {
            // Adds the assembly that defines WindUnifier.WindCore to
            // AssemblyLoader.loadedAssemblies, so that any lookup of loaded plug-ins finds it.
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(WindUnifier.WindCore).Assembly));
        }
    }
}
