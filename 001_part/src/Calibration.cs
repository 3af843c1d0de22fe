/*
 * Learns an HSV range from sample pixels: CalibraColori reads each given point of an 8-bit
 * three-channel frame and keeps each channel's minimum and maximum.
 */
using OpenCvSharp;
using System.Collections.Generic;

namespace OpenDay_Tracking
{
    public class Calibration
    {
        public int HMin { get; set; } = 0;
        /// <summary>
        /// Until calibrated, the bounds span OpenCV's full 8-bit HSV range, with hue 0-179.
        /// </summary>
        public int HMax { get; set; } = 179;
        public int SMin { get; set; } = 0;
        public int SMax { get; set; } = 255;
        public int VMin { get; set; } = 0;
        public int VMax { get; set; } = 255;

        public void CalibraColori(Mat hsvFrame, List<Point> points)
        {
            // Every bound starts at the first point, so an empty list throws here; At takes row
            // then column, hence Y before X.
            int minH = hsvFrame.At<Vec3b>(points[0].Y, points[0].X)[0];
            int maxH = hsvFrame.At<Vec3b>(points[0].Y, points[0].X)[0];
            int minS = hsvFrame.At<Vec3b>(points[0].Y, points[0].X)[1];
            int maxS = hsvFrame.At<Vec3b>(points[0].Y, points[0].X)[1];
            int minV = hsvFrame.At<Vec3b>(points[0].Y, points[0].X)[2];
            int maxV = hsvFrame.At<Vec3b>(points[0].Y, points[0].X)[2];

            foreach (var pt in points)
            {
                var hsv = hsvFrame.At<Vec3b>(pt.Y, pt.X);
                if (hsv[0] < minH) minH = hsv[0];
                if (hsv[0] > maxH) maxH = hsv[0];
                if (hsv[1] < minS) minS = hsv[1];
                if (hsv[1] > maxS) maxS = hsv[1];
                if (hsv[2] < minV) minV = hsv[2];
                if (hsv[2] > maxV) maxV = hsv[2];
            }

            // Example: hues 20, 35 and 28 give HMin 20 and HMax 35.
            HMin = minH;
            HMax = maxH;
            SMin = minS;
            SMax = maxS;
            VMin = minV;
            VMax = maxV;
        }
    }
}
