/*
 * Wraps the native PS Move library through P/Invoke to find a controller, record its address,
 * register it for pairing, connect to it and drive its LED and rumble. PsMoveController keeps
 * unmanaged handles and buffers in fields its methods share, so the steps must run in order:
 * FindAndReadBluetoothAddress fills the address buffers, PairToThisComputer writes them to the
 * registered list, ConnectViaBluetooth stores the device handle and SetLed uses it. Dispose
 * disconnects and frees both buffers, and the static Controller class runs the whole sequence once
 * per call.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenDay_Tracking
{
    // PSMove API integration for native calls
    // Do not touch unless you know what you're doing
    public class PsMoveController : IDisposable
    {
        /// <summary>
        /// Library name the runtime resolves for every DllImport below; the native file must be
        /// found on the load path under this name.
        /// </summary>
        private const string DllName = "psmoveapi";
        /// <summary>
        /// Handle of the connected controller; stays zero until ConnectViaBluetooth succeeds, and
        /// SetLed and Dispose test it against zero.
        /// </summary>
        private IntPtr _move = IntPtr.Zero;
        /// <summary>
        /// Unmanaged 6-byte buffer passed as the adapter address to the registration call;
        /// allocated in FindAndReadBluetoothAddress and freed in Dispose.
        /// </summary>
        private IntPtr _btaddr = IntPtr.Zero;
        /// <summary>
        /// Unmanaged 18-byte buffer holding the null-terminated address text that
        /// ControllerBluetoothAddress is read from.
        /// </summary>
        private IntPtr _btaddr_str = IntPtr.Zero;
        /// <summary>
        /// Null until FindAndReadBluetoothAddress runs; PairToThisComputer returns false without
        /// it.
        /// </summary>
        public string ControllerBluetoothAddress { get; private set; }
        
        // Native interop imports
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_count_connected();
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr psmove_connect_by_id(int id);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_disconnect(IntPtr move);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_set_leds(IntPtr move, byte r, byte g, byte b);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_set_rumble(IntPtr move, byte rumble);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_update_leds(IntPtr move);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr psmove_get_serial(IntPtr move);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_util_get_data_dir(IntPtr path, int size);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_registered_btaddrs_open(IntPtr path);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_registered_btaddrs_close();
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_registered_btaddrs_load();
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_registered_btaddrs_save();
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int psmove_registered_btaddrs_add(IntPtr adapter_addr, IntPtr controller_addr);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void psmove_fake_bluetooth_addr_as_string(IntPtr addr);

        // Bluetooth address discovery with fallback mechanisms
        public bool FindAndReadBluetoothAddress()
        {
            // The buffers are allocated here rather than in the constructor, so Dispose frees them
            // only if this method has run.
            _btaddr = Marshal.AllocHGlobal(6);
            _btaddr_str = Marshal.AllocHGlobal(18);
            bool connected = false;
            
            // Short connection used only to read the address
            int count = psmove_count_connected();
            // Takes the first controller that opens; a zero handle is skipped so one failed device
            // does not end the search.
            for (int i = 0; i < count; ++i)
            {
                var move = psmove_connect_by_id(i);
                if (move == IntPtr.Zero) continue;
                // The serial text is re-encoded with an explicit terminating zero so the later
                // PtrToStringAnsi read stops at the right place.
                var serial = System.Text.Encoding.ASCII.GetBytes(Marshal.PtrToStringAnsi(psmove_get_serial(move)) + "\0");
                // The copy is capped at 18 bytes so it cannot write past the buffer.
                Marshal.Copy(serial, 0, _btaddr_str, Math.Min(serial.Length, 18));
                // This connection is closed at once; ConnectViaBluetooth opens the one that is
                // kept.
                psmove_disconnect(move);
                connected = true;
                break;
            }
            
            // Fallback to fake data
            if (!connected)
            {
                // Without a controller the library's fake-address routine fills the buffer, so
                // ControllerBluetoothAddress is still set, but false is returned and SetLedSimple
                // stops before pairing.
                psmove_fake_bluetooth_addr_as_string(_btaddr_str);
                ControllerBluetoothAddress = Marshal.PtrToStringAnsi(_btaddr_str);
                return false;
            }
            
            // Read address from real connection
            ControllerBluetoothAddress = Marshal.PtrToStringAnsi(_btaddr_str);
            return true;
        }

        // Bluetooth pairing with native integration
        public bool PairToThisComputer()
        {
            if (string.IsNullOrEmpty(ControllerBluetoothAddress)) return false;
            
            // The library writes its data directory into this 1024-byte buffer, which is then
            // passed as the location of the registered-address store.
            IntPtr path_ptr = Marshal.AllocHGlobal(1024);
            psmove_util_get_data_dir(path_ptr, 1024);
            
            // Open registered addresses
            psmove_registered_btaddrs_open(path_ptr);
            // Open, load, add, save and close run in this order: loading first keeps existing
            // entries, and save writes the list with the new one before the store is closed.
            psmove_registered_btaddrs_load();
            
            // Add using addresses
            psmove_registered_btaddrs_add(_btaddr, _btaddr_str);
            psmove_registered_btaddrs_save();
            
            // Free resources
            psmove_registered_btaddrs_close();
            // Only the path buffer is freed here; the address buffers stay alive until Dispose.
            Marshal.FreeHGlobal(path_ptr);
            
            return true;
        }

        // Bluetooth connection
        public bool ConnectViaBluetooth()
        {
            // Wait for bluetooth connection
            System.Threading.Thread.Sleep(1000);
            
            // After a one-second pause for the link, the first id that yields a non-zero handle is
            // kept in _move for SetLed and Dispose.
            int count = psmove_count_connected();
            for (int i = 0; i < count; ++i)
            {
                _move = psmove_connect_by_id(i);
                if (_move != IntPtr.Zero)
                {
                    return true;
                }
            }
            
            return false;
        }
        

        // Native LED control
        public void SetLed(byte r, byte g, byte b, byte rumble = 0)
        {
            // Does nothing until a controller is connected.
            if (_move == IntPtr.Zero) return;
            psmove_set_leds(_move, r, g, b);
            psmove_set_rumble(_move, rumble);
            // Called after both set calls so the new colour and rumble are sent to the device
            // together.
            psmove_update_leds(_move);
        }
        
        /// <summary>
        /// Each resource is checked against zero, so Dispose is harmless when earlier steps never
        /// ran.
        /// </summary>
        public void Dispose()
        {
            if (_move != IntPtr.Zero)
                psmove_disconnect(_move);
            
            if (_btaddr != IntPtr.Zero)
                Marshal.FreeHGlobal(_btaddr);
        
            if (_btaddr_str != IntPtr.Zero)
                Marshal.FreeHGlobal(_btaddr_str);
        }
    }

    // Static interface for native LED control
    public static class Controller
    {
        public static void SetLedSimple(byte red, byte green, byte blue)
        {
            using var controller = new PsMoveController();
            // The && chain short-circuits: a failed search, missing address or failed connection
            // skips SetLed, and the using declaration disposes the controller, disconnecting it,
            // when the method returns.
            if (controller.FindAndReadBluetoothAddress() && 
                controller.PairToThisComputer() && 
                controller.ConnectViaBluetooth())
            {
                controller.SetLed(red, green, blue);
            }
        }
    }
}
