/*
 * Wraps a DataConnector Device so screens can bind to and edit it. Scalar properties write
 * straight through to the device and raise change notifications. T, P and Coeff are copied into
 * observable collections once, at construction, so UpdateCoeff must be called after the device
 * recalculates its coefficients to rebuild the Coeff copy. Ips, Loads and LoadsAdded build fresh
 * wrapper lists on every read. The string indexer supplies IDataErrorInfo checks for the name, the
 * ID and G, and two nested indexers return a value by position, with neutral values past the end
 * of the list.
 */
using DataConnector;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace WpfApplication1
{
    public class DeviceViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// The wrapped device; every property reads and writes it directly, so edits reach the
        /// model immediately.
        /// </summary>
        private Device dev;
        private DeviceViewModel() { }
        public DeviceViewModel(Device dev)
        {
            // A null device is rejected up front, because every property dereferences it without
            // further checks.
            if (dev == null)
                throw new Exception("Parameter 'dev' cannot be null");
            this.dev = dev;
            // Both indexers keep a reference to the device's own IPS list, so they follow later
            // changes to that list.
            this.ipsVisible = new IpsVisibleIndexer(dev.ips);
            this.ipsHeader = new IpsHeaderIndexer(dev.ips);
            this.PreciseClassList = DataConnector.Device.PreciseClass; 
            // These are new lists filled from the device's lists, so adding or removing rows here
            // does not change dev.T, dev.P or dev.Coeff themselves.
            this.T = new ObservableCollection<Pair>(dev.T);
            this.P = new ObservableCollection<Pair>(dev.P);
            this.Coeff = new ObservableCollection<Pair>(dev.Coeff);
        }

        public DataConnector.Device Source
        {
            get => dev;
            private set { }
        }

        public string Name
        {
            get => dev.Name;
            set
            {
                dev.Name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Id
        {
            get => dev.ID;
            set
            {
                dev.ID = value;
                OnPropertyChanged("Id");
            }
        }

        public double Precise_class
        {
            get => dev.precise_class;
            set
            {
                dev.precise_class = value;
                OnPropertyChanged("Precise_class");
            }
        }

        /// <summary>
        /// Need to recalculate Coeff collection after T and P update
        /// </summary>
        public void UpdateCoeff()
        {
            // The device recomputes its coefficients first, and only then is the local copy
            // rebuilt and "Coeff" raised, so a view bound to Coeff shows the new table.
            dev.UpdateCoeff();
            this.Coeff = new ObservableCollection<Pair>(dev.Coeff);
            OnPropertyChanged("Coeff");
        }

        public decimal G
        {
            get => dev.g;
            set
            {
                dev.g = value;
                OnPropertyChanged("G");
            }
        }

        public ObservableCollection<IPSViewModel> Ips
        {
            get
            {
                // A new list of new wrappers is built on every read, so adding to or removing from
                // the returned collection does not change dev.ips.
                ObservableCollection<IPSViewModel> ipsList = new ObservableCollection<IPSViewModel>();
                foreach (IPS ips in dev.ips)
                {
                    ipsList.Add(new IPSViewModel(ips, this)); // 'this' for callback notifyPropertyChanged
                }
                return ipsList;
            }
            set { }
        }

        public ObservableCollection<LoadViewModel> Loads
        {
            get
            {
                // Follows the same pattern as Ips: each read wraps dev.loads anew and passes the
                // device along with each load.
                ObservableCollection<LoadViewModel> loadList = new ObservableCollection<LoadViewModel>();
                foreach (Load load in dev.loads)
                {
                    loadList.Add(new LoadViewModel(load, Source));
                }
                return loadList;
            }
            set { }
        }

        public ObservableCollection<LoadViewModel> LoadsAdded
        {
            get
            {
                ObservableCollection<LoadViewModel> loadList = new ObservableCollection<LoadViewModel>();
                // Works the same way as Loads, but is built from the separate dev.customLoads
                // list.
                foreach (Load load in dev.customLoads)
                {
                    loadList.Add(new LoadViewModel(load, Source));
                }
                return loadList;
            }
            private set { }
        }

        public double[] PreciseClassList { get; set; }

        #region >>>>  Collections  <<<<

        public ObservableCollection<Pair> T { get; set; }

        public ObservableCollection<Pair> P { get; set; }

        public ObservableCollection<Pair> Coeff { get; set; }


        public Visibility IsDeleteTRowButtonVisibility
        {
            get
            {
                // Rows can be deleted only while the table has more than five. For example, with 6
                // rows the button is Visible, and after one deletion it is Hidden.
                return T.Count <= 5 ? Visibility.Hidden : Visibility.Visible;
            }
            // The setter stores nothing; assigning any value only raises the notification, so
            // bindings re-read the getter after T changes.
            set => OnPropertyChanged("IsDeleteTRowButtonVisibility");
        }

        public Visibility IsDeletePRowButtonVisibility
        {
            get
            {
                return P.Count <= 5 ? Visibility.Hidden : Visibility.Visible;
            }
            set => OnPropertyChanged("IsDeletePRowButtonVisibility");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region IDataErrorInfo 

        private IpsHeaderIndexer ipsHeader;
        public IpsHeaderIndexer IpsHeader
        {
            get => ipsHeader;
            set
            {
                OnPropertyChanged("IpsHeader");
            }
        }

        private IpsVisibleIndexer ipsVisible;
        public IpsVisibleIndexer IpsVisible
        {
            get => ipsVisible;
            set
            {
                OnPropertyChanged("IpsVisible");
            }
        }

        public string this[string name]
        {
            get
            {
                // An empty string means valid. A property name not listed below, or a listed one
                // that passes its check, yields no message.
                string result = string.Empty;
                switch (name)
                {
                    // The when-guards let Name and Id fall through to the empty result when they
                    // hold non-blank text; null or whitespace-only text counts as empty.
                    case "Name" when string.IsNullOrEmpty(Name?.Trim()):
                        result = "Название не может быть пустым";
                        break;
                    case "Id" when string.IsNullOrEmpty(Id?.Trim()):
                        result = "Номер не может быть пустым";
                        break;
                    case "G":
                        // G is flagged only when it is above 100; exactly 100 passes.
                        if (G > 100)
                        {
                            result = "atata";
                        }
                        break;
                }
                return result;
            }
        }
        /// <summary>
        /// No object-level error is reported, only the per-property messages from the indexer
        /// above.
        /// </summary>
        public string Error => string.Empty;

        public class IpsHeaderIndexer
        {
            private List<IPS> ipsList;
            private IpsHeaderIndexer() { }
            public IpsHeaderIndexer(List<IPS> ipsList)
            {
                this.ipsList = ipsList;
            }
            public string this[int index]
            {
                get
                {
                    // Indexes at or past the end return an empty header instead of throwing, so a
                    // view can ask for more positions than there are IPS entries.
                    if (ipsList.Count <= index)
                        return "";
                    return ipsList[index].number;
                }
                private set { }
            }
        }
        public class IpsVisibleIndexer
        {
            List<IPS> ipsList;
            private IpsVisibleIndexer() { }
            public IpsVisibleIndexer(List<IPS> ipsList)
            {
                this.ipsList = ipsList;
            }
            public double this[int index]
            {
                get
                {
                    // Indexes past the end yield 0, and every existing entry yields 32; the IPS
                    // itself is not inspected.
                    if (ipsList.Count <= index)
                        return 0;
                    return 32;
                }
                private set { }
            }
        }

        #endregion
    }
}
