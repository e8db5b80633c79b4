/*
 * Wraps report data for display. ReportDataViewModel exposes a report's header fields and turns
 * each ReportItem into a ReportItemViewModel on every read of ReportItems. Each item view model
 * passes edits straight to its ReportItem; for values that feed Pressure_diff, it also raises
 * Pressure_diff so the difference refreshes. Device values such as g, the IPS name and the load
 * wrappers are looked up on each read through the item's Settings and its device. Status and
 * environment are wrapped anew every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WpfApplication1
{
    /// <summary>
    /// Viewmodel for 'ReportItem'
    /// </summary>
    public class ReportItemViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// All properties read and write this item directly.
        /// </summary>
        private DocumentConnector.ReportItem source;
        private ReportItemViewModel() { }
        public ReportItemViewModel(DocumentConnector.ReportItem source)
        {
            this.source = source;
        }

        public DocumentConnector.ReportItem Source
        {
            get => source;
            private set { }
        }

        public int RecordID
        {
            get => source.RecordID;
            set
            {
                source.RecordID = value;
                OnPropertyChanged("RecordID");
            }
        }

        public decimal Pressure_mpa
        {
            get => source.Pressure_mpa;
            set
            {
                source.Pressure_mpa = value;
                OnPropertyChanged("Pressure_mpa");
                // Pressure_diff is read from the item, so it is announced here too; otherwise a
                // bound difference would stay stale after Pressure_mpa changes.
                OnPropertyChanged("Pressure_diff");
            }
        }

        public decimal Pressure_actual
        {
            get => source.Pressure_actual;
            set
            {
                source.Pressure_actual = value;
                OnPropertyChanged("Pressure_actual");
                OnPropertyChanged("Pressure_diff");
            }
        }

        /// <summary>
        /// The setter discards any value, so the difference always comes from the source item.
        /// </summary>
        public decimal Pressure_diff
        {
            get => source.Pressure_diff;
            private set { }
        }

        public decimal Loads_mass
        {
            get => source.Loads_mass;
            set
            {
                source.Loads_mass = value;
                OnPropertyChanged("Loads_mass");
            }
        }

        public StatusViewModel Device_status
        {
            // A new StatusViewModel is made on every read, so bindings get a fresh wrapper each
            // time rather than a shared one.
            get => new StatusViewModel(source.Device_status);
            private set { }
        }

        public decimal FallAccel { get => source.Settings.GetDevice().g; }

        public string IPS_name
        {
            get
            {
                // The selected IPS index from the item's status picks the device's IPS. That IPS's
                // mod value, converted to text, is the key passed to Settings.STR for the display
                // name.
                int index = source.Device_status.SelectedIPSindex;
                return DataConnector.Settings.STR(source.Settings.GetDevice().ips[index].mod.ToString());
            }
        }

        public string MeasurementUnits
        {
            // The units are shown by their enum name run through Settings.STR; the empty setter
            // lets a two-way binding assign without any effect.
            get => DataConnector.Settings.STR(source.Device_status.Units.ToString());
            set { }
        }

        public EnvViewModel Environment_status
        {
            get
            {
                return new EnvViewModel(source.Settings.Environment);
            }
            // Assigning only raises the notification, so the view re-reads a new EnvViewModel
            // built from the current environment.
            set
            {
                OnPropertyChanged("Environment_status");
            }
        }

        public string LoadsNameList
        {
            get
            {
                string temp = "";
                // The loop starts at index 1, so the first load is not listed. Weights, which carry
                // no number, show by name and the others by "№" and number, each followed by
                // ", ". For example, loads [first, weight "A", number 7] give "A, №7, " before
                // trimming.
                for (int i = 1; i < source.Loads.Count; i++)
                {
                    DataConnector.Load load = source.Loads[i];
                    if (load.type == DataConnector.LoadType.Weight)
                        temp += (load.name + ", ");
                    else
                        temp += ("№" + load.number.ToString() + ", ");
                }
                // With fewer than two loads the text is empty and is returned as is; otherwise the
                // trailing ", " is cut, giving "A, №7".
                if (temp.Length < 2)
                    return temp;
                return temp.Substring(0, temp.Length - 2);
            }
        }

        public List<LoadViewModel> Loads
        {
            get
            {
                // Unlike the name list, this wraps every load, including the first, each paired
                // with the device from the item's settings.
                List<LoadViewModel> temp = new List<LoadViewModel>(source.Loads.Count);
                foreach (DataConnector.Load load in source.Loads)
                {
                    temp.Add(new LoadViewModel(load, source.Settings.GetDevice()));
                }
                return temp;
            }
            set => OnPropertyChanged("Loads");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Viewmodel for 'ReportData'
    /// </summary>
    public class ReportDataViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private DocumentConnector.ReportData source;
        private ReportDataViewModel() { }
        public ReportDataViewModel(DocumentConnector.ReportData source)
        {
            this.source = source;
        }

        public DocumentConnector.ReportData Source
        {
            get => source;
            private set { }
        }

        public string Check_device_name
        {
            get
            {
                // A null or empty name is shown as a fixed placeholder, but the stored value stays
                // empty until the setter writes one.
                if (string.IsNullOrEmpty(source.check_device_name))
                    return "Поверяемое СИ";
                else
                    return source.check_device_name;
            }
            set
            {
                source.check_device_name = value;
                OnPropertyChanged("Check_device_name");
            }
        }

        public string Check_device_number
        {
            get => source.check_device_number;
            set
            {
                source.check_device_number = value;
                OnPropertyChanged("Check_device_number");
            }
        }

        public string number
        {
            get => source.number;
            set
            {
                source.number = value;
                OnPropertyChanged("number");
            }
        }

        public string FIO
        {
            get => source.FIO;
            set
            {
                source.FIO = value;
                OnPropertyChanged("FIO");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<ReportItemViewModel> ReportItems
        {
            get
            {
                System.Collections.ObjectModel.ObservableCollection<ReportItemViewModel> itemList = new System.Collections.ObjectModel.ObservableCollection<ReportItemViewModel>();
                // Fresh wrappers are made on each read, so adding to or removing from the returned
                // collection does not change reportItems.
                foreach (DocumentConnector.ReportItem item in source.reportItems)
                {
                    itemList.Add(new ReportItemViewModel(item));
                }
                return itemList;
            }
            private set { }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
