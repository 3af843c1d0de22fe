/*
 * Manages one USB controller through LibUsbDotNet. It reads the controller's Bluetooth address and
 * the host address it is paired to, writes this computer's adapter address into it, and then sets
 * its LED color and rumble. _device is the state all methods share. FindAndReadBluetoothAddress
 * and PairToThisComputer open, claim, release and close it within one call. ConnectViaBluetooth
 * instead leaves it open with interface 0 claimed, which SetLed needs and which Dispose undoes.
 * Device addresses are read over HID feature-report control transfers, and the host address is
 * parsed from hciconfig output run through bash.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Diagnostics;

namespace OpenDay_Tracking
{
    public class PsMoveController : IDisposable
    {
        private const int VID = 0x054C;
        private const int PID_ZCM1 = 0x03D5;    // PS Move ZCM1 (wired and BT early)
        private const int PID_ZCM2 = 0x0CE6;    // PS Move ZCM2 (BT only)

        /// <summary>
        /// Set by every search. It stays open only after ConnectViaBluetooth succeeds, and Dispose
        /// sets it back to null.
        /// </summary>
        private UsbDevice? _device;
        private bool _isZcm2;
        private string? _controllerBtAddr;

        // SET_BTADDR: sends host address TO controller (pairing)
        // Byte array: [5][HOST BT x6], padded to 23 bytes
        private const byte REPORT_GET_BTADDR = 0x04;
        private const byte REPORT_SET_BTADDR = 0x05;

        /// <summary>
        /// Null until FindAndReadBluetoothAddress reaches the read step; after that it holds a
        /// colon-separated, uppercase hex string.
        /// </summary>
        public string? ControllerBluetoothAddress => _controllerBtAddr;

        // Find the PS Move and read its Bluetooth address
        public bool FindAndReadBluetoothAddress()
        {
            // The found device is kept even though it is closed again below, so PairToThisComputer
            // can reuse it without searching a second time.
            _device = FindDevice();
            if (_device == null) 
            { 
                Console.WriteLine("No PS Move found."); 
                return false; 
            }
            Console.WriteLine($"Found device: VID={_device.Info}");

            if (_device is not IUsbDevice dev) 
            {
                Console.WriteLine("Device is not IUsbDevice");
                return false;
            }

            try
            {
                dev.Open();
                Console.WriteLine("Device opened successfully");
                dev.ClaimInterface(0);
                Console.WriteLine("Interface claimed successfully");

                // If every read attempt fails, the helper returns zero-filled arrays, which are
                // formatted and stored as they are, and this method still returns true.
                var (controllerAddr, hostAddr) = ReadBluetoothAddresses(dev);
                _controllerBtAddr = FormatBtAddr(controllerAddr);
                
                Console.WriteLine($"Raw controller: {BitConverter.ToString(controllerAddr)}");
                Console.WriteLine($"Raw host: {BitConverter.ToString(hostAddr)}");
                Console.WriteLine($"Controller BT: {_controllerBtAddr}");
                Console.WriteLine($"Currently paired to host: {FormatBtAddr(hostAddr)}");
                return true;
            }
            catch (Exception ex) 
            { 
                Console.WriteLine($"Error: {ex.Message}"); 
                return false; 
            }
            finally
            {
                // Runs on success and on a caught exception alike, so the device is always left
                // closed when the method returns.
                dev.ReleaseInterface(0);
                dev.Close();
            }
        }

        // Pair PS Move to THIS computer's Bluetooth address
        public bool PairToThisComputer()
        {
            // The short-circuit searches and reads only when no device has been found yet.
            if (_device == null && !FindAndReadBluetoothAddress())
                return false;

            if (_device is not IUsbDevice dev) 
                return false;

            // Get this computer's Bluetooth MAC
            string? hostAddr = GetHostBluetoothAddress();
            // Null here means hciconfig could not be run, printed no "BD Address" line, or the
            // parse threw.
            if (string.IsNullOrEmpty(hostAddr))
            {
                Console.WriteLine("Could not detect this computer's Bluetooth address.");
                return false;
            }
            Console.WriteLine($"Pairing to host: {hostAddr}");

            try
            {
                dev.Open();
                dev.ClaimInterface(0);

                // The read addresses have already been reversed into display order, which is the
                // same order ParseBtAddr produces, so they can be compared byte by byte.
                var (controllerAddr, currentHostAddr) = ReadBluetoothAddresses(dev);
                
                // Check if already paired to this host
                if (CompareBtAddr(currentHostAddr, ParseBtAddr(hostAddr)))
                {
                    Console.WriteLine("Already paired to this computer.");
                    return true;
                }

                // Write host address to controller
                bool success = WriteHostBluetoothAddress(dev, ParseBtAddr(hostAddr));
                if (success)
                {
                    Console.WriteLine("Pairing successful! Unplug USB, then press the PS button.");
                    Console.WriteLine("The sphere will blink → then stay lit when connected via Bluetooth.");
                }

                // This try has no catch, so a failed transfer or a malformed address string throws
                // to the caller after the finally block closes the device.
                return success;
            }
            finally
            {
                dev.ReleaseInterface(0);
                dev.Close();
            }
        }

        // Open Bluetooth connection after pairing
        public bool ConnectViaBluetooth()
        {
            // Try to find it via libusb scan
            Console.WriteLine("Waiting for PS Move over Bluetooth... (press PS button)");
            
            // Up to 30 attempts 500 ms apart, so the wait lasts about 15 seconds.
            for (int i = 0; i < 30; i++)
            {
                _device = FindDevice();
                if (_device != null)
                {
                    // continue skips the sleep, so the next search starts at once.
                    if (_device is not IUsbDevice dev) continue;
                    dev.Open();
                    // On success the device is returned open with its interface claimed; SetLed
                    // depends on that and Dispose releases it.
                    if (dev.IsOpen)
                    {
                        dev.ClaimInterface(0);
                        Console.WriteLine("Connected via Bluetooth!");
                        return true;
                    }
                }
                Thread.Sleep(500);
            }
            Console.WriteLine("Failed to connect via Bluetooth.");
            return false;
        }

        // Write color + rumble in a single report
        // r, g, b: 0-255  | rumble: 0-255
        public void SetLed(byte r, byte g, byte b, byte rumble = 0)
        {
            // Without an open device, this method does nothing and reports nothing.
            if (_device == null || !_device.IsOpen || _device is not IUsbDevice dev) return;
            try
            {
                // Uses the same layout as the packet in Controller, with color at bytes 2–4 and
                // rumble at byte 6.
                var packet = new byte[] { 0x02, 0x00, r, g, b, 0x00, rumble, 0x00, 0x00 };
                var writer = _device.OpenEndpointWriter(WriteEndpointID.Ep02);
                // The write's result code is ignored; only thrown exceptions are reported.
                writer.Write(packet, 5000, out _);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"LED write failed: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Setting _device to null afterwards makes a second Dispose call do nothing.
            if (_device is IUsbDevice dev)
            {
                dev.ReleaseInterface(0);
                _device.Close();
            }
            _device = null;
        }

        // --- Private helpers ---

        private UsbDevice? FindDevice()
        {
            // ZCM1 (PID 03d5) — most common for PS Move
            var finder = new UsbDeviceFinder(VID, PID_ZCM1);
            // Only the ZCM1 product ID is searched for, and null is returned when no matching
            // device is attached.
            return UsbDevice.OpenUsbDevice(finder);
        }

        /// <summary>
        /// For each buffer size (16, 20, then 32 bytes), a standard GET_REPORT is tried first and
        /// then a variant with the wValue bytes swapped. The first attempt that yields a nonzero
        /// address wins. If all six attempts fail, zero-filled arrays are returned.
        /// </summary>
        private (byte[] controllerAddr, byte[] hostAddr) ReadBluetoothAddresses(IUsbDevice dev)
        {
            // Try different buffer sizes
            var bufferSizes = new[] { 16, 20, 32 };
            
            foreach (var bufferSize in bufferSizes)
            {
                Console.WriteLine($"Trying buffer size: {bufferSize}");
                var buffer = new byte[bufferSize];
                
                // Request: 0xA1, 0x01, 0x0304 (feature report 4)
                var setup = new UsbSetupPacket
                {
                    RequestType = 0xA1, // 10100001b - Device to host, Class, Interface
                    Request = 0x01,     // GET_REPORT
                    Value = 0x0304,
                    Index = 0,
                    Length = (short)bufferSize
                };

                try
                {
                    bool result = dev.ControlTransfer(ref setup, buffer, bufferSize, out int transferred);
                    Console.WriteLine($"Control transfer: Success={result}, Length={transferred}");
                    
                    if (result && transferred > 0)
                    {
                        Console.WriteLine($"Raw buffer: {BitConverter.ToString(buffer, 0, Math.Min(transferred, buffer.Length))}");
                        
                        // Check if first byte is the report ID (0x04)
                        if (buffer[0] == REPORT_GET_BTADDR && transferred >= 16)
                        {
                            // Extract controller and host addresses (skip report ID)
                            var controllerAddr = new byte[6];
                            var hostAddr = new byte[6];
                            
                            Buffer.BlockCopy(buffer, 1, controllerAddr, 0, 6);
                            Buffer.BlockCopy(buffer, 10, hostAddr, 0, 6);
                            
                            // Reverse bytes (PS Move stores in reverse order)
                            Array.Reverse(controllerAddr);
                            Array.Reverse(hostAddr);
                            
                            // Verify we got actual addresses (not zeros)
                            if (!IsAllZero(controllerAddr) || !IsAllZero(hostAddr))
                            {
                                Console.WriteLine("Successfully read Bluetooth addresses!");
                                return (controllerAddr, hostAddr);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Control transfer failed with buffer size {bufferSize}: {ex.Message}");
                }
                
                // Try alternative approach: use HID-style access
                try
                {
                    Console.WriteLine("Trying alternative HID access...");
                    var altBuffer = new byte[bufferSize];
                    altBuffer[0] = REPORT_GET_BTADDR; // Explicitly set report ID
                    
                    var altSetup = new UsbSetupPacket
                    {
                        RequestType = 0xA1,
                        Request = 0x01,     // GET_REPORT
                        Value = 0x0403,     // Different report ID encoding
                        Index = 0,
                        Length = (short)bufferSize
                    };
                    
                    bool altResult = dev.ControlTransfer(ref altSetup, altBuffer, bufferSize, out int altTransferred);
                    Console.WriteLine($"Alt control transfer: Success={altResult}, Length={altTransferred}");
                    
                    if (altResult && altTransferred > 0)
                    {
                        Console.WriteLine($"Alt raw buffer: {BitConverter.ToString(altBuffer, 0, Math.Min(altTransferred, altBuffer.Length))}");
                        
                        if (altTransferred >= 16)
                        {
                            var controllerAddr = new byte[6];
                            var hostAddr = new byte[6];
                            
                            // Look for the address pattern
                            for (int i = 1; i <= altTransferred - 12; i++)
                            {
                                Buffer.BlockCopy(altBuffer, i, controllerAddr, 0, 6);
                                Buffer.BlockCopy(altBuffer, i + 9, hostAddr, 0, 6);
                                
                                Array.Reverse(controllerAddr);
                                Array.Reverse(hostAddr);
                                
                                if (!IsAllZero(controllerAddr) || !IsAllZero(hostAddr))
                                {
                                    Console.WriteLine("Found addresses with alternative method!");
                                    return (controllerAddr, hostAddr);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Alternative method failed: {ex.Message}");
                }
                
                // The 100 ms pause comes only after both attempts for one buffer size have failed.
                Thread.Sleep(100); // Small delay between attempts
            }
            
            Console.WriteLine("All methods failed to read Bluetooth addresses");
            // Return zeros if all methods fail
            return (new byte[6], new byte[6]);
        }

        private bool IsAllZero(byte[] data)
        {
            // All returns true for an empty array.
            return data.All(b => b == 0);
        }

        private bool WriteHostBluetoothAddress(IUsbDevice dev, byte[] hostAddr)
        {
            // [report_id][HOST x6], padded to 23 bytes
            var cmd = new byte[23];
            cmd[0] = REPORT_SET_BTADDR;
            for (int i = 0; i < 6; i++)
                cmd[1 + i] = hostAddr[5 - i]; // LSB first

            var setup = new UsbSetupPacket
            {
                RequestType = 0x21, // Host-to-device Class Interface
                Request = 0x09,     // SET_REPORT
                Value = 0x0305,     // feature report 5
                Index = 0,
                Length = (short)cmd.Length
            };
            // The return value reports only whether the control transfer succeeded.
            return dev.ControlTransfer(ref setup, cmd, cmd.Length, out _);
        }

        private string? GetHostBluetoothAddress()
        {
            // Try hciconfig first
            try
            {
                string output = RunCommand("hciconfig");
                // Only the first "BD Address" line is used, so with several adapters the first one
                // listed is chosen.
                var line = output.Split('\n').FirstOrDefault(l => l.Contains("BD Address"));
                if (line != null)
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The line is split on spaces, for example into "BD", "Address:", the address
                    // and any trailing fields, so index 2 is the address text.
                    return parts[2]; // "BD Address: XX:XX:XX:XX:XX:XX"
                }
            }
            catch { }
            return null;
        }

        private static string RunCommand(string cmd)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{cmd}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            // Only standard output is captured. ReadToEnd blocks until the process closes that
            // stream.
            return p.StandardOutput.ReadToEnd();
        }

        private static byte[] ParseBtAddr(string addr)
        {
            // For example, "00:1A:7D:DA:71:13" becomes {0x00,0x1A,0x7D,0xDA,0x71,0x13}. A part
            // that is not hex makes Convert.ToByte throw a FormatException.
            return addr.Split(':')
                .Select(x => Convert.ToByte(x, 16))
                .ToArray();
        }

        private static bool CompareBtAddr(byte[] a, byte[] b)
        {
            // Equal only if both arrays have the same length and the same bytes in the same order.
            return a.SequenceEqual(b);
        }

        private static string FormatBtAddr(byte[] addr)
        {
            // Each byte becomes two uppercase hex digits, so {0x0A,0xFF} becomes "0A:FF".
            return string.Join(":", addr.Select(b => b.ToString("X2")));
        }
    }
}
