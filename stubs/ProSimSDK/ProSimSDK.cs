// Stand-in for the ProSimSDK client library and the ProSim737 System behind it, which no registry
// serves. The simulator is one table of data point values per process, shared by every connection
// as one ProSim737 System serves all its clients; nothing is preset.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProSimSDK
{
    public class ProSimConnect
    {
        public event Action onConnect;
        // Declared for the program's handler: with no server to drop, nothing raises it.
        public event Action onDisconnect;
        public bool isConnected { get; private set; }

        public void Connect(string host, bool synchronous)
        {
            isConnected = true;
            onConnect?.Invoke();
        }
    }

    public class DataRef : IDisposable
    {
        static readonly Dictionary<string, object> simulator = new Dictionary<string, object>();
        static readonly List<DataRef> subscribed = new List<DataRef>();

        public delegate void onDataChangeDelegate(DataRef dataRef);
        public event onDataChangeDelegate onDataChange;
        public string name { get; }

        /// <summary>Subscribes to changes of the data point.</summary>
        public DataRef(string name, int interval, ProSimConnect connection) : this(name, connection)
        {
            lock (simulator) { subscribed.Add(this); }
        }

        /// <summary>Only reads and writes the data point.</summary>
        public DataRef(string name, ProSimConnect connection)
        {
            this.name = name;
        }

        public object value
        {
            get { lock (simulator) { return simulator.TryGetValue(name, out object current) ? current : null; } }
            set
            {
                DataRef[] toNotify;
                lock (simulator)
                {
                    if (Equals(this.value, value)) { return; }
                    simulator[name] = value;
                    toNotify = subscribed.Where(d => d.name == name).ToArray();
                }
                foreach (DataRef d in toNotify) { d.onDataChange?.Invoke(d); }
            }
        }

        public void Dispose()
        {
            lock (simulator) { subscribed.Remove(this); }
        }
    }
}
