/*
 * Tests drive the program through the peer's Post and check its effects in three places: the log
 * file, the simulator's data points read through a fresh DataRef, and the records' value fields in
 * shared memory. Each check polls through Until, because the program answers on its own thread.
 * View is set once per process, and its initializer runs before any test.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using ProSimSDK;
using SharedMemoryPeer;
using Xunit;

namespace vaprosim737.Tests
{
    // The program runs once for the whole process, started by the peer that creates the shared
    // memory in this process; each test registers its own records.
    public class ProgramTests
    {
        const string LOG = "vaprosim.log";
        static readonly MemoryMappedViewAccessor View = Start();

        static MemoryMappedViewAccessor Start()
        {
            // The old log is deleted before Peer is first touched, because Peer's static
            // constructor starts the program, which may begin logging at once.
            File.Delete(LOG);
            return Peer.View;
        }

        static bool Until(Func<bool> condition)
        {
            // Polls every 20 ms for up to 5000 ms (250 tries), then tests once more, so the result
            // reflects the latest state even after a timeout.
            for (int waited = 0; waited < 5000 && !condition(); waited += 20) { Thread.Sleep(20); }
            return condition();
        }

        static string Log()
        {
            if (!File.Exists(LOG)) { return ""; }
            // FileShare.ReadWrite lets this read succeed while another handle still has the file
            // open for writing.
            using (var reader = new StreamReader(new FileStream(LOG, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        static void Logged(string text) => Assert.True(Until(() => Log().Contains(text)), "not logged: " + text);

        /// <summary>
        /// Equals on the boxed expected value also compares types, so SimHolds("r.c", 5) is false
        /// if the point holds the double 5.0.
        /// </summary>
        static bool SimHolds(string name, object value) => Until(() => value.Equals(new DataRef(name, new ProSimConnect()).value));

        [Fact]
        public void StartConnectsAndLogs()
        {
            Logged("Connecting to ProSim737 System" + Environment.NewLine + "Connected to ProSim737 System");
        }

        [Fact]
        public void RegisterReplacesTheListInOrder()
        {
            Peer.Post("register 0:r.a 1:r.b");
            Logged("Register r.a[0]" + Environment.NewLine + "Register r.b[1]");
            // A zero command word means the register command was taken.
            Assert.Equal(0, View.ReadInt32(0));

            Peer.Post("register 0:r.c");
            Peer.Post("write 0 5");
            Assert.True(SimHolds("r.c", 5));

            // Command 2 with nothing registered registers the records that the header counts.
            Peer.Post("register");
            // Sets the header's record count to 1 by hand after the empty register.
            View.Write(4, 1);
            Peer.Post("write 0 6");
            // Three pieces means the text was logged twice.
            Assert.True(Until(() => Log().Split(new[] { "Register r.c[0]" }, StringSplitOptions.None).Length == 3));
            Assert.True(SimHolds("r.c", 5));
        }

        [Fact]
        public void WriteByIndexReachesThePoint()
        {
            Peer.Post("register 0:w.a 1:w.b");
            Peer.Post("write 0 7");
            Assert.True(SimHolds("w.a", 7));
            Assert.True(Until(() => Peer.Value(0) == 7));

            Peer.Post("write 1 5");
            Assert.True(SimHolds("w.b", 5));
            Assert.Equal(0, Peer.Value(1));

            // Index 9 is past the two records, and the next write checks that commands still work.
            Peer.Post("write 9 1");
            Logged("Error Index 9");
            Peer.Post("write 0 8");
            Assert.True(SimHolds("w.a", 8));
        }

        [Fact]
        public void DirectWriteScalesV2Values()
        {
            Peer.Post("direct d.a 3");
            Assert.True(SimHolds("d.a", 100));
            Peer.Post("direct d.b 5");
            Assert.True(SimHolds("d.b", 5));

            // A name that fills all 64 bytes, with no terminator, is dropped and its command cleared.
            Peer.Post("direct " + new string('d', 64) + " 5");
            Assert.Equal(0, View.ReadInt32(0));
        }

        [Fact]
        public void SimulatorChangesReachTheRecords()
        {
            Peer.Post("register 0:s.i 0:s.b 0:s.d");
            Peer.Post("sim s.i 42");
            Assert.True(Until(() => Peer.Value(0) == 42));
            Peer.Post("sim s.b true");
            Assert.True(Until(() => Peer.Value(1) == 1));

            Peer.Post("sim s.d 2.5");
            // The double 2.5 is expected in the log, while the record's value field stays 0.
            Logged("s.d  2.5");
            Assert.Equal(0, Peer.Value(2));
        }
    }
}
