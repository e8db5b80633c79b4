/*
 * These view models wrap DataConnector objects: connection settings, lab conditions (Environment),
 * gauges (IPS), loads (Load) and coefficient pairs (Pair). Each one exposes the wrapped fields as
 * bindable properties. Each setter writes to the wrapped object and then raises PropertyChanged so
 * WPF re-reads the value. EnvViewModel and IPSViewModel also answer IDataErrorInfo queries,
 * returning range messages for the bound fields. IPSViewModel clears two properties on its parent
 * DeviceViewModel when its number changes. LoadViewModel uses a nested indexer to link a load to
 * gauges by adding or removing its ID in each gauge's connectedLoadIDs list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using DataConnector;
using DocumentConnector;
using System.Linq;
using Xceed.Wpf.Toolkit;
using Microsoft.Win32;

namespace WpfApplication1
{
    /// <summary>
    /// Holds serial-port and TCP settings in its own fields without validation; IsTcpMode and
    /// IsComMode are two views of the single isTcpMode flag.
    /// </summary>
    public class ConnectViewModel : INotifyPropertyChanged
    {
        public string[] Ports { get { return ports; } set { ports = value; OnPropertyChanged("Ports"); } }
        public string Port { get { return port; } set { port = value; OnPropertyChanged("Port"); } }
        public int BaudRate { get { return baudRate; } set { baudRate = value; OnPropertyChanged("BaudRate"); } }
        public Parity Parity { get { return parity; } set { parity = value; OnPropertyChanged("Parity"); } }
        public int DataBits { get { return dataBits; } set { dataBits = value; OnPropertyChanged("DataBits"); } }
        public Handshake Handshake { get { return handshake; } set { handshake = value; OnPropertyChanged("Handshake"); } }
        public StopBits Stopbits { get { return stopbits; } set { stopbits = value; OnPropertyChanged("Stopbits"); } }
        public int FetchInterval { get { return fetchInterval; } set { fetchInterval = value; OnPropertyChanged("FetchInterval"); } }
        public bool IsTcpMode { get { return isTcpMode;  } set { isTcpMode = value; OnPropertyChanged("IsTcpMode"); OnPropertyChanged("IsComMode"); } }
        /// <summary>
        /// Stores the negation in the shared field, so setting IsComMode = true makes IsTcpMode
        /// read false; each setter raises both names.
        /// </summary>
        public bool IsComMode { get { return !isTcpMode;  } set { isTcpMode = !value; OnPropertyChanged("IsComMode"); OnPropertyChanged("IsTcpMode"); } }

        public string Tcp_ip { get { return tcp_ip; } set { tcp_ip = value; OnPropertyChanged("Tcp_ip"); } }
        public int Tcp_port { get { return tcp_port; } set { tcp_port = value; OnPropertyChanged("Tcp_port"); } }

        private string[] ports;
        private string port;
        private int baudRate;
        private Parity parity;
        private int dataBits;
        private Handshake handshake;
        private StopBits stopbits;
        private int fetchInterval;
        private bool isTcpMode;

        private string tcp_ip;
        private int tcp_port;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first so that a subscriber removed between the null
        /// check and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
           var handler = PropertyChanged;
               if (handler != null)
                  handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The private parameterless constructor forces callers to supply an Environment, because every
    /// property reads straight from source.
    /// </summary>
    public class EnvViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        private EnvViewModel() {
        }
        public EnvViewModel(DataConnector.Environment env) {
            source = env;
        }

        private DataConnector.Environment source;
        public DataConnector.Environment Source {
            private set { } //wtf, read bindings, do not need write
            get { return source; }
        }
        public double Temp { get { return source.Temp; } set { source.Temp = value; OnPropertyChanged("Temp"); } }
        public double Press { get { return source.Press; } set { source.Press = value; OnPropertyChanged("Press"); } }
        public double Humidity { get { return source.Humidity; } set { source.Humidity = value; OnPropertyChanged("Humidity"); } }
        public double Ips_gap { get { return source.Ips_gap; } set { source.Ips_gap = value; OnPropertyChanged("Ips_gap"); } }
        public Gas Gas { get { return source.Gas; } set { source.Gas = value; OnPropertyChanged("Gas"); OnPropertyChanged("Gas_string"); } }
        /// <summary>
        /// Maps each Gas value to the display text from Settings.STR; only Air and Nitrous are
        /// keys.
        /// </summary>
        public static Dictionary<Gas, string> GasList = new Dictionary<Gas, string>()
        {
            { Gas.Air, Settings.STR("Air", false) },
            { Gas.Nitrous, Settings.STR("Nitrous", false) },
        };
        /// <summary>
        /// Looks the text up through Settings.STR directly rather than through GasList, so it
        /// is read-only and computed on each get.
        /// </summary>
        public string Gas_string { get { return Settings.STR(source.Gas.ToString(), false); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raising PropertyChanged with an empty name tells WPF that all properties changed, so
        /// every binding re-reads its value and queries the indexer below again, refreshing the
        /// error display after the source was changed elsewhere.
        /// </summary>
        public void UpdateValidation() {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// IDataErrorInfo lookup: an empty string means valid, and any other text is the message
        /// shown for that binding. Bounds are inclusive, so Temp 18 or 28 passes while 17.9 fails,
        /// and Press 106.7 passes while 106.8 fails. Unlisted names are always valid.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string result = string.Empty;
                switch (name)
                {
                    case "Temp":
                        if (Temp < 18 || Temp > 28) result = "Температура должна быть в пределах от 18 до 28 °C";
                        break;
                    case "Press":
                        if (Press < 84 || Press > 106.7) result = "Атм. давление должно быть в пределах от 84 до 106.7 кПа";
                        break;
                    case "Humidity":
                        if (Humidity < 20 || Humidity > 80) result = "Влажность воздуха должна быть в пределах от 20% до 80%";
                        break;
                    case "Ips_gap":
                        if (Ips_gap < -1000 || Ips_gap > 1000) result = "Разница уровней должна быть в пределах от -1000 до +1000 мм";
                        break;
                }
                return result;
            }
        }
        public string Error {
            get { return "wtf??"; }
        }
    }

    /// <summary>
    /// Wraps one gauge and keeps a reference to the owning DeviceViewModel so that edits to the
    /// number can reset that parent's header and visibility values.
    /// </summary>
    public class IPSViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Display names for the four gauge modifications; _Name indexes this dictionary with
        /// ips.mod.
        /// </summary>
        public static Dictionary<IPS_Mod, string> Name { get; set; } = new Dictionary<IPS_Mod, string>()
        {
            { IPS_Mod.MPA0205, Settings.STR("MPA0205", false) },
            { IPS_Mod.MPA14, Settings.STR("MPA14", false) },
            { IPS_Mod.MPA1025, Settings.STR("MPA1025", false) },
            { IPS_Mod.MPA50100, Settings.STR("MPA50100", false) },
        };
        private IPS ips;
        private DeviceViewModel parent;

        private IPSViewModel() { }
        public IPSViewModel(IPS ips, DeviceViewModel parent) {
            this.ips = ips;
            this.parent = parent;
        }
        public IPS Source {
            private set { } //wtf, read bindings, do not need write
            get { return ips; }
        }

        public IPS_Mod Mod { get { return ips.mod; } set { ips.mod = value; OnPropertyChanged("Mod"); OnPropertyChanged("_Name"); } }
        public string _Name { get { return Name[ips.mod]; } set { } }
        /// <summary>
        /// After storing the number, sets parent.IpsHeader and parent.IpsVisible to null; the
        /// public constructor takes the parent, and a null parent would throw here.
        /// </summary>
        public string Number { get { return ips.number; } set { ips.number = value; OnPropertyChanged("Number"); parent.IpsHeader = null; parent.IpsVisible = null;} }
        public decimal A_0_Prop { get { return ips.A_0; } set { ips.A_0 = value; OnPropertyChanged("A_0_Prop"); } }
        /// <summary>
        /// Calls ips.Update_m_r after storing m_a and then notifies M_r as well, so the screen
        /// re-reads the value that Update_m_r produces; Ro below follows the same order.
        /// </summary>
        public decimal M_a { get { return ips.m_a; } set { ips.m_a = value; ips.Update_m_r(); OnPropertyChanged("M_a"); OnPropertyChanged("M_r"); } }
        public decimal Ro { get { return ips.ro; } set { ips.ro = value; ips.Update_m_r(); OnPropertyChanged("Ro"); OnPropertyChanged("M_r"); } }
        public decimal Alfa { get { return ips.alfa; } set { ips.alfa = value; OnPropertyChanged("Alfa"); } }
        public decimal Beta { get { return ips.beta; } set { ips.beta = value; OnPropertyChanged("Beta"); } }
        /// <summary>
        /// The getter rounds ips.m_r to 7 places through DataConnector.Math.Round for display,
        /// while the setter stores the given value unrounded.
        /// </summary>
        public decimal M_r { get { return DataConnector.Math.Round(ips.m_r, 7); } set { ips.m_r = value; OnPropertyChanged("M_r"); } }
        public decimal Upper_limit { get { return ips.upper_limit; } set { ips.upper_limit = value; OnPropertyChanged("Upper_limit"); } }
        /// <summary>
        /// Always reads true; the setter only raises the notification and stores nothing.
        /// </summary>
        public bool IsChecked { get { return true; } set { OnPropertyChanged("IsChecked"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Number fails when it is null, empty or whitespace, and the ?. operator keeps a null
        /// number from throwing. Upper_limit is entered in MPa but compared after multiplying by
        /// 1000 against the source limits. For example, with lower_limit 500 and max_upper_limit
        /// 25000, a value of 0.5 gives 500, which is not above 500 and fails, while 25 gives 25000
        /// and passes. The lower bound is therefore exclusive and the upper bound inclusive.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string result = string.Empty;
                switch (name)
                {
                    case "Number":
                        if (string.IsNullOrEmpty(this.Number?.Trim()))
                            result = "Номер не может быть пустым"; break;
                    case "Upper_limit":
                        if (Upper_limit * 1000.0M > Source.lower_limit && Upper_limit * 1000.0M <= Source.max_upper_limit) { }
                        else result = "ВПИ должен быть в пределах от "+ (Source.lower_limit / 1000.0M) + " до " + (Source.max_upper_limit / 1000.0M) + " МПа"; break;
                }
                return result;
            }
        }

        public string Error
        {
            get
            {
                return string.Empty;
            }
        }
    }

    public class LoadViewModel : INotifyPropertyChanged
    {
        public static Dictionary<LoadType, string> LoadTypeName { get; set; } = new Dictionary<LoadType, string>()
        {
            { LoadType.Load, Settings.STR("Load", false) },
            { LoadType.Plate, Settings.STR("Plate", false) },
            { LoadType.Cap, Settings.STR("Cap", false) },
            { LoadType.Bowl, Settings.STR("Bowl", false) },
            { LoadType.Weight, Settings.STR("Weight", false) },
        };
        /// <summary>
        /// Lets XAML bind IsChecked[i] to whether gauge i in the device's ips list is linked to
        /// this load; it holds the list it is given and the load ID captured at construction.
        /// </summary>
        public class IsCheckedIndexer
        {
            List<DataConnector.IPS> connectedIPS;
            int loadID;

            IsCheckedIndexer() { }
            public IsCheckedIndexer(List<DataConnector.IPS> connectedIPS, int loadID)
            {
                this.connectedIPS = connectedIPS;
                this.loadID = loadID;
            }

            public bool this[int index]
            {
                get
                {
                    // Reading an index past the end yields false instead of throwing; the setter
                    // has no such check.
                    return index < connectedIPS.Count && connectedIPS[index].connectedLoadIDs.Contains(loadID);
                }
                set
                {
                    // The setter toggles and ignores the assigned value: if the ID is absent it is
                    // added, otherwise it is removed, so each assignment flips the link.
                    if(!connectedIPS[index].connectedLoadIDs.Contains(loadID))
                        connectedIPS[index].connectedLoadIDs.Add(loadID);
                    else
                        connectedIPS[index].connectedLoadIDs.Remove(loadID);
                }
            }

        }

        private Load load;
        private DataConnector.Device parentDevice;
        private IsCheckedIndexer isChecked;

        private LoadViewModel() { }
        public LoadViewModel(Load load, DataConnector.Device parentDevice) {
            this.load = load;
            this.parentDevice = parentDevice;
            // The indexer captures load.ID now; a later change through the ID setter does not
            // reach it.
            this.isChecked = new IsCheckedIndexer(parentDevice.ips, load.ID);
        }
        public Load Source {
            private set { } //wtf, read bindings, do not need write
            get { return load; }
        }
        public int ID { get { return load.ID; } set { load.ID = value; } }
        /// <summary>
        /// int.MaxValue marks a load without a number (type Weight) and is shown as an empty
        /// string.
        /// </summary>
        public string Number { get { return load.number == int.MaxValue ? "" : (load.number.ToString()); } }
        public string Name { get { return load.name; } set { load.name = value; OnPropertyChanged("Name"); } }
        public bool IsRequired { get { return load.isRequired; } set { load.isRequired = value; OnPropertyChanged("IsRequired"); } }
        public bool IsFixedName { get { return load.isFixedName; } set { load.isFixedName = value; OnPropertyChanged("IsFixedName"); } }
        public bool IsAdded { get { return load.isAdded; } set { load.isAdded = value; OnPropertyChanged("IsAdded"); } }
        /// <summary>
        /// Switching to Weight sets number to the int.MaxValue marker. Switching from Weight to
        /// another type (number still int.MaxValue) takes a new number from
        /// parentDevice.GetNumberforLoad(). A change between two numbered types, for example Plate
        /// to Cap, keeps the existing number.
        /// </summary>
        public LoadType Type { get { return load.type; } set {
                                                                load.type = value;
                                                                if (value == LoadType.Weight)
                                                                    load.number = int.MaxValue;
                                                                else if (load.number == int.MaxValue)
                                                                    load.number = parentDevice.GetNumberforLoad();
                                                                OnPropertyChanged("Type");
                                                                OnPropertyChanged("TypeStr");
                                                                OnPropertyChanged("Number");
            }
        }
            
        public string TypeStr { get { return LoadTypeName[load.type]; } }
        /// <summary>
        /// Read-only view of load.m_r rounded to 7 places; the M_a and Ro setters notify "M_r" so
        /// the screen re-reads it.
        /// </summary>
        public decimal M_r { get { return DataConnector.Math.Round(load.m_r, 7); } private set { } }
        public decimal M_a { get { return load.m_a; } set { load.m_a = value; OnPropertyChanged("M_a"); OnPropertyChanged("M_r"); } }
        public decimal Ro { get { return load.ro; } set { load.ro = value; OnPropertyChanged("Ro"); OnPropertyChanged("M_r"); } }
        public IsCheckedIndexer IsChecked { get { return isChecked; } set { } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Wraps a coefficient pair; A and B write straight into it.
    /// </summary>
    public class PairViewModel : INotifyPropertyChanged
    {
        private Pair source;
        private PairViewModel() { }
        public PairViewModel(Pair pair) {
            // Rejects a null pair immediately because every property dereferences source.
            if(pair == null) throw new Exception("Parameter 'pair' cannot be null");
            source = pair;
        }

        public decimal A { get { return source.A; } set { source.A = value; OnPropertyChanged("A"); } }
        public decimal B { get { return source.B; } set { source.B = value; OnPropertyChanged("B"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }
    }

}
