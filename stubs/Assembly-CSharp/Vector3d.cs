// Stand-in for the game's double-precision vector, Vector3d (Assembly-CSharp.dll), with the game's
// conversions to and from UnityEngine.Vector3.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double sqrMagnitude
    {
        get { return x * x + y * y + z * z; }
    }

    public double magnitude
    {
        get { return Math.Sqrt(sqrMagnitude); }
    }

    public Vector3d normalized
    {
        get
        {
            double length = magnitude;
            return length > 0.0 ? this * (1.0 / length) : new Vector3d(0.0, 0.0, 0.0);
        }
    }

    public static Vector3d operator +(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Vector3d operator *(Vector3d a, double d)
    {
        return new Vector3d(a.x * d, a.y * d, a.z * d);
    }

    public static implicit operator Vector3(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static implicit operator Vector3d(Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }
}
