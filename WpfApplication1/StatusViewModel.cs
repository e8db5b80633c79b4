/*
 * Wraps a Status object for WPF binding, turning its raw fields into display strings, a count and
 * Visibility values. Each getter reads Source at the moment it is called, and the empty setters
 * discard any value a binding writes back. The two conditional Visibility properties fall back to
 * IsDataVisible, so they can only be Visible when Source is connected.
 */
using System.Windows;
using DataConnector;

namespace WpfApplication1
{
    public class StatusViewModel
    {
        
        /// <summary>
        /// Two fixed decimals, e.g. 21.456 becomes "21.46"; the decimal separator follows the
        /// current culture.
        /// </summary>
        public string Temp { get { return Source.temp.ToString("0.00"); } set { } }
        /// <summary>
        /// Values above 100 show a fixed label instead of the number; exactly 100 still prints
        /// "100".
        /// </summary>
        public string Press { get { return Source.press > 100 ? "Перегр…" : Source.press.ToString(); } set { } }
        public int Ips
        {
            get
            {
                // Counts the true flags among the four, giving 0 to 4; e.g. ips1 and ips3 set
                // gives 2.
                int numWorkingIps = 0;
                
                if (Source.ips1)
                    numWorkingIps++;
                if (Source.ips2)
                    numWorkingIps++;
                if (Source.ips3)
                    numWorkingIps++;
                if (Source.ips4)
                    numWorkingIps++;

                return numWorkingIps;
            }
            set { }
        }
        public string Vacuum { get { return Source.vacuum.ToString("0.00"); } set { } }
        public string Vacuum_reset { get { return Source.vacuum_reset ? "Вкл" : "Выкл"; } set { } }
        public string Manual { get { return Source.manual ? "Вкл" : "Выкл"; } set { } }
        public string Auto { get { return Source.auto ? "Вкл" : "Выкл"; } set { } }

        public StatusViewModel()
        {
            Source = new Status();
        }

        public StatusViewModel(Status stat)
        {
            Source = stat;
        }

        private static StatusViewModel CreateFromStatus(Status stat)
        {
            // The object initializer runs the parameterless constructor first, which builds a new
            // Status that stat then replaces.
            return new StatusViewModel
            {
                Source = stat
            };
        }

        public Status Source { get; private set; }

        public Visibility IsDataVisible
        {
            get
            {
                // Hidden keeps the element's layout space, unlike Collapsed.
                if (Source != null && Source.isConnected)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        public Visibility IsPressureVisible
        {
            get
            {
                // Overpressure mode hides the pressure even while connected; any other mode
                // follows the connection state.
                if (Source != null && Source.Mode == PressureMode.Overpressure)
                {
                    return Visibility.Hidden;
                }
                else 
                {
                    return IsDataVisible;
                }
            }
        }

        public Visibility IsIPSStateVisible
        {
            get
            {
                // A null Source reaches IsDataVisible, which also returns Hidden.
                if (Source != null && !Source.auto)
                {
                    return Visibility.Hidden;
                }
                else
                {
                    return IsDataVisible;
                }
            }
        }
        
    }
}
