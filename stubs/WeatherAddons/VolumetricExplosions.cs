// Stand-in for the VEFX add-on's wind source: Wind evaluates to a Breeze holding Current.
using System;

namespace VolumetricExplosions
{
    public class Breeze
    {
        public Vector3d wind;
    }

    public static class Sources
    {
        public static Vector3d Current;

        public static Func<Vector3d, double, Breeze> Wind = Evaluate;

        private static Breeze Evaluate(Vector3d position, double universalTime)
        {
            Breeze breeze = new Breeze();
            breeze.wind = Current;
            return breeze;
        }
    }
}
