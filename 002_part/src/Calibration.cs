/*
 * Learns an HSV colour range from sample pixels: CalibraColori mirrors the HSV frame horizontally,
 * reads each given point in the mirrored copy and widens six public bounds to cover it. The bounds
 * are reset on every call, so they reflect only the latest point list.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;

namespace OpenDay_Tracking
{
    public class Calibration
    {

        public int HMin { get; set; }
        public int HMax { get; set; }
        public int SMin { get; set; }
        public int SMax { get; set; }
        public int VMin { get; set; }
        public int VMax { get; set; }
        public void CalibraColori(Mat hsvFrame, List<Point> points)
        {
            // Crea una copia dell'immagine invertita
            Mat flippedHSVFrame = new Mat();
            // Points are looked up in the mirrored copy, so their coordinates must come from a
            // horizontally flipped view of the frame.
            Cv2.Flip(hsvFrame, flippedHSVFrame, FlipMode.Y);

            // Inizializza i limiti HSV
            HMin = 255;
            // Starting each minimum at 255 and each maximum at 0 lets the first point set both;
            // with an empty list the bounds stay inverted (min 255, max 0).
            HMax = 0;
            SMin = 255;
            SMax = 0;
            VMin = 255;
            VMax = 0;

            // Calcola i valori HSV minimi e massimi
            foreach (var point in points)
            {
                // At takes row then column, hence Y before X; e.g. two points with H 10 and 30
                // give HMin 10 and HMax 30.
                Vec3b hsvValue = flippedHSVFrame.At<Vec3b>(point.Y, point.X);

                HMin = Math.Min(HMin, hsvValue.Item0);
                HMax = Math.Max(HMax, hsvValue.Item0);
                SMin = Math.Min(SMin, hsvValue.Item1);
                SMax = Math.Max(SMax, hsvValue.Item1);
                VMin = Math.Min(VMin, hsvValue.Item2);
                VMax = Math.Max(VMax, hsvValue.Item2);
            }
        }
    }
}
