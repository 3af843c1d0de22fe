/*
 * Drives a recorded ball through Traker into GameLogic from the UpdateFrame handler of a Graphics
 * window, and checks that closing the window ends Run after three frames.
 */
using OpenCvSharp;
using Xunit;

namespace OpenDay_Tracking.Tests;

public class ProgramTests
{
    // Joined as Program.Main joins them; the window is closed after three frames instead of by Escape.
    [Fact]
    public void WindowRunsTheTrackingIntoTheGameUntilClosed()
    {
        Environment.SetEnvironmentVariable("OPENDAY_CAMERA", TrakerTests.RecordBall(new Point3d(200, 150, 650)));
        Traker tracker = new Traker();
        GameLogic game = new GameLogic();
        int frames = 0;

        using (var window = new Graphics())
        {
            game.Start();
            window.UpdateFrame += (_, __) =>
            {
                game.Update(tracker.TriangulateBall());
                if (++frames == 3) window.Close();
            };
            window.Run();
        }

        Assert.Equal(3, frames);
        // Three updates near the same position count as one hit.
        Assert.Equal(1, game.Collisions);
        Environment.SetEnvironmentVariable("OPENDAY_CAMERA", null);
    }
}
