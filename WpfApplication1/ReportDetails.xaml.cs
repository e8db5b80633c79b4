/*
 * Displays one measurement result in a borderless popup placed under a screen point, and closes it
 * on OK or when it loses focus. The constructor fills in the title, data context and gas label.
 * Placement waits for Loaded, when the rendered width and the display scaling are known.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfApplication1
{
    /// <summary>
    /// Логика взаимодействия для ReportDetails.xaml
    /// </summary>
    public partial class ReportDetails : Window
    {
        private Point bindLocation;

        public ReportDetails(ReportItemViewModel vm, Point bindLocation = new Point())
        {
            InitializeComponent();
            this.Title = "Результат измерения №" + vm.RecordID;
            this.DataContext = vm;
            GasLabel.Content = EnvViewModel.GasList[vm.Source.Settings.Environment.Gas];
            this.bindLocation = bindLocation;
            this.AllowsTransparency = true;
            this.WindowStyle = System.Windows.WindowStyle.None;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var source = PresentationSource.FromVisual(this);
            double dpiFactorX = source.CompositionTarget.TransformToDevice.M11;
            double dpiFactorY = source.CompositionTarget.TransformToDevice.M22;

            // The point is divided by the device scale to get window units. At a factor of 1.5, a
            // point X of 900 gives 600; subtracting ActualWidth puts the right edge at the point.
            this.Left = bindLocation.X/dpiFactorX - this.ActualWidth;
            this.Top = (bindLocation.Y + 10)/ dpiFactorY;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            // Either focus-loss event closes the popup, so clicking elsewhere dismisses it. Any
            // exception from Close is discarded.
            try
            {
                Close();
            }
            catch {}
        }

        private void Window_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                Close();
            }
            catch { }
        }
    }
}
