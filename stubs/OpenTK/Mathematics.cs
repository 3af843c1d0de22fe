// Stand-in for OpenTK 4 (not served by NuGet here): OpenTK.Mathematics with only the members that
// OpenDay Tracking calls. Matrix4 keeps OpenTK's layout: 16 floats, row vectors, translation in the
// last row, the layout of System.Numerics.Matrix4x4, which it wraps.
using System.Runtime.InteropServices;
using Num = System.Numerics;

namespace OpenTK.Mathematics;

public record struct Vector2i(int X, int Y);

[StructLayout(LayoutKind.Sequential)]
public struct Vector3
{
    public static readonly int SizeInBytes = Marshal.SizeOf<Vector3>();
    public static readonly Vector3 UnitY = new(0, 1, 0);

    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    internal Num.Vector3 ToNumerics() => new(X, Y, Z);
}

[StructLayout(LayoutKind.Sequential)]
public struct Vector4
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vector4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct Matrix4
{
    public static readonly Matrix4 Identity = new(Num.Matrix4x4.Identity);

    internal Num.Matrix4x4 Values;

    private Matrix4(Num.Matrix4x4 values) => Values = values;

    public static Matrix4 CreateTranslation(Vector3 translation) =>
        new(Num.Matrix4x4.CreateTranslation(translation.ToNumerics()));

    // OpenGL's perspective: depth from near to far goes to -1..1.
    public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float depthNear, float depthFar)
    {
        float f = 1.0f / MathF.Tan(fovy / 2);
        float depth = depthFar - depthNear;
        return new(new Num.Matrix4x4(
            f / aspect, 0, 0, 0,
            0, f, 0, 0,
            0, 0, -(depthFar + depthNear) / depth, -1,
            0, 0, -2 * depthFar * depthNear / depth, 0));
    }

    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up) =>
        new(Num.Matrix4x4.CreateLookAt(eye.ToNumerics(), target.ToNumerics(), up.ToNumerics()));
}

public static class MathHelper
{
    public static float DegreesToRadians(float degrees) => degrees * MathF.PI / 180;
}
