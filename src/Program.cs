/*
 * Checks that the given input directory exists, resolves absolute input and output paths, and
 * passes them to makeISOC. Unix2CDate and YearStartDate turn a DateTime into eight bytes: a day
 * count, then a fraction of the day.
 */
using System;
using System.IO;

namespace RedSeaGen
{
    partial class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("RedSeaGen by SampleAuthor\nGenerator code \"borrowed\" from RedSeaExplorer.");
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: RedSeaGen [input_directory] (output_iso_c)");
            }
            else
            {
                string inputDirectory = args[0];

                if (Directory.Exists(inputDirectory))
                {
                    string outputPath = args.Length > 1 ? args[1] : "output.ISO.C";
                    // Trimming trailing separators and turning backslashes into slashes gives the
                    // input path one separator style.
                    string inputDirectoryPath = Path.GetFullPath(inputDirectory).TrimEnd('/', '\\').Replace("\\", "/");
                    outputPath = Path.GetFullPath(outputPath);
                    Console.WriteLine("{0} -> {1}", inputDirectoryPath, outputPath);

                    makeISOC(inputDirectoryPath, outputPath);
                }
                else
                {
                    Console.WriteLine("No such directory: {0}", inputDirectory);
                }
            }
        }

        static byte[] Unix2CDate(DateTime dt)
        {
            int[] cum_days = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };
            int[] cum_days_l = { 0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335 };

            int days = (int)YearStartDate(dt.Year);
            // A year is a leap year when the next year starts 366 days after it; March then begins
            // at day 60 instead of 59.
            days += YearStartDate(dt.Year + 1) - days == 365 ? cum_days[dt.Month - 1] : cum_days_l[dt.Month - 1];
            days += dt.Day - 1;
            // Seconds since midnight are multiplied by 10000, shifted left 21 and divided by
            // 421875, which scales a full day to exactly 2^32; one second gives 49710.
            uint frames = (uint)(((long)(100 * (100 * (dt.Second + 60 * (dt.Minute + 60 * dt.Hour)))) << 21) / 421875);

            byte[] dayConv = BitConverter.GetBytes(days);
            byte[] frameConv = BitConverter.GetBytes(frames);

            // The day count fills the first four bytes and the frames the last four, both in
            // machine byte order.
            byte[] val = new byte[dayConv.Length + frameConv.Length];
            Buffer.BlockCopy(dayConv, 0, val, 0, dayConv.Length);
            Buffer.BlockCopy(frameConv, 0, val, dayConv.Length, frameConv.Length);
            return val;
        }

        static long YearStartDate(long year)
        {
            long prevYear = year - 1;
            // Adds the leap days of all earlier years; for year 5, prevYear 4 adds one day.
            return year * 365 + prevYear / 4 - prevYear / 100 + prevYear / 400 - prevYear / 4000;
        }
    }
}
