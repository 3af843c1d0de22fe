/*
 * Builds a two-frame PNG recording of the stereo camera from a known 3D point, then checks that
 * Traker triangulates it back and keeps that position when a frame has no ball or is too narrow.
 * It also checks that LoadFirmware sends a file to the camera as vendor control transfers, reading
 * the log that the LibUsbDotNet stub writes into the attached device's folder.
 */
using OpenCvSharp;
using Xunit;

// The settings (OPENDAY_CAMERA, LIBUSB_DEVICES, HCI_ADDRESS, PATH) are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenDay_Tracking.Tests;

public class TrakerTests
{
    // Writes a recording of the PS4 camera seeing a red ball at `ball` (mm, left camera's frame),
    // then a frame with no ball; returns OpenCV's name for it.
    internal static string RecordBall(Point3d ball)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var calibration = new StereoCalibrationData();
        using var rightRotation = new Mat();
        // ProjectPoints takes rotations as Rodrigues vectors, so R is converted; the left camera
        // stays at the origin with zero rotation and translation.
        Cv2.Rodrigues(calibration.R, rightRotation);
        using var zero = new Mat(3, 1, MatType.CV_64F, Scalar.All(0));
        using var frame = new Mat(808, 3448, MatType.CV_8UC3, Scalar.All(0));
        foreach (var (rotation, translation, camera, distortion, offset) in new[]
                 {
                     (zero, zero, calibration.LeftCameraMatrix, calibration.LeftDistCoeffs, 64),
                     (rightRotation, calibration.T, calibration.RightCameraMatrix, calibration.RightDistCoeffs, 1328),
                 })
        {
            using var pixel = new Mat();
            Cv2.ProjectPoints(InputArray.Create(new[] { new Point3f((float)ball.X, (float)ball.Y, (float)ball.Z) }),
                rotation, translation, camera, distortion, pixel);
            var p = pixel.At<Point2f>(0);
            // Each view is shifted right by its offset within the 3448-pixel-wide frame; Scalar(0,
            // 0, 255) is red in OpenCV's BGR order, and thickness -1 fills the disc.
            Cv2.Circle(frame, new Point(Math.Round(p.X) + offset, Math.Round(p.Y)), 15, new Scalar(0, 0, 255), -1);
        }
        Cv2.ImWrite(Path.Combine(folder, "f_000.png"), frame);
        Cv2.ImWrite(Path.Combine(folder, "f_001.png"), new Mat(808, 3448, MatType.CV_8UC3, Scalar.All(0)));
        // The pattern names the numbered files f_000.png and f_001.png as one image sequence.
        return Path.Combine(folder, "f_%03d.png");
    }

    [Fact]
    public void TriangulateBallFindsTheBallAndKeepsItWhenAFrameHasNone()
    {
        var ball = new Point3d(100, -50, 700);
        Environment.SetEnvironmentVariable("OPENDAY_CAMERA", RecordBall(ball));
        var tracker = new Traker();
        var calibration = new StereoCalibrationData(); // the camera matrices hold zeros where no value is set
        Assert.Equal((5, 5), (Cv2.CountNonZero(calibration.LeftCameraMatrix), Cv2.CountNonZero(calibration.RightCameraMatrix)));

        static double Length(Point3d p) => Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
        Point3d found = tracker.TriangulateBall();
        // The tolerance is 2 % of the ball's distance: for (100, -50, 700) that is about 0.02 ×
        // 709 ≈ 14 mm.
        Assert.True(Length(found - ball) < 0.02 * Length(ball), $"found {found}");
        Assert.Equal(found, Traker.PosizioneController);

        Assert.Equal(found, tracker.TriangulateBall()); // no ball

        string narrow = Directory.CreateTempSubdirectory().FullName;
        Cv2.ImWrite(Path.Combine(narrow, "f_000.png"), new Mat(808, 2000, MatType.CV_8UC3, Scalar.All(0)));
        Environment.SetEnvironmentVariable("OPENDAY_CAMERA", Path.Combine(narrow, "f_%03d.png"));
        Assert.Equal(found, new Traker().TriangulateBall()); // narrower frame: skipped
        Environment.SetEnvironmentVariable("OPENDAY_CAMERA", null);
    }

    [Fact]
    public void LoadFirmwareSendsTheFileInChunksThenReboots()
    {
        string devices = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("LIBUSB_DEVICES", devices);
        string firmware = Path.Combine(Path.GetTempPath(), $"firmware-{Guid.NewGuid()}.bin");
        byte[] data = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(firmware, data);

        Traker.LoadFirmware(firmware); // no device attached
        // With no device folder the call returns without creating anything.
        Assert.Empty(Directory.EnumerateFileSystemEntries(devices));

        string camera = Directory.CreateDirectory(Path.Combine(devices, "05a9_0580")).FullName;
        Traker.LoadFirmware(firmware);
        // The 1300 bytes go in chunks of 512, 512 and 276, each sent with its byte offset as the
        // value (0x0000, 0x0200 = 512, 0x0400 = 1024); request type 0x40 is a host-to-device
        // vendor request, which the stub logs.
        Assert.Equal(new[]
        {
            "40 00 0000 0014 " + UsbTests.Hex(data[..512]),
            "40 00 0200 0014 " + UsbTests.Hex(data[512..1024]),
            "40 00 0400 0014 " + UsbTests.Hex(data[1024..]),
            "40 00 2200 8018 5b",
        }, File.ReadAllLines(Path.Combine(camera, "control.log")));

        Directory.Delete(devices, true);
        File.Delete(firmware);
    }
}
