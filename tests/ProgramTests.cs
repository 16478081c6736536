/*
 * Tests the image generator from outside by reflection, since Program and its methods are not
 * public. Run calls Main with command-line arguments and captures what it prints. Entry, Clus and
 * Contents read the written image directly: each directory is a run of 64-byte entries at cluster
 * × 512, and each entry holds a name, a start cluster and a size. The tests check the image's
 * fixed bytes, the folder tree and file contents, the error paths, and one date conversion.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace RedSeaGen.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The class is loaded by assembly name, and every helper below reaches Program through
        /// this Type.
        /// </summary>
        static readonly Type program = Assembly.Load("RedSeaGen").GetType("RedSeaGen.Program");

        static object Call(string name, params object[] args)
        {
            // Only non-public static methods are found, so Invoke needs no target object.
            return program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static string Run(params string[] args)
        {
            // Main's output goes into this StringWriter, so Run can return what Main printed.
            var out_text = new StringWriter();
            var console_out = Console.Out;
            Console.SetOut(out_text);
            // The cast to object passes the string array as Main's single argument instead of
            // spreading it as the params list. The finally block puts the console back even if
            // Main throws.
            try { Call("Main", (object)args); }
            finally { Console.SetOut(console_out); }
            return out_text.ToString();
        }

        // The 64-byte entry named `name` in the directory at cluster `clus`.
        static int Entry(byte[] image, long clus, string name)
        {
            // The scan stops at the first entry whose first byte is zero. A name sits in bytes
            // 2–39 of an entry, padded with NUL bytes. For example, cluster 90 starts at byte
            // 46080.
            for (int addr = (int)clus * 512; image[addr] != 0; addr += 64)
                if (Encoding.ASCII.GetString(image, addr + 2, 38).TrimEnd('\0') == name)
                    return addr;
            throw new Exception(name + " is not in the directory at cluster " + clus);
        }

        /// <summary>
        /// An entry's start cluster is the Int64 at offset 40.
        /// </summary>
        static long Clus(byte[] image, int entry) => BitConverter.ToInt64(image, entry + 40);

        /// <summary>
        /// The file size is the Int64 at offset 48, and the contents are that many bytes from the
        /// start of the cluster.
        /// </summary>
        static byte[] Contents(byte[] image, int entry) =>
            image.AsSpan((int)Clus(image, entry) * 512, (int)BitConverter.ToInt64(image, entry + 48)).ToArray();

        [Fact]
        public void WritesTheFolderAsAnIsoCImage()
        {
            // The tree has two folders named x at different depths, a binary file, and a name
            // longer than the 38-byte field.
            string dir = Directory.CreateTempSubdirectory().FullName;
            string input = Path.Combine(dir, "in"), image_path = Path.Combine(dir, "out.ISO.C");
            Directory.CreateDirectory(Path.Combine(input, "Sub"));
            Directory.CreateDirectory(Path.Combine(input, "a", "x"));
            Directory.CreateDirectory(Path.Combine(input, "x"));
            File.WriteAllText(Path.Combine(input, "Root.DD"), "at the root");
            File.WriteAllText(Path.Combine(input, "Sub", "Inner.HC"), "in the sub-folder");
            File.WriteAllBytes(Path.Combine(input, "Packed.Z"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(input, "a", "x", "f.txt"), "f under /a/x");
            File.WriteAllText(Path.Combine(input, "x", "g.txt"), "g under /x");
            string long_name = "A_file_name_longer_than_the_38_byte_name_field.DD";
            File.WriteAllText(Path.Combine(input, long_name), "long name");

            // Another program reads Root.DD meanwhile.
            using (File.Open(Path.Combine(input, "Root.DD"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Run(input, image_path);
            byte[] image = File.ReadAllBytes(image_path);

            // The image must carry these fixed bytes: 0x55 0xAA at the end of a 512-byte block,
            // the ISO 9660 "CD001" identifier, and a text label.
            Assert.Equal(0x88, image[45059]);
            Assert.Equal(new byte[] { 0x55, 0xAA }, image[45566..45568]);
            Assert.Equal("CD001", Encoding.ASCII.GetString(image, 32769, 5));
            Assert.Equal("TempleOS RedSea", Encoding.ASCII.GetString(image, 36864 + 318, 15));

            // The root directory is looked up at cluster 90.
            int root_file = Entry(image, 90, "Root.DD"), packed = Entry(image, 90, "Packed.Z");
            long sub = Clus(image, Entry(image, 90, "Sub"));
            int inner = Entry(image, sub, "Inner.HC");
            // The ".." entry in Sub must point back to the root cluster.
            Assert.Equal(90, Clus(image, Entry(image, sub, "..")));
            Assert.Equal("at the root", Encoding.ASCII.GetString(Contents(image, root_file)));
            Assert.Equal("in the sub-folder", Encoding.ASCII.GetString(Contents(image, inner)));
            Assert.Equal(new byte[] { 1, 2, 3 }, Contents(image, packed));
            // Packed.Z has a different byte after the entry start (0x0C) from the plain files
            // (0x08).
            Assert.Equal(0x0C, image[packed + 1]);
            Assert.Equal(0x08, image[root_file + 1]);
            Assert.Equal(0x08, image[inner + 1]);
            // A long name keeps 37 bytes and its terminator.
            Assert.Equal("long name", Encoding.ASCII.GetString(Contents(image, Entry(image, 90, long_name[..37]))));

            // /x sorts before /a/x, yet each folder holds its own file.
            long a_x = Clus(image, Entry(image, Clus(image, Entry(image, 90, "a")), "x"));
            long x = Clus(image, Entry(image, 90, "x"));
            Assert.Equal("f under /a/x", Encoding.ASCII.GetString(Contents(image, Entry(image, a_x, "f.txt"))));
            Assert.Equal("g under /x", Encoding.ASCII.GetString(Contents(image, Entry(image, x, "g.txt"))));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NoArgumentPrintsUsageAndMissingFolderWritesNothing()
        {
            // With no arguments, Main prints the usage line.
            Assert.Contains("Usage: RedSeaGen [input_directory] (output_iso_c)", Run());

            string dir = Directory.CreateTempSubdirectory().FullName;
            string image_path = Path.Combine(dir, "out.ISO.C");
            // A missing input folder prints an error and creates no image.
            Assert.Contains("No such directory", Run(Path.Combine(dir, "missing"), image_path));
            Assert.False(File.Exists(image_path));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Unix2CDateCountsDaysAndFramesOfALeapYear()
        {
            // Unix2CDate returns 8 bytes: a day count, then a 32-bit fraction of the day.
            var cdate = (byte[])Call("Unix2CDate", new DateTime(2024, 3, 1, 12, 0, 0));

            Assert.Equal(739310, BitConverter.ToInt32(cdate, 0));
            // Noon is half a day, so the fraction is 0x80000000, half of 2^32.
            Assert.Equal(0x80000000u, BitConverter.ToUInt32(cdate, 4));
        }
    }
}
