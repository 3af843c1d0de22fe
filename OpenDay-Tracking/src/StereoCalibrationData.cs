/*
 * Holds a fixed stereo calibration for a left and right camera as OpenCV matrices, filled with
 * hard-coded values in the constructor. Each camera has a 3x3 intrinsic matrix and five distortion
 * coefficients. R and T give the rotation and translation between the two cameras.
 */
using OpenCvSharp;
namespace OpenDay_Tracking
{
    public class StereoCalibrationData
    {
        public Mat LeftCameraMatrix { get; set; }
        public Mat LeftDistCoeffs { get; set; }

        public Mat RightCameraMatrix { get; set; }
        public Mat RightDistCoeffs { get; set; }

        public Mat R { get; set; }
        public Mat T { get; set; }

        public StereoCalibrationData()
        {
            // The matrix starts zero-filled, so skew and other unused entries stay zero. Only fx
            // (0,0), fy (1,1), cx (0,2), cy (1,2) and the homogeneous 1 at (2,2) are written.
            LeftCameraMatrix = new Mat(3, 3, MatType.CV_64F, Scalar.All(0));
            LeftCameraMatrix.Set(0, 0, 889.580367814549);
            LeftCameraMatrix.Set(1, 1, 867.851812240414);
            LeftCameraMatrix.Set(0, 2, 611.15120673804);
            LeftCameraMatrix.Set(1, 2, 398.708424098304);
            LeftCameraMatrix.Set(2, 2, 1.0);

            // Created without an initial fill, so all five entries are set below, in OpenCV's k1,
            // k2, p1, p2, k3 order.
            LeftDistCoeffs = new Mat(1, 5, MatType.CV_64F);
            LeftDistCoeffs.Set(0, 0, 0.041590367931);
            LeftDistCoeffs.Set(0, 1, -0.153544367832);
            LeftDistCoeffs.Set(0, 2, 0.002556938793);
            LeftDistCoeffs.Set(0, 3, 0.00328156419);
            LeftDistCoeffs.Set(0, 4, 0.193620512655);

            RightCameraMatrix = new Mat(3, 3, MatType.CV_64F, Scalar.All(0));
            RightCameraMatrix.Set(0, 0, 874.813389220954);
            RightCameraMatrix.Set(1, 1, 854.510726032717);
            RightCameraMatrix.Set(0, 2, 638.051886147215);
            RightCameraMatrix.Set(1, 2, 414.13337794765);
            RightCameraMatrix.Set(2, 2, 1.0);

            RightDistCoeffs = new Mat(1, 5, MatType.CV_64F);
            RightDistCoeffs.Set(0, 0, 0.014242230091);
            RightDistCoeffs.Set(0, 1, -0.042427009256);
            RightDistCoeffs.Set(0, 2, 0.000734599568);
            RightDistCoeffs.Set(0, 3, 0.001406634792);
            RightDistCoeffs.Set(0, 4, 0.036291001054);

            // Matrice di rotazione stereo
            R = new Mat(3, 3, MatType.CV_64F);
            // R has no initial fill, so all nine entries are written explicitly.
            R.Set(0, 0, 0.999992945187);
            R.Set(0, 1, -0.000875113612);
            R.Set(0, 2, -0.003652910181);

            R.Set(1, 0, 0.000890725952);
            R.Set(1, 1, 0.999990467544);
            R.Set(1, 2, 0.004274509148);

            R.Set(2, 0, 0.003649134679);
            R.Set(2, 1, -0.004277732734);
            R.Set(2, 2, 0.999984192284);

            // Vettore di traslazione stereo
            T = new Mat(3, 1, MatType.CV_64F);
            // T is a 3x1 column vector, so each of its three rows is set.
            T.Set(0, 0, 81.107443104059);
            T.Set(1, 0, 0.306116303978);
            T.Set(2, 0, -5.408690619018);
        }
    }
}
