/*
 * Packs a directory tree into one image file built from 512-byte sectors. makeISOC first scans the
 * tree into a map keyed by slash-separated relative directory path, where each value holds that
 * directory's entry list. It then assigns sector numbers in several passes. Directory tables come
 * first, from sector 90 in sorted path order. Next, each subdirectory, "." and ".." entry is
 * linked to those tables, and each regular file gets its own run of sectors after all the tables.
 * The writing phase puts a base64 boot block at offset 0, 64-byte entry records in each table with
 * file contents at their sectors, and a header block at offset 45056.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace RedSeaGen
{
    partial class Program
    {
        private static void makeISOC(String in_dir_path, String out_isoc_path)
        {
            FileStream out_iso = new FileStream(out_isoc_path, FileMode.Create);

            Byte[] iso9660_boot_blk = System.Convert.FromBase64String(ISO9660_BOOT_BLK);

            int i = 0, j = 0;
            long cur_clu = 0;
            int k = 0;

            long sector_addr = 0;

            long entry_count = 0, bytes_in_sector = 0;

            List<string> dir_list = new List<string>();

            var map = new Dictionary<string, dynamic>();

            // The root is added with a trailing separator so that, once the prefix is cut below,
            // it becomes the key "/". For example, with in_dir_path C:\in, the path C:\in\ gives
            // "/" and C:\in\Doc gives "/Doc".
            string[] dir_files = Directory.GetFileSystemEntries(in_dir_path, "*", SearchOption.AllDirectories);
            Array.Resize(ref dir_files, dir_files.Length+1);
            dir_files[dir_files.Length - 1] = in_dir_path + Path.DirectorySeparatorChar;

            String parent_dir = "", base_name = "", parent_dir_path = "";

            for (; i < dir_files.Length; i++)
            {
                // Attributes are read before the path is shortened, because the check needs the
                // full on-disk path.
                FileAttributes attr = File.GetAttributes(dir_files[i]);
                dir_files[i] = dir_files[i].Substring(in_dir_path.Length);
                dir_files[i] = dir_files[i].Replace(@"\", "/");
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    // Each directory starts with "." and ".." entries, and mode 64 marks a
                    // directory. Their sector and size are placeholders that later passes fill in.
                    var dir_temp = new List<dynamic>();
                    dynamic dir_temp_inst = new Dictionary<string, dynamic>();
                    dir_temp_inst["filename"] = ".";
                    dir_temp_inst["clus"] = 0;
                    dir_temp_inst["st_size"] = 1024;
                    dir_temp_inst["st_mode"] = 64;
                    dir_temp_inst["st_mtime"] = System.DateTime.Now;
                    dir_temp.Add(dir_temp_inst);
                    dir_temp_inst = new Dictionary<string, dynamic>();
                    dir_temp_inst["filename"] = "..";
                    dir_temp_inst["clus"] = 0;
                    dir_temp_inst["st_size"] = 0;
                    dir_temp_inst["st_mode"] = 64;
                    dir_temp_inst["st_mtime"] = System.DateTime.Now;
                    dir_temp.Add(dir_temp_inst);

                    var dir_inst = new Dictionary<string, dynamic>();
                    dir_inst["clus"] = 0;
                    dir_inst["files"] = dir_temp;

                    map.Add(dir_files[i], dir_inst);

                    dir_list.Add(dir_files[i]);
                }
            }

            // In descending order each path comes before all its ancestors, since a path sorts
            // after any prefix of it. With "/A/B", "/A" and "/", an entry "/A/B/x" is claimed by
            // "/A/B" first, and files_sorted stops "/A" and "/" from adding it again, so each
            // entry lands only in its immediate parent.
            var files_sorted = new List<string>();
            List<string> copied_dir_list = new List<string>(dir_list);
            copied_dir_list.Sort();
            copied_dir_list.Reverse();
            for (i = 0; i < copied_dir_list.Count; i++)
            {
                for (j = 0; j < dir_files.Length; j++)
                {
                    parent_dir = copied_dir_list[i];
                    parent_dir += "/";
                    // For the root this turns "//" into "/", so the root takes every entry not yet
                    // claimed. Its own key "/" is skipped by the inequality check.
                    parent_dir = parent_dir.Replace(@"//", "/");
                    if (dir_files[j].IndexOf(parent_dir) == 0 && dir_files[j] != copied_dir_list[i] && files_sorted.IndexOf(dir_files[j]) == -1)
                    {
                        var file_temp_inst = new Dictionary<string, dynamic>();
                        file_temp_inst["filename"] = dir_files[j].Substring(dir_files[j].LastIndexOf("/") + 1);

                        file_temp_inst["clus"] = 0;


                        // Paths are mapped back to OS separators to read the attributes, write
                        // time and length from disk.
                        FileAttributes attr2 = File.GetAttributes(in_dir_path+dir_files[j].Replace("/", Path.DirectorySeparatorChar.ToString()));
                        DateTime time = File.GetLastWriteTime(in_dir_path+dir_files[j].Replace("/", Path.DirectorySeparatorChar.ToString()));
                        if (attr2.HasFlag(FileAttributes.Directory))
                        {
                            file_temp_inst["st_mode"] = 64;
                            file_temp_inst["st_size"] = 0;
                            file_temp_inst["st_mtime"] = time;
                        }
                        else
                        {
                            file_temp_inst["st_mode"] = 0;
                            file_temp_inst["st_size"] = new FileInfo(in_dir_path+dir_files[j].Replace("/", Path.DirectorySeparatorChar.ToString())).Length;
                            file_temp_inst["st_mtime"] = time;
                        }



                        map[copied_dir_list[i]]["files"].Add(file_temp_inst);

                        files_sorted.Add(dir_files[j]);
                    }
                }
            }

            // Tables start at sector 90, and each takes 1 + (entries+1)*64/512 sectors with
            // integer division. For example, 7 entries give 8*64/512 = 1, so the table gets 2
            // sectors.
            cur_clu = 90;
            var sorted_keys = map.Keys.ToList();
            sorted_keys.Sort();
            foreach (var value in sorted_keys)
            {
                entry_count = 1 + map[value]["files"].Count;
                bytes_in_sector = 512 * (1 + entry_count * 64 / 512);

                map[value]["clus"] = cur_clu;

                cur_clu += bytes_in_sector / 512;
            }

            // Copies each directory's table sector into its entry in the parent. A path with at
            // most two '/'-separated parts, such as "/A", has parent "/"; deeper paths drop the
            // last part, so "/A/B" maps to "/A". For the root the base name is empty and matches
            // no entry.
            foreach (var value in dir_list)
            {
                base_name = value.Substring(value.LastIndexOf("/") + 1);
                parent_dir_path = value.Split('/').Length <= 2 ? "/" : value.Remove(value.LastIndexOf("/"));

                for (k = 0; k < map[parent_dir_path]["files"].Count; k++)
                {
                    if (map[parent_dir_path]["files"][k]["filename"] == base_name)
                    {
                        map[parent_dir_path]["files"][k]["clus"] = map[(parent_dir_path + "/" + base_name).Replace("//", "/")]["clus"];
                    }
                }
            }

            // "." gets its own table's sector and a size of 512*(1+64*n/512) for n entries; for
            // example, 7 entries give 448/512 = 0, so 512. ".." gets the parent's sector by
            // cutting the last part and normalising: "/A/B" gives "/A", "/A" gives "/", and the
            // root points to itself.
            foreach (var value in sorted_keys)
            {
                for (k = 0; k < map[value]["files"].Count; k++)
                {
                    if (map[value]["files"][k]["filename"] == ".")
                    {
                        map[value]["files"][k]["clus"] = map[value]["clus"];
                        map[value]["files"][k]["st_size"] = 512 * (1 + (64 * map[value]["files"].Count) / 512);
                    }
                    if (map[value]["files"][k]["filename"] == "..")
                    {
                        map[value]["files"][k]["clus"] = map[("/" + value.Remove(value.LastIndexOf("/"), value.Length - value.LastIndexOf("/"))).Replace("//", "/")]["clus"];
                    }
                }
            }

            // With the only mode values used here, 64 and 0, masking with 40000 keeps 64 just for
            // directories, because 40000 has bit 64 set. Each subdirectory entry then takes the
            // size of its child's "." entry.
            foreach (var value in sorted_keys)
            {
                for (k = 0; k < map[value]["files"].Count; k++)
                {
                    if ((map[value]["files"][k]["st_mode"] & 40000) == 64 && map[value]["files"][k]["filename"] != "." && map[value]["files"][k]["filename"] != "..")
                    {
                        foreach (var sub_file in map[(value + "/" + map[value]["files"][k]["filename"]).Replace("//", "/")]["files"])
                        {
                            if (sub_file["filename"] == ".")
                            {
                                map[value]["files"][k]["st_size"] = sub_file["st_size"];
                            }
                        }
                    }
                }
            }

            // Only regular files still have sector 0 here, since every table sits at 90 or above.
            // Each file gets 1 + size/512 sectors after all the tables: 1000 bytes give 2, 0 or
            // 511 bytes give 1, and 512 bytes give 2.
            foreach (var value in sorted_keys)
            {
                for (k = 0; k < map[value]["files"].Count; k++)
                {
                    if (map[value]["files"][k]["clus"] == 0)
                    {
                        map[value]["files"][k]["clus"] = cur_clu;
                        bytes_in_sector = 512 * (1 + map[value]["files"][k]["st_size"] / 512);
                        cur_clu += bytes_in_sector / 512;
                    }
                }
            }

            out_iso.Write(iso9660_boot_blk, 0, iso9660_boot_blk.Length);

            var sorted_list = new List<string>(dir_list);
            sorted_list.Sort();
            foreach (var value in sorted_list)
            {
                // Each entry is a 64-byte record. It holds a type byte (16 for a directory, 32
                // otherwise), then a byte that is 12 for names ending in ".Z" and 8 otherwise,
                // then the name from offset 2. The sector is at offset 40, the size at 48 and
                // Unix2CDate's 8 bytes at 56.
                sector_addr = map[value]["clus"] * 512;
                foreach (var cur_file in map[value]["files"])
                {
                    // The seek is repeated for each entry because copying a file's content in the
                    // previous iteration moves the stream to that file's sectors.
                    out_iso.Seek(sector_addr, SeekOrigin.Begin);
                    if (((int)cur_file["st_mode"] & 40000) == 64)
                        out_iso.WriteByte(16);
                    else
                        out_iso.WriteByte(32);

                    if (((string)cur_file["filename"]).EndsWith(".Z"))
                        out_iso.WriteByte(12);
                    else
                        out_iso.WriteByte(8);

                    Byte[] filename_bytes = Encoding.ASCII.GetBytes(cur_file["filename"]);
                    for (int byte_w = 0; byte_w < Math.Min(filename_bytes.Length, 37); byte_w++) // 38-byte name field, the last byte its terminator
                    {
                        out_iso.WriteByte(filename_bytes[byte_w]);
                    }

                    out_iso.Seek(sector_addr + 40, SeekOrigin.Begin);
                    // BitConverter yields the bytes in the machine's byte order.
                    Byte[] field_bytes = BitConverter.GetBytes((long)cur_file["clus"]);

                    for (long byte_w = 0; byte_w < 8; byte_w++)
                        out_iso.WriteByte(field_bytes[byte_w]);

                    out_iso.Seek(sector_addr + 48, SeekOrigin.Begin);
                    field_bytes = BitConverter.GetBytes((long)cur_file["st_size"]);

                    for (long byte_w = 0; byte_w < 8; byte_w++)
                        out_iso.WriteByte(field_bytes[byte_w]);

                    out_iso.Seek(sector_addr + 56, SeekOrigin.Begin);
                    field_bytes = Unix2CDate(cur_file["st_mtime"]);

                    for (long byte_w = 0; byte_w < 8; byte_w++)
                        out_iso.WriteByte(field_bytes[byte_w]);

                    if ((cur_file["st_mode"] & 40000) != 64)
                    {
                        out_iso.Seek(cur_file["clus"] * 512, SeekOrigin.Begin);
                        // In the root, value "/" produces "//name", which collapses to "/name"
                        // before separators are converted.
                        using (var in_file = new BinaryReader(File.Open((in_dir_path + value + "/" + cur_file["filename"]).Replace("//", @"/").Replace("/", Path.DirectorySeparatorChar.ToString()), FileMode.Open, FileAccess.Read, FileShare.Read)))
                        {
                            // Exactly st_size bytes are copied, one at a time; the rest of the
                            // file's last sector is not written here.
                            for (int byte_r = 0; byte_r < cur_file["st_size"]; byte_r++)
                                out_iso.WriteByte(in_file.ReadByte());
                        }

                    }
                    sector_addr += 64;
                }
            }

            // Writing the final byte makes the image exactly 45056 + 512*cur_clu bytes long, using
            // cur_clu as RoundUp returned it. 45056 is 88*512, so the header block below sits
            // before the first table at sector 90.
            cur_clu = RoundUp(cur_clu);
            out_iso.Seek(45056 + cur_clu * 512 - 1, SeekOrigin.Begin);
            out_iso.WriteByte(0);
            out_iso.Seek(45059, SeekOrigin.Begin);
            out_iso.WriteByte(0x88);
            out_iso.Seek(45064, SeekOrigin.Begin);
            out_iso.WriteByte(0x58);
            out_iso.Seek(45072, SeekOrigin.Begin);
            // The rounded sector count is stored as 8 bytes at offset 16 of the header block.
            Byte[] size_bytes = BitConverter.GetBytes(cur_clu);
            for (long byte_w = 0; byte_w < 8; byte_w++)
                out_iso.WriteByte(size_bytes[byte_w]);
            out_iso.Seek(45080, SeekOrigin.Begin);

            out_iso.WriteByte(0x5a);

            out_iso.Seek(45088, SeekOrigin.Begin);
            out_iso.WriteByte(1);
            out_iso.Seek(45096, SeekOrigin.Begin);
            // rng.Next(0, 255) yields values from 0 to 254. A new Random is created on each call,
            // so these 8 bytes change from run to run and two images of the same tree are not
            // byte-identical.
            Random rng = new Random();
            for (j = 0; j < 8; j++)
                out_iso.WriteByte((byte)(rng.Next(0, 255)));

            // Writes 0x55 0xAA at bytes 510 and 511 of the header block, the position used for the
            // boot-sector signature.
            out_iso.Seek(45566, SeekOrigin.Begin);
            out_iso.WriteByte(0x55);
            out_iso.WriteByte(0xaa);

            out_iso.Close();

            Console.WriteLine("ISO.C file written successfully.");
        }
    }
}
