// Stand-in for OpenTK 4's windowing (not served by NuGet here), with only the members that OpenDay
// Tracking calls: a real window with an OpenGL 3.3 core context, through GLFW from Debian's libglfw3.
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace OpenTK.Windowing.Common
{
    /// <summary>
    /// Empty here, unlike OpenTK's FrameEventArgs, which carries the elapsed Time of the frame.
    /// </summary>
    public readonly struct FrameEventArgs
    {
    }

    public readonly record struct ResizeEventArgs(Vector2i Size);
}

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    public enum Keys
    {
        Escape = 256,
    }

    public class KeyboardState
    {
        private readonly IntPtr _window;

        internal KeyboardState(IntPtr window) => _window = window;

        /// <summary>
        /// Asks GLFW for the key's state at each call, where OpenTK's KeyboardState is a snapshot
        /// refreshed once per frame.
        /// </summary>
        public bool IsKeyDown(Keys key) => Glfw.glfwGetKey(_window, (int)key) == Glfw.Press;
    }

    internal static class Glfw
    {
        private const string Library = "libglfw.so.3";

        public const int Press = 1;
        public const int ContextVersionMajor = 0x22002;
        public const int ContextVersionMinor = 0x22003;
        public const int OpenGlProfile = 0x22008;
        public const int OpenGlCoreProfile = 0x32001;

        [DllImport(Library)] public static extern int glfwInit();
        [DllImport(Library)] public static extern void glfwTerminate();
        [DllImport(Library)] public static extern void glfwWindowHint(int hint, int value);
        [DllImport(Library)] public static extern IntPtr glfwCreateWindow(int width, int height, string title, IntPtr monitor, IntPtr share);
        [DllImport(Library)] public static extern void glfwDestroyWindow(IntPtr window);
        [DllImport(Library)] public static extern void glfwMakeContextCurrent(IntPtr window);
        [DllImport(Library)] public static extern void glfwSwapInterval(int interval);
        [DllImport(Library)] public static extern IntPtr glfwGetProcAddress(string name);
        [DllImport(Library)] public static extern int glfwWindowShouldClose(IntPtr window);
        [DllImport(Library)] public static extern void glfwSetWindowShouldClose(IntPtr window, int value);
        [DllImport(Library)] public static extern void glfwPollEvents();
        [DllImport(Library)] public static extern void glfwSwapBuffers(IntPtr window);
        [DllImport(Library)] public static extern void glfwGetFramebufferSize(IntPtr window, out int width, out int height);
        [DllImport(Library)] public static extern int glfwGetKey(IntPtr window, int key);
    }
}

namespace OpenTK.Windowing.Desktop
{
    public class GameWindowSettings
    {
        public static GameWindowSettings Default => new();
    }

    public class NativeWindowSettings
    {
        public string Title { get; set; } = "";
    }

    public class GameWindow : IDisposable
    {
        private readonly IntPtr _window;

        /// <summary>
        /// Only the title is used: the window is always 800 by 600 and GameWindowSettings is
        /// ignored, where OpenTK takes the size from NativeWindowSettings.
        /// </summary>
        public GameWindow(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
        {
            if (Glfw.glfwInit() == 0)
                throw new InvalidOperationException("GLFW could not start: is there a display?");
            Glfw.glfwWindowHint(Glfw.ContextVersionMajor, 3);
            Glfw.glfwWindowHint(Glfw.ContextVersionMinor, 3);
            Glfw.glfwWindowHint(Glfw.OpenGlProfile, Glfw.OpenGlCoreProfile);
            _window = Glfw.glfwCreateWindow(800, 600, nativeWindowSettings.Title, IntPtr.Zero, IntPtr.Zero);
            if (_window == IntPtr.Zero)
            {
                Glfw.glfwTerminate();
                throw new InvalidOperationException("GLFW could not open a window with OpenGL 3.3");
            }
            Glfw.glfwMakeContextCurrent(_window);
            Glfw.glfwSwapInterval(1);
            GL.Load(Glfw.glfwGetProcAddress);
            KeyboardState = new KeyboardState(_window);
        }

        public Vector2i Size
        {
            get
            {
                // This is the framebuffer size in pixels, which OpenTK reports separately as
                // FramebufferSize.
                Glfw.glfwGetFramebufferSize(_window, out int width, out int height);
                return new Vector2i(width, height);
            }
        }

        public KeyboardState KeyboardState { get; }

        public void Run()
        {
            OnLoad();
            var size = Size;
            while (Glfw.glfwWindowShouldClose(_window) == 0)
            {
                Glfw.glfwPollEvents();
                var now = Size;
                if (now != size)
                {
                    size = now;
                    OnResize(new ResizeEventArgs(size));
                }
                OnUpdateFrame(new FrameEventArgs());
                OnRenderFrame(new FrameEventArgs());
            }
            OnUnload();
        }

        public void Close() => Glfw.glfwSetWindowShouldClose(_window, 1);

        public void SwapBuffers() => Glfw.glfwSwapBuffers(_window);

        public void Dispose()
        {
            Glfw.glfwDestroyWindow(_window);
            Glfw.glfwTerminate();
        }

        protected virtual void OnLoad()
        {
        }

        protected virtual void OnUpdateFrame(FrameEventArgs args)
        {
        }

        protected virtual void OnRenderFrame(FrameEventArgs args)
        {
        }

        protected virtual void OnResize(ResizeEventArgs e)
        {
        }

        protected virtual void OnUnload()
        {
        }
    }
}
