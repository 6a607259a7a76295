// Stand-in for avrosp.exe, AVR's in-system programmer, and for the MD100A's ATmega16 it programs:
// the device's flash is held in memory. It reads the options and the Intel HEX file that Form2 passes.
namespace avrosp
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public class Program
    {
        public static int Main(string[] args)
        {
            string device = "";
            string file = "";
            bool erase = false, program = false, verify = false;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-d")) device = arg.Substring(2);
                else if (arg.StartsWith("-if")) file = arg.Substring(3);
                else if (arg == "-e") erase = true;
                else if (arg == "-pf") program = true;
                else if (arg == "-vf") verify = true;
            }
            try
            {
                if (device != "ATmega16")
                {
                    throw new Exception("Unknown device: " + device);
                }
                // Each run starts from a zeroed in-memory flash that is lost on exit, unlike a
                // real ATmega16, whose flash keeps its contents between programming runs.
                byte[] flash = new byte[16384];
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(file);
                }
                catch (Exception ex)
                {
                    throw new Exception("Cannot read file " + file + ": " + ex.Message);
                }
                List<KeyValuePair<int, byte[]>> records = new List<KeyValuePair<int, byte[]>>();
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line == "") continue;
                    byte[] rec = null;
                    if (line[0] == ':' && line.Length >= 11 && line.Length % 2 == 1)
                    {
                        rec = new byte[(line.Length - 1) / 2];
                        for (int j = 0; rec != null && j < rec.Length; j++)
                        {
                            if (!byte.TryParse(line.Substring(1 + 2 * j, 2), NumberStyles.HexNumber, null, out rec[j])) rec = null;
                        }
                    }
                    if (rec == null || rec.Length != rec[0] + 5 || rec[3] > 1)
                    {
                        throw new Exception("Line " + (i + 1) + ": malformed record");
                    }
                    int sum = 0;
                    foreach (byte b in rec) sum += b;
                    if ((sum & 0xff) != 0)
                    {
                        throw new Exception("Line " + (i + 1) + ": wrong checksum");
                    }
                    if (rec[3] == 1) break;
                    int address = (rec[1] << 8) | rec[2];
                    if (address + rec[0] > flash.Length)
                    {
                        throw new Exception("Line " + (i + 1) + ": data past the end of flash");
                    }
                    byte[] data = new byte[rec[0]];
                    Array.Copy(rec, 4, data, 0, data.Length);
                    records.Add(new KeyValuePair<int, byte[]>(address, data));
                }
                Console.WriteLine("Device " + device + ", flash " + flash.Length + " bytes");
                if (erase)
                {
                    for (int i = 0; i < flash.Length; i++) flash[i] = 0xff;
                    Console.WriteLine("Chip erased");
                }
                if (program)
                {
                    int count = 0, low = flash.Length, high = -1;
                    foreach (KeyValuePair<int, byte[]> r in records)
                    {
                        r.Value.CopyTo(flash, r.Key);
                        count += r.Value.Length;
                        low = Math.Min(low, r.Key);
                        high = Math.Max(high, r.Key + r.Value.Length - 1);
                    }
                    Console.WriteLine("Programmed " + count + " bytes, 0x" + low.ToString("X4") + "-0x" + high.ToString("X4"));
                }
                if (verify)
                {
                    foreach (KeyValuePair<int, byte[]> r in records)
                    {
                        for (int j = 0; j < r.Value.Length; j++)
                        {
                            if (flash[r.Key + j] != r.Value[j])
                            {
                                throw new Exception("Verify failed at 0x" + (r.Key + j).ToString("X4"));
                            }
                        }
                    }
                    Console.WriteLine("Verify OK");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
