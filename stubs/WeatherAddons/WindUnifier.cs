// Stand-in for the Wind Unifier add-on's WindCore: reports the winds that its static fields hold,
// and is quiet (zero, not Active) until they are set.
using UnityEngine;

namespace WindUnifier
{
    public static class WindCore
    {
        public static bool Active;

        // The simulated wind, and the one shown to the eye.
        public static Vector3 Wind;
        public static Vector3 Visual;

        public static Vector3 UnifiedWind(CelestialBody body, Part part, Vector3 position)
        {
            return Wind;
        }

        public static Vector3 VisualWind(CelestialBody body, Part part, Vector3 position)
        {
            return Visual;
        }
    }
}
