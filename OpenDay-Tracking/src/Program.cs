/*
 * Creates the tracker and game logic, opens the 3D window and starts the game before running it.
 * On each window update tick it triangulates a ball position and passes it to the game. The window
 * is disposed when Run returns.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using OpenCvSharp;
using OpenDay_Tracking;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;




namespace OpenDay_Tracking
{
    abstract class Program
    {
        static void Main()
        {
            Traker tracker = new Traker();
            GameLogic game = new GameLogic();

            using (var window = new Graphics())
            {
                game.Start();
                Controller.SetLedSimple(255, 0, 0);

                // This handler runs inside Graphics.OnUpdateFrame, before the Escape key check, so
                // it fires on every update tick until the window closes.
                window.UpdateFrame += (_, __) =>
                {
                    Point3d position = tracker.TriangulateBall();
                    game.Update(position);
                };

                window.Run(); // Inizia a girare l’UI finestra
            }
            
        }
    }
}
