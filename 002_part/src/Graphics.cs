/*
 * OpenTK game window that turns variable-length update ticks into fixed 60 Hz steps for
 * subscribers of its UpdateFrame event, raises RenderFrame once per drawn frame and then clears
 * the colour and depth buffers. A Particles instance is created when the window loads and disposed
 * when it unloads.
 */
using System;
using OpenCvSharp;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
namespace OpenDay_Tracking
{
    public class Graphics : GameWindow
    {
        private double _timer = 0.0;
        private Particles? _particle;
        private int _raquetVbo;
        private const double TargetFps = 60.0;
        private const double FrameInterval = 1.0 / TargetFps;
        private double _accumulator = 0.0;

        public event EventHandler<FrameEventArgs> UpdateFrame;
        public event EventHandler<FrameEventArgs> RenderFrame;

        public Graphics(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
            : base(gameWindowSettings, nativeWindowSettings)
        {
        }
        
        protected override void OnUpdateFrame(FrameEventArgs args)
        {
            base.OnUpdateFrame(args);
            // Sincronizzazione a frequenza fissa
            _timer += args.Time;
            // Leftover time carries over between ticks; e.g. a 0.04 s tick fires two 1/60 s steps
            // and keeps about 0.0067 s for the next.
            _accumulator += args.Time;
            // Aggiorna fisica solo alla frequenza target
            while (_accumulator >= FrameInterval)
            {
                // Each step reports FrameInterval rather than the real elapsed time, so
                // subscribers see a constant step.
                UpdateFrame?.Invoke(this, new FrameEventArgs(FrameInterval));
                _accumulator -= FrameInterval;
            }
        }
        protected override void OnLoad()
        {
            base.OnLoad();
            _particle = new Particles();
        }
        protected override void OnRenderFrame(FrameEventArgs args)
        {
            base.OnRenderFrame(args);
            RenderFrame?.Invoke(this, args);
            // Rendering a massima velocità
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            
            
        }
        
        protected override void OnResize(ResizeEventArgs e)
        {
            base.OnResize(e);
            // Keeps the GL viewport matching the window's new size.
            GL.Viewport(0, 0, Size.X, Size.Y);
        }
        
        protected override void OnUnload()
        {
            base.OnUnload();
            GL.DeleteBuffer(_raquetVbo);
            // Created in OnLoad, so the null-forgiving operator holds once the window has loaded.
            _particle!.Dispose();
        }
    }
}   
