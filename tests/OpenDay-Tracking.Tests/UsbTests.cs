/*
 * Plugs in a simulated PS Move through the LibUsbDotNet stub's device folder and checks the bytes
 * the controller code writes: the LED colour on endpoint 2 and the HID feature reports that read
 * and set Bluetooth addresses.
 */
using Xunit;

namespace OpenDay_Tracking.Tests;

public class UsbTests
{
    /// <summary>
    /// Uses the same lower-case, space-separated hex as the stub's logs, so expected lines compare
    /// as text.
    /// </summary>
    internal static string Hex(IEnumerable<byte> data) => string.Join(" ", data.Select(b => b.ToString("x2")));

    private static string PlugInPsMove(out string devices)
    {
        devices = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("LIBUSB_DEVICES", devices);
        return Directory.CreateDirectory(Path.Combine(devices, "054c_03d5")).FullName;
    }

    [Fact]
    public void SetLedSimpleWritesTheColourToEndpointTwo()
    {
        string log = Path.Combine(PlugInPsMove(out string devices), "ep02.log");

        Controller.SetLedSimple(255, 128, 0);

        // The light is written from its own thread, so the loop waits up to 50 × 100 ms for a
        // complete line.
        for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains('\n')); i++)
            Thread.Sleep(100);
        // The values 255, 128 and 0 appear as ff 80 00 in the third to fifth bytes.
        Assert.Equal("02 00 ff 80 00 00 00 00 00", File.ReadLines(log).First());
        Directory.Delete(devices, true); // unplugged: the light's thread ends
    }

    [Fact]
    public void PsMoveReadsItsAddressesPairsAndLights()
    {
        string move = PlugInPsMove(out string devices);
        string control = Path.Combine(move, "control.log");
        // GET_REPORT feature report 4: controller 00:06:F7:11:22:33 in bytes 1-6, host AA:BB:CC:DD:EE:01 in 10-15, reversed
        File.WriteAllBytes(Path.Combine(move, "in_0304"), new byte[]
            { 0x04, 0x33, 0x22, 0x11, 0xF7, 0x06, 0x00, 0, 0, 0, 0x01, 0xEE, 0xDD, 0xCC, 0xBB, 0xAA });
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root)!;
        // Walks up from the test binaries to the folder holding stubs/bin and puts that folder
        // first on the colon-separated PATH, so programs started by name are looked up there
        // first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var controller = new PsMoveController();

        Assert.True(controller.FindAndReadBluetoothAddress());
        Assert.Equal("00:06:F7:11:22:33", controller.ControllerBluetoothAddress);

        Environment.SetEnvironmentVariable("HCI_ADDRESS", null); // no adapter
        Assert.False(controller.PairToThisComputer());
        Environment.SetEnvironmentVariable("HCI_ADDRESS", "AA:BB:CC:DD:EE:01");
        Assert.True(controller.PairToThisComputer());
        Assert.False(File.Exists(control)); // already paired to it: nothing written
        Environment.SetEnvironmentVariable("HCI_ADDRESS", "12:34:56:78:9A:BC");
        Assert.True(controller.PairToThisComputer());
        // A new host address goes out as an HID SET_REPORT (type 0x21, request 0x09) for feature
        // report 5 (value 0x0305): the report id 05, then the address 12:34:56:78:9A:BC in reverse
        // order, then 16 zero bytes.
        Assert.Equal("21 09 0305 0000 05 bc 9a 78 56 34 12" + string.Concat(Enumerable.Repeat(" 00", 16)),
            File.ReadAllText(control).TrimEnd());

        Assert.True(controller.ConnectViaBluetooth());
        controller.SetLed(1, 2, 3, 200);
        // The fourth argument, 200, appears as c8 in the seventh byte.
        Assert.Equal("02 00 01 02 03 00 c8 00 00", File.ReadAllText(Path.Combine(move, "ep02.log")).TrimEnd());

        Environment.SetEnvironmentVariable("HCI_ADDRESS", null);
        Directory.Delete(devices, true);
    }
}
