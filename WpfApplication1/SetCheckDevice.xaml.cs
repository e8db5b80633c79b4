/*
 * A dialog that collects four strings through bindings to its own properties. OK sets
 * `DialogResult` to true and the other button sets it to false, after which the caller reads the
 * properties.
 */
using System.Windows;

namespace WpfApplication1
{
    /// <summary>
    /// Логика взаимодействия для SetCheckDevice.xaml
    /// </summary>
    public partial class SetCheckDevice : Window
    {
       
        public SetCheckDevice(Point location)
        {
            DataContext = this;
            InitializeComponent();

            // Places the window to the left of the given point. For example, X = 800 and Width =
            // 300 give Left = 476.
            Left = location.X - this.Width - 24;
            Top = location.Y;

            NameTextBox.Focus();
        }

        public string DeviceName { get; set; }

        public string DeviceNumber { get; set; }

        public string ReportNumber { get; set; }

        public string FIO { get; set; }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
