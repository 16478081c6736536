/*
 * Builds the fixed 45056-byte image placed before a RedSea drive and returns it as Base64. The
 * image is zero-filled except for ISO 9660 volume descriptors at 2048-byte blocks 16 through 19.
 * Each read of the property rebuilds it through a local seek-and-write helper.
 */
using System;
using System.IO;
using System.Text;

namespace RedSeaGen {
    partial class Program {
        /// <summary>
        /// For 3000: 3000 % 2048 = 952, and 2048 - 952 + 3000 = 4096, the next block boundary.
        /// </summary>
        private static long RoundUp(long toRound) {
            return ((2048 - (toRound % 2048)) + toRound);
        }

        // The 88 sectors that TempleOS puts before its RedSea drive in an ISO.C: blocks 16-19 hold the
        // primary volume descriptor, the boot record, the supplementary volume descriptor and the terminator.
        private static String ISO9660_BOOT_BLK {
            get {
                // A stream over a fixed array cannot grow, so writing past 45056 bytes throws.
                var boot_blk = new MemoryStream(new Byte[45056]);
                void write_at(long addr, params Byte[] bytes) {
                    boot_blk.Seek(addr, SeekOrigin.Begin);
                    foreach (Byte b in bytes)
                        boot_blk.WriteByte(b);
                }

                Byte[] desc_types = { 1, 0, 2, 255 };
                for (int blk = 0; blk < desc_types.Length; blk++) {
                    long blk_addr = (16 + blk) * 2048;
                    write_at(blk_addr, desc_types[blk]);
                    write_at(blk_addr + 1, Encoding.ASCII.GetBytes("CD001"));
                    write_at(blk_addr + 6, 1);
                    if (desc_types[blk] == 1 || desc_types[blk] == 2) {
                        // Each multi-byte field here holds a little-endian copy followed by a
                        // big-endian one.
                        write_at(blk_addr + 80, 0x16, 0x02, 0, 0, 0, 0, 0x02, 0x16); // 534 blocks = (45056 + 2048 * 512) / 2048
                        write_at(blk_addr + 120, 1, 0, 0, 1);
                        write_at(blk_addr + 124, 1, 0, 0, 1);
                        write_at(blk_addr + 128, 0x00, 0x08, 0x08, 0x00); // 2048 bytes a block
                        write_at(blk_addr + 318, Encoding.ASCII.GetBytes("TempleOS RedSea"));
                        write_at(blk_addr + 881, 1);
                    }
                }
                write_at(17 * 2048 + 7, Encoding.ASCII.GetBytes("EL TORITO SPECIFICATION"));
                // The boot catalog pointer is block 20, written in the machine's byte order.
                write_at(17 * 2048 + 0x47, BitConverter.GetBytes(20));

                return Convert.ToBase64String(boot_blk.ToArray());
            }
        }
    }
}
