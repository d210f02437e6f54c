// The start: plays the game's part on the stand-ins in stubs/. It builds a flight scene, loads
// ModuleRescueSmoke onto a part from a MODULE node, clicks its events and runs frames.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RescueSmoke.Example
{
    public static class Program
    {
        /// <summary>
        /// Every frame advances 0.05 s, so frame 20 prints an age of 1.0 s, frame 60 falls at 3 s
        /// and frame 120 at 6 s.
        /// </summary>
        private const float FrameSeconds = 0.05f;

        /// <summary>
        /// The bodies, camera and game settings are put in the globals before any Flight addon or
        /// the module is created, so those find them already set.
        /// </summary>
        public static void Main()
        {
            // The game's folder is the checkout, so that GameData/ is found.
            KSPUtil.ApplicationRootPath = FindRoot();

            // Floating origin as in the game: the part near the world origin, Kerbin's centre below it.
            CelestialBody kerbin = new GameObject("Kerbin").AddComponent<CelestialBody>();
            kerbin.bodyName = "Kerbin";
            kerbin.Radius = 600000.0;
            // Kerbin's centre lies one radius, 600000 m, below the origin, so its surface is at y
            // = 0 and the pod at y = 2 stands 2 m above it.
            kerbin.transform.position = new Vector3(0f, -600000f, 0f);
            FlightGlobals.currentMainBody = kerbin;

            CelestialBody sun = new GameObject("Sun").AddComponent<CelestialBody>();
            sun.bodyName = "Sun";
            sun.transform.position = new Vector3(4e9f, 1.2e10f, 0f);
            new GameObject("Planetarium").AddComponent<Planetarium>().Sun = sun;

            GameObject cameraObject = new GameObject("FlightCamera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.depthTextureMode = DepthTextureMode.Depth;
            camera.transform.position = new Vector3(40f, 5f, 0f);
            cameraObject.AddComponent<FlightCamera>().mainCamera = camera;

            HighLogic.CurrentGame = new Game();
            // CustomParams creates the node on its first call and returns that same instance
            // afterwards, so this 40 m is what RescueSmokeParams.Current reports.
            HighLogic.CurrentGame.Parameters.CustomParams<RescueSmokeParams>().height = 40f;

            // The game starts every Flight addon of a loaded plug-in when the scene opens.
            foreach (Type type in typeof(ModuleRescueSmoke).Assembly.GetTypes())
            {
                // Each class in the module's assembly marked as a Flight addon gets its own
                // GameObject named after the type; the once flag is ignored.
                KSPAddon addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
                if (addon != null && addon.startup == KSPAddon.Startup.Flight)
                {
                    new GameObject(type.Name).AddComponent(type);
                }
            }

            GameObject pod = new GameObject("Rescue pod");
            Part part = pod.AddComponent<Part>();
            part.transform.position = new Vector3(0f, 2f, 0f);
            pod.AddComponent<Vessel>().rootPart = part;
            FlightGlobals.ActiveVessel = pod.GetComponent<Vessel>();

            // AddValue stores values as invariant-culture text, so 1.2f becomes "1.2" on any
            // locale.
            ConfigNode node = new ConfigNode("MODULE");
            node.AddValue("name", "ModuleRescueSmoke");
            node.AddValue("footOffset", 1.2f);
            node.AddValue("topWidth", 12f);
            node.AddValue("fadeOut", 4f);
            node.AddValue("g", 0.5f);
            ModuleRescueSmoke module = pod.AddComponent<ModuleRescueSmoke>();
            module.part = part;
            module.Load(node);

            Click(module, "Light smoke");
            // The plume is found by name only after the click; had the event made no "RescueSmoke"
            // object, Find would give null and GetComponent would throw.
            SmokeVolume plume = GameObject.Find("RescueSmoke").GetComponent<SmokeVolume>();
            float age = 0f;
            // The loop ends only once the plume compares equal to null, that is after its
            // GameObject is destroyed at the end of a frame.
            for (int frame = 1; plume != null; frame++)
            {
                if (frame == 60)
                {
                    Console.WriteLine("-- the pod moves 10 m");
                    // The pod moves from (0, 2, 0) to (10, 2, 0) at 3 s; the prints that follow
                    // show whether the plume keeps up.
                    part.transform.position += new Vector3(10f, 0f, 0f);
                }
                if (frame == 120)
                {
                    Click(module, "Put out smoke");
                }
                Frames.Run(FrameSeconds);
                age += FrameSeconds;
                // Run may have destroyed the plume during this frame; its MeshRenderer would then
                // read as null and Print would throw.
                if (frame % 20 == 0 && plume != null)
                {
                    Print(plume, age);
                }
            }
            Console.WriteLine("plume destroyed after " + age.ToString("F1", CultureInfo.InvariantCulture) + " s");
        }

        // What a player's click on the part's menu does.
        private static void Click(PartModule module, string guiName)
        {
            Console.WriteLine("-- click \"" + guiName + "\"");
            // Only public methods are searched; every one whose KSPEvent guiName matches exactly
            // is invoked with no arguments, and an unmatched name does nothing. guiActive is not
            // checked.
            foreach (MethodInfo method in module.GetType().GetMethods())
            {
                KSPEvent kspEvent = (KSPEvent)Attribute.GetCustomAttribute(method, typeof(KSPEvent));
                if (kspEvent != null && kspEvent.guiName == guiName)
                {
                    method.Invoke(module, null);
                }
            }
        }

        private static void Print(SmokeVolume plume, float age)
        {
            Material material = plume.GetComponent<MeshRenderer>().sharedMaterial;
            Vector4 up = material.GetVector("_Up");
            Vector4 basePos = material.GetVector("_BasePos");
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "age {0:F1} s  growth {1:F2}  box {2}  axis ({3:F3}, {4:F3}, {5:F3})  following {6}  base ({7:F2}, {8:F2}, {9:F2})  _Density {10:F3}",
                age, plume.Age01, plume.BoxSize, up.x, up.y, up.z, plume.IsFollowing,
                basePos.x, basePos.y, basePos.z, material.GetFloat("_Density")));
        }

        private static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the binary's folder to the first ancestor holding GameData, falling back
            // to the current directory; the separator is always appended.
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "GameData")))
            {
                dir = dir.Parent;
            }
            return (dir != null ? dir.FullName : Directory.GetCurrentDirectory()) + Path.DirectorySeparatorChar;
        }
    }
}
