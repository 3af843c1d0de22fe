/*
 * An OpenTK window that re-raises its update and render callbacks as its own events, after the
 * base handlers run; rendering then presents with SwapBuffers, and resizing fits the GL viewport
 * to the window.
 */
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.Common;
using OpenTK.Mathematics;
using OpenTK.Graphics.OpenGL;
using System;

namespace OpenDay_Tracking
{
    public class Graphics : GameWindow
    {
        /// <summary>
        /// The new keyword hides the base events, so only subscribers holding a Graphics reference
        /// receive these.
        /// </summary>
        public new event EventHandler<FrameEventArgs> UpdateFrame;
        public new event EventHandler<FrameEventArgs> RenderFrame;

        public Graphics(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
            : base(gameWindowSettings, nativeWindowSettings)
        {
        }

        protected override void OnUpdateFrame(FrameEventArgs args)
        {
            base.OnUpdateFrame(args);
            UpdateFrame?.Invoke(this, args);
        }

        protected override void OnLoad()
        {
            base.OnLoad();
        }

        protected override void OnRenderFrame(FrameEventArgs args)
        {
            base.OnRenderFrame(args);
            RenderFrame?.Invoke(this, args);
            SwapBuffers();
        }

        protected override void OnResize(ResizeEventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(0, 0, e.Width, e.Height);
        }

        protected override void OnUnload()
        {
            base.OnUnload();
        }
    }
}
