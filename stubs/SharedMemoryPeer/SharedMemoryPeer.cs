// Stand-in for the other program, which creates the shared memory "vaprosim737" and posts commands
// into it. Under Mono a named mapping is seen only inside the process that made it, so vaprosim737
// runs here too: its entry point on a background thread. Standard input holds one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using ProSimSDK;

namespace SharedMemoryPeer
{
    public static class Peer
    {
        // A 16-byte header of int32 (command, record count, write index, write value), then records
        // of 73 bytes (type byte, 64-byte zero-terminated name, int32 value), as CS.cs reads them.
        const int HEADER = 16, RECORD = 73, NAME = 1, VALUE = 65;
        public static readonly MemoryMappedViewAccessor View =
            MemoryMappedFile.CreateNew("vaprosim737", HEADER + RECORD * 64).CreateViewAccessor();
        static readonly List<string> registered = new List<string>();

        static Peer()
        {
            new Thread(() => typeof(vaprosim737.FileLog).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
        }

        static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null) { Console.WriteLine(Post(line)); }
        }

        /// <summary>Posts one command line; returns it with every registered record's value field.</summary>
        public static string Post(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "register":
                    registered.Clear();
                    foreach (string[] record in words.Skip(1).Select(w => w.Split(new[] { ':' }, 2)))
                    {
                        View.Write(HEADER + RECORD * registered.Count, byte.Parse(record[0]));
                        WriteName(registered.Count, record[1]);
                        View.Write(HEADER + RECORD * registered.Count + VALUE, 0);
                        registered.Add(record[1]);
                    }
                    View.Write(4, registered.Count);
                    Send(1);
                    break;
                case "write":
                    View.Write(8, int.Parse(words[1]));
                    View.Write(12, int.Parse(words[2]));
                    Send(2);
                    break;
                case "direct":
                    WriteName(0, words[1]);
                    View.Write(12, int.Parse(words[2]));
                    Send(3);
                    break;
                case "sim":
                    new DataRef(words[1], new ProSimConnect()).value = bool.TryParse(words[2], out bool flag) ? flag
                        : int.TryParse(words[2], out int whole) ? whole : (object)double.Parse(words[2], CultureInfo.InvariantCulture);
                    break;
            }
            return line + " ->" + string.Concat(registered.Select((name, i) => " " + name + "[" + i + "]=" + Value(i)));
        }

        public static int Value(int slot) => View.ReadInt32(HEADER + RECORD * slot + VALUE);

        static void WriteName(int slot, string name)
        {
            byte[] field = new byte[64];
            Encoding.UTF8.GetBytes(name, 0, name.Length, field, 0);
            View.WriteArray(HEADER + RECORD * slot + NAME, field, 0, field.Length);
        }

        // Waits until the program has cleared the command word (a few seconds at most), then lets it finish.
        static void Send(int command)
        {
            View.Write(0, command);
            for (int waited = 0; waited < 5000 && View.ReadInt32(0) != 0; waited += 10) { Thread.Sleep(10); }
            Thread.Sleep(100);
        }
    }
}
