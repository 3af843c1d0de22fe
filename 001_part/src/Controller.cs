using System;
using System.Runtime.InteropServices;

namespace OpenDay_Tracking
{
    /// <summary>
    /// Opens a new connection on every call and disconnects on leaving the using block; if
    /// connecting fails, nothing is set and no error is raised.
    /// </summary>
    public static class Controller
    {
        public static void SetLedSimple(byte red, byte green, byte blue)
        {
            using (var controller = new PsMoveController())
            {
                if (controller.ConnectViaBluetooth())
                    controller.SetLed(red, green, blue);
            }
        }
    }

    /// <summary>
    /// A simple C# wrapper around the psmove C library.
    /// </summary>
    public class PsMoveController : IDisposable
    {
        private IntPtr handle = IntPtr.Zero;
        private bool disposed = false;

        /// <summary>
        /// Null both when not connected and when the native call returns no address.
        /// </summary>
        public string ControllerBluetoothAddress
        {
            get
            {
                if (handle == IntPtr.Zero)
                    return null;

                // We'll attempt to get the host address in a string form.
                IntPtr hostPtr = psmove_get_host_bluetooth_address(handle);
                if (hostPtr == IntPtr.Zero)
                    return null;

                // Copies the native string into a managed one, so the pointer is not kept.
                string hostStr = Marshal.PtrToStringAnsi(hostPtr);
                // (No heap free necessary as the data is expected to be persistent in PSMoveAPI)
                return hostStr;
            }
        }

        /// <summary>
        /// Set the LED color and optionally set rumble.
        /// </summary>
        /// <param name="r">Red intensity (0-255).</param>
        /// <param name="g">Green intensity (0-255).</param>
        /// <param name="b">Blue intensity (0-255).</param>
        /// <param name="rumble">Rumble intensity (0-255).</param>
        public void SetLed(byte r, byte g, byte b, byte rumble = 0)
        {
            // Calls before a successful connect, or after Dispose, do nothing.
            if (handle == IntPtr.Zero)
                return;

            psmove_set_rumble(handle, rumble);
            psmove_set_leds(handle, r, g, b);
            // Called last so the update sends the rumble and colour just set.
            psmove_update_leds(handle);
        }

        /// <summary>
        /// Disconnect and free resources.
        /// </summary>
        public void Dispose()
        {
            // Safe to call more than once; zeroing the handle makes later calls on this object
            // no-ops.
            if (!disposed)
            {
                if (handle != IntPtr.Zero)
                {
                    psmove_disconnect(handle);
                    handle = IntPtr.Zero;
                }
                disposed = true;
            }
        }

        #region Bluetooth/Host Helpers

        /// <summary>
        /// Finds and reads the "host" Bluetooth address
        /// via psmove_get_host_bluetooth_address().
        /// </summary>
        public bool FindAndReadBluetoothAddress()
        {
            if (handle == IntPtr.Zero)
                return false;

            IntPtr addrPtr = psmove_get_host_bluetooth_address(handle);
            if (addrPtr == IntPtr.Zero)
                return false;

            // Convert to a readable string
            string hostBluetoothAddress = Marshal.PtrToStringAnsi(addrPtr);
            Console.WriteLine($"Host Bluetooth Address: {hostBluetoothAddress}");
            return true;
        }

        /// <summary>
        /// Pairs the current controller to the computer 
        /// using psmove_pair().
        /// </summary>
        public bool PairToThisComputer()
        {
            // Any nonzero result from psmove_pair is treated as success.
            if (handle == IntPtr.Zero)
                return false;

            int result = psmove_pair(handle);
            if (result != 0)
            {
Console.WriteLine("Pairing succeeded!");
                return true;
            }
            else
            {
                Console.WriteLine("Pairing failed.");
                return false;
            }
        }

        /// <summary>
        /// Connects by Bluetooth using psmove_connect_bt().
        /// </summary>
        public bool ConnectViaBluetooth()
        {
            // A second call keeps the existing handle instead of opening another connection.
            if (handle != IntPtr.Zero)
                return true; // Already connected

            handle = psmove_connect_bt();
            // On failure the handle stays zero, so the other members keep returning early.
            return (handle != IntPtr.Zero);
        }

        #endregion

        #region Native PSMoveAPI Imports

        /// <summary>
        /// The runtime resolves "psmoveapi" with the platform's usual library prefix and suffix;
        /// all imports use Cdecl.
        /// </summary>
        [DllImport("psmoveapi", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr psmove_connect_bt();

        [DllImport("psmoveapi", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_disconnect(IntPtr move);

        [DllImport("psmoveapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_set_leds(IntPtr move, byte r, byte g, byte b);

        [DllImport("psmoveapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_set_rumble(IntPtr move, byte rumble);

        [DllImport("psmoveapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_update_leds(IntPtr move);

        // Pairing
        [DllImport("psmoveapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_pair(IntPtr move);

        // Host bluetooth address
        [DllImport("psmoveapi", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr psmove_get_host_bluetooth_address(IntPtr move);

        #endregion
    }
}
