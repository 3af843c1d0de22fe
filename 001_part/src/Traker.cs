/*
 * Holds a shared static controller position, a triangulation method that returns the origin, and a
 * loader that checks a file's 4-byte signature and reads the header after it.
 */
using OpenCvSharp;
using System;
using OpenTK.Mathematics;
using System.IO;
using System.Linq;


namespace OpenDay_Tracking
{
    public class Traker
    {
        public static Point3d PosizioneController=new Point3d(0, 0, 0);

        public Point3d TriangulateBall()
        {
            return new Point3d(0, 0, 0);
        }
        public static void LoadFirmware(string firmwarePath)
        {
            if (!File.Exists(firmwarePath))
                throw new Exception("File non trovato: " + firmwarePath);

            var reader = new BinaryReader(File.OpenRead(firmwarePath));
            var magic = reader.ReadBytes(4);
            if (!magic.SequenceEqual(new byte[] { 0x1F, 0x8B, 0x08, 0x00 }))
                throw new Exception("Invalid firmware format. (not a gzip file)");

            // BinaryReader reads little-endian; after the signature come a 4-byte int, a 4-byte
            // timestamp and four single bytes, 16 bytes in all.
            var unknown = reader.ReadInt32();
            var timestamp = reader.ReadUInt32();
            var unknown2 = reader.ReadByte();
            var os_type = reader.ReadByte();
            var unknown3 = reader.ReadByte();
            var unknown4 = reader.ReadByte();

            // The timestamp counts seconds since the Unix epoch.
            var file_date = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
        }
    }
}
