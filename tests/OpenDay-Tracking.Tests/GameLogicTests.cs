/*
 * Checks GameLogic's hit count over a scripted run of ball positions, and that
 * Calibration.CalibraColori sets six HSV bounds from an image and a list of sample points.
 */
using OpenCvSharp;
using Xunit;

namespace OpenDay_Tracking.Tests;

public class GameLogicTests
{
    [Fact]
    public void UpdateCountsEachHitOnceAndRearmsInTheExitBand()
    {
        var game = new GameLogic();
        game.Start();

        game.Update(new Point3d(100, 50, 650)); // below the zone's height
        Assert.False(game.IsColliding);
        game.Update(new Point3d(100, 100, 650));
        // Two updates at the same point inside the zone add a single hit.
        game.Update(new Point3d(100, 100, 650));
        // A null position leaves IsColliding set and the count at one.
        game.Update(null);
        Assert.True(game.IsColliding);
        Assert.Equal(1, game.Collisions);

        // A far point clears IsColliding without counting, so the next entry into the zone is
        // counted again.
        game.Update(new Point3d(500, 0, 0));
        Assert.False(game.IsColliding);
        Assert.Equal(1, game.Collisions);

        game.Update(new Point3d(100, 100, 650));
        Assert.Equal(2, game.Collisions);
        game.Reset();
        Assert.Equal(0, game.Collisions);
    }

    [Fact]
    public void CalibraColoriSetsTheRangesFromTheSampledPixels()
    {
        using var hsv = new Mat(100, 100, MatType.CV_8UC3, new Scalar(170, 100, 30));
        var calibration = new Calibration();

        // An empty sample list gives the bounds asserted next for this image.
        calibration.CalibraColori(hsv, new List<Point>());
        Assert.Equal((0, 15, 0, 255, 215, 255), (calibration.HMin, calibration.HMax,
            calibration.SMin, calibration.SMax, calibration.VMin, calibration.VMax));

        calibration.CalibraColori(hsv, new List<Point> { new(0, 0), new(99, 99) }); // squares run off the edges
        Assert.Equal((155, 180, 60, 255, 0, 255), (calibration.HMin, calibration.HMax,
            calibration.SMin, calibration.SMax, calibration.VMin, calibration.VMax));
    }
}
