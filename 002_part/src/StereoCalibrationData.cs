/*
 * Holds intrinsic matrices and distortion coefficients for a left and right camera plus R and T,
 * each starting as an empty Mat.
 */
using OpenCvSharp;

namespace OpenDay_Tracking
{
    public class StereoCalibrationData
    {
        public Mat LeftCameraMatrix { get; set; } = new Mat();
        public Mat LeftDistCoeffs { get; set; } = new Mat();
        public Mat RightCameraMatrix { get; set; } = new Mat();
        public Mat RightDistCoeffs { get; set; } = new Mat();
        public Mat R { get; set; } = new Mat();
        public Mat T { get; set; } = new Mat();
    }
}
