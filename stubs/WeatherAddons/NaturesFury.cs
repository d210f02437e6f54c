// Stand-in for Nature's Fury: a storm over StormBody blowing along DirWorld at KSPTornadoWeather's
// WindNow, with VortexProx the nearness of its vortex (a GameObject named "Nature's Fury - storm").
using UnityEngine;

namespace OceanWaves
{
    public static class TornadoBridge
    {
        public static CelestialBody StormBody;

        public static Vector3 DirWorld { get; set; }

        public static bool Active(CelestialBody body)
        {
            return body != null && body == StormBody;
        }
    }
}

public static class KSPTornadoWeather
{
    public static float WindNow;
    public static float VortexProx;

    public static bool Fresh { get; set; }
}
