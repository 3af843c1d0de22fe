/*
 * Holds a shared static controller position, a triangulation method, and a wrapper that passes a
 * firmware path to the native PS Move library.
 */
using OpenCvSharp;
using System.Numerics;
using System;
using System.Runtime.InteropServices;

namespace OpenDay_Tracking
{
    // OpenCV-based stereo vision tracking system
   
    public class Traker
    {
        public static Point3d PosizioneController = new Point3d(0,0,0);
        
        public Point3d TriangulateBall()
        {

            return new Point3d(0,0,0);
        }


        // Native firmware loading interface
        [DllImport("psmoveapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_load_firmware(IntPtr gum_path);

        public static void LoadFirmware(string firmwarePath)
        {
            // The path is copied to an ANSI unmanaged string, which is freed once the native call
            // returns.
            IntPtr pathPtr = Marshal.StringToHGlobalAnsi(firmwarePath);
            int result = psmove_load_firmware(pathPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }
}
