// Stand-in for the NaturalWeather bridge: reports the wind that Current holds for any vessel.
namespace NaturalWeather
{
    public static class Bridge
    {
        public static Vector3d Current;

        public static Vector3d Wind(Vessel vessel)
        {
            return Current;
        }
    }
}
