// Stand-in for the Keystone weather add-on: reports the wind that Current holds while There is true.
namespace Keystone
{
    public static class Weather
    {
        public static Vector3d Current;

        public static bool There { get; set; }

        public static Vector3d Wind(CelestialBody body, Vector3d position, double universalTime)
        {
            return Current;
        }
    }
}
