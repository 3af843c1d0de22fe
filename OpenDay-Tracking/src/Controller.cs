/*
 * Lights the USB controller's LED with a fixed color on a background thread. The thread opens the
 * device, detaches any kernel driver from interface 0, selects configuration 1 and claims the
 * interface. It then writes the same packet every 500 ms until a write returns an error, and
 * finally releases the interface and closes the device. The call returns at once, and nothing is
 * returned to the caller to stop or join the thread.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace OpenDay_Tracking
{
    public static class Controller
    {
        private const int VendorId  = 0x054C;
        private const int ProductId = 0x03D5;

        public static void SetLedSimple(byte red, byte green, byte blue)
        {
            // All USB work runs on this thread, so the caller never blocks on device lookup or the
            // write loop.
            var ledThread = new Thread(() =>
            {
                var finder = new UsbDeviceFinder(VendorId, ProductId);
                var device = UsbDevice.OpenUsbDevice(finder);
                if (device == null)
                {
                    Console.Error.WriteLine("Device not found");
                    return;
                }
                if (device is not IUsbDevice wholeUsbDevice) return;
                try
                {
                    // The kernel driver is detached and the interface claimed before the endpoint
                    // writes, so the writes go to an interface this process holds.
                    wholeUsbDevice.DetachKernelDriver(0);
                    wholeUsbDevice.SetConfiguration(1);
                    wholeUsbDevice.ClaimInterface(0);

                    // The color sits at bytes 2–4. The other bytes are sent as zero.
                    byte[] ledPacket =
                    {
                        0x02, 0x00, red, green, blue,
                        0x00, 0x00, 0x00, 0x00
                    };

                    // The loop ends only on a write error, so on success the device stays claimed
                    // for as long as the process runs.
                    while (true)
                    {
                        var writer = device.OpenEndpointWriter(WriteEndpointID.Ep02);
                        // Each write waits up to 2000 ms; a timeout shows up as a non-None result
                        // and ends the loop.
                        var result = writer.Write(ledPacket, 2000, out _);
                        if (result != ErrorCode.None)
                        {
                            Console.Error.WriteLine("USB write failed: " + result);
                            break;
                        }
                        Thread.Sleep(500);
                    }
                }
                finally
                {
                    wholeUsbDevice.ReleaseInterface(0);
                    device.Close();
                }
            });

            // A background thread does not keep the process alive, so the endless loop ends when
            // the application exits.
            ledThread.IsBackground = true;
            ledThread.Start();
        }
    }
}
