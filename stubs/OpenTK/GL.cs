// Stand-in for OpenTK 4's OpenTK.Graphics.OpenGL4 (not served by NuGet here): the OpenGL calls that
// OpenDay Tracking makes, handed on to Silk.NET.OpenGL. The enums hold OpenGL's own values.
using OpenTK.Mathematics;
using SilkGL = Silk.NET.OpenGL;

namespace OpenTK.Graphics.OpenGL4;

/// <summary>
/// Each enum here holds only the members listed, with OpenGL's own values, while OpenTK's enums of
/// these names hold many more; because the values match, casting to the Silk.NET enum of the same
/// role passes them through unchanged.
/// </summary>
public enum EnableCap { DepthTest = 0x0B71 }

public enum ShaderType { FragmentShader = 0x8B30, VertexShader = 0x8B31 }

public enum ShaderParameter { CompileStatus = 0x8B81 }

public enum GetProgramParameterName { LinkStatus = 0x8B82 }

public enum BufferTarget { ArrayBuffer = 0x8892, ElementArrayBuffer = 0x8893 }

public enum BufferUsageHint { StaticDraw = 0x88E4 }

public enum VertexAttribPointerType { Float = 0x1406 }

[Flags]
public enum ClearBufferMask { DepthBufferBit = 0x0100, ColorBufferBit = 0x4000 }

public enum PrimitiveType { Lines = 0x0001, Triangles = 0x0004 }

public enum DrawElementsType { UnsignedInt = 0x1405 }

public static class GL
{
    private static SilkGL.GL _gl = null!;

    /// <summary>
    /// Unlike OpenTK, whose bindings load through GL.LoadBindings, this stub has Load; every call
    /// goes through _gl, which stays null until Load runs, so any GL call made earlier throws
    /// NullReferenceException.
    /// </summary>
    internal static void Load(Func<string, IntPtr> getProcAddress) => _gl = SilkGL.GL.GetApi(getProcAddress);

    public static void ClearColor(float red, float green, float blue, float alpha) => _gl.ClearColor(red, green, blue, alpha);

    public static void Enable(EnableCap cap) => _gl.Enable((SilkGL.EnableCap)cap);

    public static void Clear(ClearBufferMask mask) => _gl.Clear((SilkGL.ClearBufferMask)mask);

    public static void Viewport(int x, int y, int width, int height) => _gl.Viewport(x, y, (uint)width, (uint)height);

    public static int CreateShader(ShaderType type) => (int)_gl.CreateShader((SilkGL.ShaderType)type);

    public static void ShaderSource(int shader, string source) => _gl.ShaderSource((uint)shader, source);

    public static void CompileShader(int shader) => _gl.CompileShader((uint)shader);

    public static void GetShader(int shader, ShaderParameter pname, out int result) =>
        _gl.GetShader((uint)shader, (SilkGL.ShaderParameterName)pname, out result);

    public static string GetShaderInfoLog(int shader) => _gl.GetShaderInfoLog((uint)shader);

    public static void DeleteShader(int shader) => _gl.DeleteShader((uint)shader);

    public static int CreateProgram() => (int)_gl.CreateProgram();

    public static void AttachShader(int program, int shader) => _gl.AttachShader((uint)program, (uint)shader);

    public static void LinkProgram(int program) => _gl.LinkProgram((uint)program);

    public static void GetProgram(int program, GetProgramParameterName pname, out int result) =>
        _gl.GetProgram((uint)program, (SilkGL.ProgramPropertyARB)pname, out result);

    public static string GetProgramInfoLog(int program) => _gl.GetProgramInfoLog((uint)program);

    public static void UseProgram(int program) => _gl.UseProgram((uint)program);

    public static void DeleteProgram(int program) => _gl.DeleteProgram((uint)program);

    public static int GetUniformLocation(int program, string name) => _gl.GetUniformLocation((uint)program, name);

    public static unsafe void UniformMatrix4(int location, bool transpose, ref Matrix4 matrix)
    {
        fixed (Matrix4* values = &matrix)
            _gl.UniformMatrix4(location, 1, transpose, (float*)values);
    }

    public static void Uniform4(int location, Vector4 value) => _gl.Uniform4(location, value.X, value.Y, value.Z, value.W);

    public static int GenVertexArray() => (int)_gl.GenVertexArray();

    public static void BindVertexArray(int array) => _gl.BindVertexArray((uint)array);

    public static void DeleteVertexArray(int array) => _gl.DeleteVertexArray((uint)array);

    public static int GenBuffer() => (int)_gl.GenBuffer();

    public static void BindBuffer(BufferTarget target, int buffer) => _gl.BindBuffer((SilkGL.BufferTargetARB)target, (uint)buffer);

    public static unsafe void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : unmanaged
    {
        fixed (T* values = data)
            _gl.BufferData((SilkGL.BufferTargetARB)target, (nuint)size, values, (SilkGL.BufferUsageARB)usage);
    }

    public static void DeleteBuffer(int buffer) => _gl.DeleteBuffer((uint)buffer);

    public static unsafe void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride, int offset) =>
        _gl.VertexAttribPointer((uint)index, size, (SilkGL.VertexAttribPointerType)type, normalized, (uint)stride, (void*)offset);

    public static void EnableVertexAttribArray(int index) => _gl.EnableVertexAttribArray((uint)index);

    public static void DrawArrays(PrimitiveType mode, int first, int count) => _gl.DrawArrays((SilkGL.PrimitiveType)mode, first, (uint)count);

    public static unsafe void DrawElements(PrimitiveType mode, int count, DrawElementsType type, int offset) =>
        _gl.DrawElements((SilkGL.PrimitiveType)mode, (uint)count, (SilkGL.DrawElementsType)type, (void*)offset);
}
