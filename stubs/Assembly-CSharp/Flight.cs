// Stand-in for the game's flight scene (Assembly-CSharp.dll): CelestialBody on a plain sphere,
// FlightGlobals, Vessel, Part, PartModule, Planetarium and FlightCamera. The scene is built by
// whoever plays the game's part (the example, the tests) by setting these members.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;

    public Vector3d position
    {
        get { return transform.position; }
    }

    /// <summary>
    /// Latitude and longitude in degrees on an unrotated sphere; longitude grows eastward.
    /// </summary>
    public void GetLatLonAlt(Vector3d worldPos, out double lat, out double lon, out double alt)
    {
        Vector3d r = worldPos - position;
        double distance = r.magnitude;
        lat = Math.Asin(r.y / distance) * 180.0 / Math.PI;
        lon = Math.Atan2(r.z, r.x) * 180.0 / Math.PI;
        alt = distance - Radius;
    }

    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double latRad = lat * Math.PI / 180.0;
        double lonRad = lon * Math.PI / 180.0;
        return new Vector3d(Math.Cos(latRad) * Math.Cos(lonRad), Math.Sin(latRad), Math.Cos(latRad) * Math.Sin(lonRad));
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return position + GetSurfaceNVector(lat, lon) * (Radius + alt);
    }
}

public static class FlightGlobals
{
    public static CelestialBody currentMainBody { get; set; }

    public static Vessel ActiveVessel { get; set; }

    public static Vector3d getUpAxis(CelestialBody body, Vector3d position)
    {
        return (position - body.position).normalized;
    }
}

public class Vessel : MonoBehaviour
{
    public Part rootPart;
}

public class Part : MonoBehaviour
{
}

public class PartModule : MonoBehaviour
{
    public Part part;

    /// <summary>
    /// As the game loads a MODULE node: the [KSPField] values, then OnLoad.
    /// </summary>
    public void Load(ConfigNode node)
    {
        ConfigNode.LoadFields(this, node, typeof(KSPField));
        OnLoad(node);
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch { get; private set; }

    public CelestialBody Sun;

    public static double GetUniversalTime()
    {
        return Time.time;
    }

    private void Awake()
    {
        fetch = this;
    }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; private set; }

    public Camera mainCamera;

    private void Awake()
    {
        fetch = this;
    }
}
