/*
 * Bridges a shared-memory block named vaprosim737 to a ProSim737 connection, logging every step to
 * a file through FileLog. Main polls an int32 command word at the start of the mapped memory every
 * 10 ms. Command 1 reads a table of records and registers one DataRef per record, command 2 writes
 * a value to a registered DataRef by its index, and command 3 writes a value to a DataRef named in
 * the first record. Change events from type-0 records write the new value back into that record's
 * value slot. Each command handler resets the command word to 0 once it has read its header
 * fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using ProSimSDK;

namespace vaprosim737
{
    public class FileLog
    {
        private const string FILE_PATH = @".\vaprosim.log";
        private static StreamWriter sw;
        /// <summary>
        /// Runs on first use of FileLog: the log is emptied so each run starts a fresh file, and
        /// AutoFlush pushes every line to disk as soon as it is written.
        /// </summary>
        static FileLog()
        {
            if (!File.Exists(FILE_PATH)) { File.Create(FILE_PATH).Dispose(); }
            //clean
            File.WriteAllText(FILE_PATH, string.Empty);
            sw = File.AppendText(FILE_PATH);
            sw.AutoFlush = true;
         }
        public static void Write(String message)
        {
            // Locking the writer keeps lines from concurrent callers, such as the main loop and
            // change callbacks, from interleaving.
            lock (sw) { sw.WriteLine(message); }
          if (Debugger.IsAttached) { Console.WriteLine(message); }
        }
    }
    class Program
    {
        static List<DataRef> datarefs;

        static MemoryMappedFile mmf;
        static MemoryMappedViewAccessor accessor;
        /// <summary>
        /// Header layout is four int32 fields at offsets 0, 4, 8 and 12, and the record table
        /// starts at 16.
        /// </summary>
        const int OFFSET_CMD = 0;//1   int32
        const int OFFSET_SIZE = 0+4;
        const int OFFSET_WRINDEX = 4 + 4;
        const int OFFSET_WRVALUE = 4 + 4 + 4;
        const int OFFSET_DATAREF = 4 + 4 + 4 + 4;

        /// <summary>
        /// Offsets inside one record; record i starts at 16 + 73*i, so record 2 starts at 162 and
        /// its value sits at 227.
        /// </summary>
        const int OFFSET_TYPE = 0; //1 byte
        const int OFFSET_NAME = 1; //64 bytes
        const int OFFSET_VALUE = 1 + 64; //int32
        const int DATAREF_SZ = 73;

        static void Main(string[] args)
        {
            byte[] charbuff = new byte[64];
            int idx;
            ProSimConnect connection = new ProSimSDK.ProSimConnect();
            DataRef dataref;
            string sdataref = "";
            
            connection.onConnect += connection_onConnect;
            connection.onDisconnect += connection_onDisconnect;

            datarefs = new List<ProSimSDK.DataRef>();

            int cmd;
            int drsize;
            int datatype, dataindex, datavalue;
            try
            {
                FileLog.Write("Connecting to ProSim737 System");
                // A failed connect is only logged; the loop below does nothing until isConnected
                // becomes true.
                connection.Connect("127.0.0.1", true);
            }
            catch (Exception e)
            {
                FileLog.Write("Error connecting to ProSim737 System: " + e.Message);
            }

            while (true)
            {
                Thread.Sleep(10);
                if (connection.isConnected)
                {
                    //open share memory
                    if (mmf == null)
                    {

                        try
                        {
                            // The map must already exist; until it does, the loop retries once a
                            // second and skips all command handling.
                            mmf = MemoryMappedFile.OpenExisting(@"vaprosim737");
                        }
                        catch
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        accessor = mmf.CreateViewAccessor();

                    }

                    cmd = accessor.ReadInt32(OFFSET_CMD);
                    //recover last command state
                    if (cmd == 2 && datarefs.Count==0)
                    {
                        cmd = 1;
                    }

                    //"1: register datarefs"
                    if (cmd == 1)
                    {
                        // Old DataRefs are disposed before the list is cleared, so re-registration
                        // does not leave stale references behind.
                        for (int count = 0; count < datarefs.Count; count++)
                        {
                            datarefs.ElementAt(count).Dispose();
                        }
                        datarefs.Clear();

                        cmd = 0;
                        drsize = accessor.ReadInt32(OFFSET_SIZE);
                        accessor.Write(OFFSET_CMD, cmd);
                        for (int count = 0; count < drsize; count++)
                        {
                            datatype = accessor.ReadByte(OFFSET_DATAREF + DATAREF_SZ * count);
                            accessor.ReadArray(OFFSET_DATAREF + DATAREF_SZ * count + OFFSET_NAME, charbuff, 0, 64);
                            // A name ends at its first zero byte, or takes all 64 bytes if none is
                            // found.
                            for (idx = 0; idx < 64; idx++)
                            {
                                if (charbuff[idx] == 0) { break; }

                            }
                            sdataref = UTF8Encoding.UTF8.GetString(charbuff, 0, idx);

                            dataref = new DataRef(sdataref, 100, connection);
                            // A DataRef's position in datarefs equals its record index, which
                            // command 2 and dataRef_onDataChange both rely on.
                            datarefs.Add(dataref);
                            // Only type-0 records get a change handler; other types are registered
                            // but never reported back.
                            if (datatype == 0) { dataref.onDataChange += new DataRef.onDataChangeDelegate(dataRef_onDataChange); }
                            FileLog.Write("Register " + dataref.name+"["+count.ToString()+"]");
                        }
                    }

                    if (cmd == 2)  //read input
                    {
                        cmd = 0;

                        dataindex = accessor.ReadInt32(OFFSET_WRINDEX);
                        datavalue = accessor.ReadInt32(OFFSET_WRVALUE);
                        accessor.Write(OFFSET_CMD, cmd);
                        try
                        {
                            // An index outside the list makes ElementAt throw, and the catch logs
                            // the index and value instead.
                            DataRef dr = datarefs.ElementAt(dataindex);
                            FileLog.Write(dr.name +": "+dr.value +"->"+datavalue );
                            dr.value = datavalue;
                        }
                        catch (Exception e)
                        {
                            FileLog.Write("Error Index " + dataindex.ToString() + "value " + datavalue.ToString());
                            FileLog.Write(e.Message);
                        }
                    }
                    if (cmd == 3) //Direct Dataref Write
                    {
                        cmd = 0;

                        try
                        {
                            // Command 3 takes its name from the first record's name field, at
                            // offset 17.
                            accessor.ReadArray(OFFSET_DATAREF + OFFSET_NAME, charbuff, 0, 64);
                            datavalue = accessor.ReadInt32(OFFSET_WRVALUE);
                            accessor.Write(OFFSET_CMD, cmd);
                            for (idx = 0; idx < 64; idx++)
                            {
                                if (charbuff[idx] == 0) { break; }

                            }
                            if (idx < 64) { sdataref = UTF8Encoding.UTF8.GetString(charbuff, 0, idx); }
                            else
                            {
                                // A name with no terminator skips to the next loop pass; the
                                // command word is already 0, so the request is dropped.
                                continue;
                            }
                            // A temporary DataRef is used for a single write and disposed right
                            // after it.
                            dataref = new DataRef(sdataref, connection);
                            int sabs = Math.Abs(datavalue);
                            //Check for V2 changes from XPUIPC v2 bad precision
                            if ((sabs>1) &&(sabs <5))
                            {
                                datavalue *= (int)(Math.Pow(10, (sabs - 1)));
                                datavalue /= sabs;
                            }

                            
                            FileLog.Write(sdataref + " = " + datavalue);
                            dataref.value = datavalue;
                            dataref.Dispose();
                        }
                        catch (Exception e)
                        {
                            FileLog.Write(e.Message);
                        }
                    }

                    // A pending key is read without echo and discarded.
                    if (Console.KeyAvailable)
                    {
                        Console.ReadKey(true);
                    }

                }

            }

        }

        static void connection_onDisconnect()
        {
            FileLog.Write("Disconnected from ProSim737 System");
        }

        static void connection_onConnect()
        {
            FileLog.Write("Connected to ProSim737 System");
        }


        /// <summary>
        /// Called by registered type-0 DataRefs when their value changes; it mirrors the new value
        /// as an int32 into that DataRef's record.
        /// </summary>
        static void dataRef_onDataChange(DataRef dataRef)
        {
            FileLog.Write(dataRef.name +"  " + dataRef.value);

            try
            {
                // IndexOf returns -1 for a DataRef no longer in the list, for example one disposed
                // during re-registration.
                int index = datarefs.IndexOf(dataRef);
                int value;
                // Bools are stored as 1 or 0; any other value is parsed from its string form, so a
                // non-integer string throws and the catch logs the full exception.
                if (dataRef.value is bool)
                {
                    value = ((bool)dataRef.value ? 1 : 0);
                }
                else
                {
                    value = Convert.ToInt32(dataRef.value.ToString());
                }
                FileLog.Write(dataRef.name +"  " + value);
                // A change of a point no longer in the list is dropped.
                if (index >= 0) { accessor.Write((OFFSET_DATAREF + (index * DATAREF_SZ) + OFFSET_VALUE), value); }
            }
            catch (Exception e)
            {
                FileLog.Write(e.ToString());
            }

        }
    }

       
}
