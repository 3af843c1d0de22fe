/*
 * Finds a coloured ball in a stereo camera feed and computes its 3D position. The constructor
 * first uploads firmware over USB with LoadFirmware. It then opens either the live camera at index
 * 2 or a recording named by an environment variable. Each TriangulateBall call reads one wide
 * frame, and ReadStereoFrame splits it into two views. DetectBall finds the ball in each view, and
 * the pair is undistorted and triangulated. The result goes into the static PosizioneController,
 * which every failure path returns unchanged, so callers get the last good position.
 */
using System.Runtime.InteropServices;
using OpenTK.Mathematics;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using OpenCvSharp;

namespace OpenDay_Tracking;

public class Traker
{
    private readonly VideoCapture _camStereo;
    private readonly StereoCalibrationData _stereoCalibration;
    private readonly Calibration _calibration;
    /// <summary>
    /// Shared by all instances; it holds the last successfully triangulated position and starts at
    /// the origin.
    /// </summary>
    public static Point3d PosizioneController;
    private Point2d? _leftPoint;
    private Point2d? _rightPoint;

    private const int VID = 0x05A9;
    private const int PID_UNINIT = 0x0580;
    private const int PID_V1     = 0x058A;

    public Traker()
    {
        // Runs before the camera is opened; if no uninitialized device is found, LoadFirmware only
        // prints a message and construction continues.
        LoadFirmware(@"/home/jdoe/Firmware_V2.bin");
        _stereoCalibration = new StereoCalibrationData();
        // OPENDAY_CAMERA: a recording of the camera's frames, in place of the device
        string? recording = Environment.GetEnvironmentVariable("OPENDAY_CAMERA");
        _camStereo = recording == null ? new VideoCapture(2, VideoCaptureAPIs.ANY) : new VideoCapture(recording);
        if (!_camStereo.IsOpened())
        {
            Console.WriteLine("Errore eh! Non ho potuto aprire la PS4 Camera. coglione.");
            return;
        }
        // Capture properties are set only on the live device; a recording keeps its own frame
        // size, which ReadStereoFrame still requires to be at least 3448 by 800.
        if (recording == null)
        {
            _camStereo.FrameWidth = 3448;
            _camStereo.FrameHeight = 808;
            _camStereo.AutoExposure = 0.25;
            _camStereo.Exposure = -30;
            _camStereo.Gain = 0;
        }
        _calibration = new Calibration();
        
    }
    
    /// <summary>
    /// Thresholds the frame in HSV with the calibration's bounds and cleans the mask. Among the
    /// external contours it picks the largest, and returns the centre of that contour's minimum
    /// enclosing circle in pixel coordinates, or null when nothing qualifies.
    /// </summary>
    private Point2d? DetectBall(Mat frame)
    {
        using var hsv = new Mat();
        using var mask = new Mat();

        Cv2.CvtColor(frame, hsv, ColorConversionCodes.BGR2HSV);

        var lower = new Scalar(
            _calibration.HMin, _calibration.SMin, _calibration.VMin
            );
        var upper = new Scalar(
            _calibration.HMax, _calibration.SMax, _calibration.VMax
        );

        Cv2.InRange(hsv, lower, upper, mask);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
        // Eroding then dilating with the same 5x5 ellipse removes specks smaller than the kernel
        // while roughly restoring the size of larger blobs.
        Cv2.Erode(mask, mask, kernel);
        Cv2.Dilate(mask, mask, kernel);
        Cv2.FindContours(mask, out var contours, out _,
            RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        if (contours.Length == 0) return null;

        double maxArea = 0;
        Point2f bestCenter = new Point2f();

        foreach (var contour in contours)
        {
            double area = Cv2.ContourArea(contour);
            // A contour must be both the largest so far and over 100 in area; e.g. areas 80, 150,
            // 120 select 150, and if every area is 100 or less maxArea stays 0 and null is
            // returned.
            if (!(area > maxArea) || !(area > 100)) continue;
            maxArea = area;
            
            Cv2.MinEnclosingCircle(contour, out bestCenter, out _);
        }
        
        if (maxArea > 0) return new Point2d(bestCenter.X, bestCenter.Y);
        return null;
    }
    /// <summary>
    /// Returns a new position only when both views contain the ball and triangulation yields a
    /// finite point; otherwise it returns the previous PosizioneController.
    /// </summary>
    public Point3d TriangulateBall()
    {
        // Lettura frame (ne prendo 2 vedendo che è una Stereo...)
        ReadStereoFrame(_camStereo, out var frameL, out var frameR);
        if (frameL == null || frameR == null) return PosizioneController;
        
        using (frameL)
        using (frameR)
        {
            _leftPoint = DetectBall(frameL);
            _rightPoint = DetectBall(frameR);
            if (!_leftPoint.HasValue || !_rightPoint.HasValue) return PosizioneController;
            
            using var undLeft = new Mat();
            using var undRight = new Mat();
            // No new projection matrix is passed, so the outputs are normalized image coordinates,
            // which is why the projection matrices below contain no intrinsics.
            Cv2.UndistortPoints(InputArray.Create(new[] { new Point2f((float)_leftPoint.Value.X, (float)_leftPoint.Value.Y) }), undLeft,
                _stereoCalibration.LeftCameraMatrix,
                _stereoCalibration.LeftDistCoeffs);
            Cv2.UndistortPoints(InputArray.Create(new[] { new Point2f((float)_rightPoint.Value.X, (float)_rightPoint.Value.Y) }), undRight,
                _stereoCalibration.RightCameraMatrix,
                _stereoCalibration.RightDistCoeffs);
            var ptLUnd = undLeft.At<Point2f>(0);
            var ptRUnd = undRight.At<Point2f>(0);

            // The left camera is the reference frame, with projection [I | 0].
            using var projL = new Mat(3, 4, MatType.CV_64F, Scalar.All(0));
            projL.Set(0, 0, 1.0); projL.Set(1, 1, 1.0); projL.Set(2, 2, 1.0);

            // The right camera is [R | T] from the stereo calibration, so the result is in
            // left-camera coordinates, in the units of T.
            using var projR = new Mat(3, 4, MatType.CV_64F);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    projR.Set(i, j, _stereoCalibration.R.At<double>(i, j));
                projR.Set(i, 3, _stereoCalibration.T.At<double>(i, 0));
            }

            using var points4d = new Mat();
            Cv2.TriangulatePoints(projL, projR,
                InputArray.Create(new[] { ptLUnd }),
                InputArray.Create(new[] { ptRUnd }),
                points4d);

            double x = points4d.At<float>(0, 0);
            double y = points4d.At<float>(1, 0);
            double z = points4d.At<float>(2, 0);
            double w = points4d.At<float>(3, 0);

            // A w near zero means a point at infinity, for example from nearly parallel rays; the
            // previous position is kept instead of dividing.
            if (Math.Abs(w) < 1e-6)
                return PosizioneController;

            PosizioneController = new Point3d(x / w, y / w, z / w);
            return PosizioneController;
        }
    }
    /// <summary>
    /// Splits one wide frame into two views, or sets both outputs to null when the read fails or
    /// the frame is too small; the caller owns and disposes the returned Mats.
    /// </summary>
    private static void ReadStereoFrame(VideoCapture camStereo, out Mat? frame1, out Mat? frame2)
    {
        using var rawFrame = new Mat();
        if (!camStereo.Read(rawFrame) || rawFrame.Empty())
        {
            frame1 = null;
            frame2 = null;
            return;
        }

        if (rawFrame.Height < 800 || rawFrame.Width < 3448)
        {
            frame1 = null;
            frame2 = null;
            return;
        }

        // Two 1264 by 800 regions: the first spans columns 64 to 1327 and the second columns 1328
        // to 2591, both starting at the top row.
        var frame1Rect = new Rect(64, 0, 1264, 800);
        var frame2Rect = new Rect(1328, 0, 1264, 800);

        // Clone copies the pixels out, because the region headers share rawFrame's buffer, which
        // is disposed when the method returns.
        frame1 = new Mat(rawFrame, frame1Rect).Clone();
        frame2 = new Mat(rawFrame, frame2Rect).Clone();
    }
    
    /// <summary>
    /// Uploads the file to the camera in its uninitialized state, as vendor control transfers
    /// carrying a running address, then sends one final command. Every outcome is reported on the
    /// console rather than thrown, and the device is closed in all cases.
    /// </summary>
    public static void LoadFirmware(string firmwarePath)
    {
        UsbDevice? device = UsbDevice.OpenUsbDevice(new UsbDeviceFinder(VID, PID_UNINIT));
        if (device == null)
        {
            Console.WriteLine("PS4 camera not found (uninitialized device missing)");
            return;
        }

        try
        {
            if (device is IUsbDevice usbDev)
            {
                usbDev.SetConfiguration(1);
            }

            ushort wValue = 0;
            ushort wIndex = 0x0014;

            byte[] firmwareData = File.ReadAllBytes(firmwarePath);
            const int chunkSize = 0x200; // 512 bytes
            // The last chunk may be short: a 1300-byte file sends 512, 512, then 276 bytes.
            for (int offset = 0; offset < firmwareData.Length; offset += chunkSize)
            {
                int length = Math.Min(chunkSize, firmwareData.Length - offset);
                byte[] chunk = new byte[length];
                Array.Copy(firmwareData, offset, chunk, 0, length);

                UsbSetupPacket setup = new UsbSetupPacket(
                    0x40,                    // RequestType: Vendor, Host->Device, Device
                    0,                   // Request: vendor request (typ. 0 per upload firmware)
                    wValue,                  // Value: indirizzo basso
                    wIndex,                  // Index: indirizzo alto
                    (short)length);          // Length: dimensione chunk

                bool ok = device.ControlTransfer(ref setup, chunk, length, out int transferred);
                // Any failed or short transfer abandons the upload without sending the final
                // command; the finally block still closes the device.
                if (!ok || transferred != length)
                {
                    Console.WriteLine($"Failed to send chunk at offset {offset}: sent {transferred}/{length}");
                    return;
                }

                // wValue is a ushort, so after 128 chunks 65024 + 512 wraps to 0 and the carry
                // moves wIndex from 0x14 to 0x15.
                wValue += chunkSize;
                if (wValue == 0)
                {
                    wIndex++;
                }
            }

            Console.WriteLine($"Firmware uploaded successfully ({firmwareData.Length} bytes)");

            // An exception from this last transfer is reported as success, since the device may
            // disconnect as it resets.
            try
            {
                ushort rebootValue = 0x2200;
                ushort rebootIndex = 0x8018;
                UsbSetupPacket rebootCmd = new UsbSetupPacket(0x40, 0, rebootValue, rebootIndex, 1);
                device.ControlTransfer(ref rebootCmd, new byte[] { 0x5B }, 1, out _);
                Console.WriteLine("Reboot command sent (normal return)");
            }
            catch
            {
                Console.WriteLine("PS4 camera firmware uploaded and device reset (device disconnected)");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
        }
        finally
        {
            device?.Close();
        }
    }
}
