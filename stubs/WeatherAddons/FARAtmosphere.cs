// Stand-in for Ferram Aerospace Research's atmosphere API: reports the wind that Current holds.
using UnityEngine;

namespace FerramAerospaceResearch
{
    public static class FARAtmosphere
    {
        public static Vector3 Current;

        public static Vector3 GetWind(CelestialBody body, Part part, Vector3 position)
        {
            return Current;
        }
    }
}
