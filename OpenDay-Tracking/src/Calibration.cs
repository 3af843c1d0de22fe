/*
 * Derives an HSV color range from pixels sampled around given image points, for later color
 * thresholding. The six bounds start at fixed defaults, and CalibraColori overwrites them once it
 * has samples. Hue gets a margin on both sides and is capped at 180. Saturation and value get a
 * margin below only, and their upper bounds are set to 255.
 */
using OpenCvSharp;

namespace OpenDay_Tracking
{
    public class Calibration
    {
        /// <summary>
        /// Default bounds. They stay in effect until a calibration collects at least one in-frame
        /// pixel.
        /// </summary>
        public int HMin { get; set; } = 0;
        public int HMax { get; set; } = 15;
        public int SMin { get; set; } = 0;
        public int SMax { get; set; } = 255;
        public int VMin { get; set; } = 215;
        public int VMax { get; set; } = 255;

        // Calibrazione stile Python: prende i pixel del quad e calcola min/max HSV
        public void CalibraColori(Mat hsvFrame, List<Point> points)
        {
            // All three lists get one entry per sampled pixel, so they always have the same length
            // and one count n serves for all of them.
            List<int> hList = new List<int>();
            List<int> sList = new List<int>();
            List<int> vList = new List<int>();

            // Campiona i pixel attorno ai 4 punti del quadrangolo
            int sample = 20; // raggio di campionamento attorno ai punti
            foreach (var p in points)
            {
                // Each point contributes a 41×41 square of pixels (offsets -20 to +20). Where
                // squares overlap, the shared pixels are counted again and weigh more in the
                // percentiles.
                for (int dy = -sample; dy <= sample; dy++)
                {
                    for (int dx = -sample; dx <= sample; dx++)
                    {
                        int px = p.X + dx;
                        int py = p.Y + dy;
                        // Pixels outside the frame are skipped, so points near the border
                        // contribute fewer samples.
                        if (px < 0 || px >= hsvFrame.Width || py < 0 || py >= hsvFrame.Height)
                            continue;
                        // Reads the pixel as three bytes in hue, saturation, value order, so
                        // hsvFrame is expected to be an 8-bit, 3-channel HSV image.
                        var hsvPixel = hsvFrame.At<Vec3b>(py, px);
                        hList.Add(hsvPixel.Item0);
                        sList.Add(hsvPixel.Item1);
                        vList.Add(hsvPixel.Item2);
                    }
                }
            }

            // Sorting each channel separately lets an index into the list act as a percentile for
            // that channel.
            hList.Sort(); sList.Sort(); vList.Sort();

            int n = hList.Count;
            // With no in-frame samples, the previous bounds are kept unchanged.
            if (n == 0) return;

            // Usa percentili 10%-90% per essere robusto agli outlier
            HMin = Math.Max(0, hList[n / 10] - 15);
            // Example: four fully in-frame points give n = 4·1681 = 6724. The low index is 672 and
            // the high index 6724·9/10 = 6051. If those hue samples are 5 and 12, the range
            // becomes HMin = max(0, -10) = 0 and HMax = 27.
            HMax = Math.Min(180, hList[n * 9 / 10] + 15);
            SMin = Math.Max(0, sList[n / 10] - 40);
            SMax = 255;
            VMin = Math.Max(0, vList[n / 10] - 40);
            VMax = 255;
        }
    }
}
