// Stand-in for Kerbal Weather Project's climate API: reports the east, north and up wind that its
// static fields hold, wherever it is asked. Its two-argument weather_api is not stood in for.
namespace KerbalWeatherProject
{
    public static class climate_api
    {
        public static double East;
        public static double North;
        public static double Up;

        public static double uwind(double lat, double lon, double alt, double ut)
        {
            return East;
        }

        public static double vwind(double lat, double lon, double alt, double ut)
        {
            return North;
        }

        public static double zwind(double lat, double lon, double alt, double ut)
        {
            return Up;
        }
    }
}
