/*
 * Settings page for editing environment and connection parameters, testing a connection, and
 * saving the result to the shared settings. The constructor copies the stored settings into two
 * view models and fills the gas and port dropdowns with buttons. Saving validates every control in
 * the logical tree, copies the view-model values back into the shared settings and calls Save; on
 * success it stops the shared worker, and the CompleteSave callback builds and starts a new worker
 * from the saved settings. Testing stops the worker, runs a separate worker on cloned settings in
 * a new thread, and then restarts the stopped worker. Each worker callback re-dispatches itself
 * onto the UI thread before it touches any control.
 */
namespace WpfApplication1
{
    using DataConnector;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Xceed.Wpf.Toolkit;
    using System.Threading;

    public partial class SettingsPage : Page
    {

        /// <summary>
        /// Holds the shared settings, the running worker and the UI thread reference that the
        /// callbacks compare against.
        /// </summary>
        private SharedResources res;
        /// <summary>
        /// The command is static and shared by every page instance, but each instance adds its own
        /// command and key bindings in the constructor.
        /// </summary>
        public static RoutedCommand SaveDeviceCommand = new RoutedCommand();

        public EnvViewModel Environment { get; set; }
        public ConnectViewModel Connection { get; set; }

        public SettingsPage(SharedResources resources)
        {
            InitializeComponent();
            this.res = resources;

            // XAML binding paths resolve against this page, so they reach the Environment and
            // Connection properties.
            this.DataContext = this;
            // The environment view model is built from the stored environment object. The
            // connection view model is filled field by field, with the available port names taken
            // from Settings.GetPortList.
            this.Environment = new EnvViewModel(this.res.settings.Environment);
            this.Connection = new ConnectViewModel
            {
                BaudRate = this.res.settings.Connection.BaudRate,
                DataBits = this.res.settings.Connection.DataBits,
                FetchInterval = this.res.settings.Connection.FetchInterval,
                Handshake = this.res.settings.Connection.Handshake,
                IsTcpMode = this.res.settings.Connection.IsTcpMode,
                Parity = this.res.settings.Connection.Parity,
                Port = this.res.settings.Connection.Port,
                Ports = Settings.GetPortList(),
                Stopbits = this.res.settings.Connection.Stopbits,
                Tcp_ip = this.res.settings.Connection.Tcp_ip,
                Tcp_port = this.res.settings.Connection.Tcp_port
            };

            //Bindings to gas and port comboboxes
            foreach (KeyValuePair<Gas, string> item in EnvViewModel.GasList)
            {
                // Tag carries the Gas key, so the click handler gets the value back without
                // parsing the displayed text.
                Button item_button = new Button() { Style = (Style)this.FindResource("ComboboxItemStyle"), Content = item.Value, Tag = item.Key };
                item_button.Click += this.GasComboItemButton_Click;
                ((StackPanel)GasComboBox.DropDownContent).Children.Add(item_button);
            }
            // The closed dropdown shows the display name of the stored gas. Tag keeps the key
            // itself.
            this.GasComboBox.Content = EnvViewModel.GasList[this.res.settings.Environment.Gas];
            this.GasComboBox.Tag = this.res.settings.Environment.Gas;

            foreach (string item in Connection.Ports)
            {
                // For ports the displayed text and the Tag are the same string.
                Button item_button = new Button() { Style = (Style)this.FindResource("ComboboxItemStyle"), Content = item, Tag = item };
                item_button.Click += this.PortComboItemButton_Click;
                ((StackPanel)PortComboBox.DropDownContent).Children.Add(item_button);
            }
            // The stored port is shown even if it is not among the ports listed now.
            this.PortComboBox.Content = Connection.Port;

            // Bindings to save
            CommandBinding commandBinding = new CommandBinding(SaveDeviceCommand, SaveDeviceCommandExecute);
            // Ctrl+S fires SaveDeviceCommand, which is handled by SaveDeviceCommandExecute and
            // reaches the same save path as the button.
            this.CommandBindings.Add(commandBinding);
            KeyGesture keyGesture = new KeyGesture(Key.S, ModifierKeys.Control);
            InputBinding inputBinding = new InputBinding(SaveDeviceCommand, keyGesture);
            this.InputBindings.Add(inputBinding);
        }

        private void PortComboItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the view model is updated here. The shared settings get the new port when Save
            // copies it across.
            this.Connection.Port = (string)((Button)sender).Tag;
            this.PortComboBox.Content = this.Connection.Port;
            this.PortComboBox.IsOpen = false;
        }

        private void GasComboItemButton_Click(object sender, RoutedEventArgs e)
        {
            // The chosen gas is written straight into the shared settings object, not into the
            // Environment view model. The dropdown text and Tag are then refreshed from that
            // value.
            this.res.settings.Environment.Gas = (Gas)((Button)sender).Tag;
            this.GasComboBox.Content = EnvViewModel.GasList[this.res.settings.Environment.Gas];
            this.GasComboBox.Tag = this.res.settings.Environment.Gas;
            this.GasComboBox.IsOpen = false;
        }

        private void SaveDeviceCommandExecute(object sender, ExecutedRoutedEventArgs e)
        {
            // Null arguments are fine, because SaveBtn_Click reads neither its sender nor its
            // event args.
            this.SaveBtn_Click(null, null);
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // If any control has a validation error, a message is shown and the method returns.
            // The settings are left untouched and the buttons stay enabled.
            if (!IsValid(this))
            {
                this.ConnectionSuccessLabel.IsEnabled = false;
                this.ConnectionSuccessLabel.Content = "На форме имеются некорректно заполненные поля. Сохранение не возможно.";
                this.ConnectionSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xd0, 0x02, 0x1b));
                this.ConnectionSuccessLabel.IsEnabled = true;
                this.ConnectionSuccessLabel.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            // Both buttons stay disabled until CompleteSave restarts the worker, or until the
            // failure branch below turns them back on.
            SaveBtn.IsEnabled = false;
            testConnect.IsEnabled = false;
            res.settings.Environment.Gas = Environment.Gas;
            res.settings.Environment.Humidity = Environment.Humidity;
            res.settings.Environment.Ips_gap = Environment.Ips_gap;
            res.settings.Environment.Press = Environment.Press;
            res.settings.Environment.Temp = Environment.Temp;
            res.settings.Connection.BaudRate = Connection.BaudRate;
            res.settings.Connection.DataBits = Connection.DataBits;
            res.settings.Connection.FetchInterval = Connection.FetchInterval;
            res.settings.Connection.Handshake = Connection.Handshake;
            res.settings.Connection.IsTcpMode = Connection.IsTcpMode;
            res.settings.Connection.Parity = Connection.Parity;
            res.settings.Connection.Port = Connection.Port;
            res.settings.Connection.Stopbits = Connection.Stopbits;
            res.settings.Connection.Tcp_ip = Connection.Tcp_ip;
            res.settings.Connection.Tcp_port = Connection.Tcp_port;

            this.ConnectionSuccessLabel.IsEnabled = false;
            // The worker is stopped only when Save reports success, so a failed save leaves the
            // current worker running.
            bool saveSuccess = res.settings.Save();
            if (saveSuccess)
            {
                res.saveCommited = true;
                // Stop is given CompleteSave as its callback, which may run on a non-UI thread.
                res.worker.Stop(CompleteSave);
                this.ConnectionSuccessLabel.Content = "Данные сохранены";
                this.ConnectionSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xae, 0x60));
                Log.Logger.Log("Настройки сохранены.");
            }
            else
            {
                this.ConnectionSuccessLabel.Content = "Ошибка сохранения";
                this.ConnectionSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xd0, 0x02, 0x1b));
                SaveBtn.IsEnabled = true;
                testConnect.IsEnabled = true;
            }
            this.ConnectionSuccessLabel.IsEnabled = true;
            this.ConnectionSuccessLabel.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Recursive depth-first walk of the logical tree. All stops at the first child with a
        /// binding validation error. A control with no dependency-object children reduces to its
        /// own GetHasError result, because All over an empty sequence is true.
        /// </summary>
        private bool IsValid(DependencyObject obj)
        {
            // The dependency object is valid if it has no errors and all
            // of its children (that are dependency objects) are error-free.
            return !Validation.GetHasError(obj) &&
            LogicalTreeHelper.GetChildren(obj)
            .OfType<DependencyObject>()
            .All(IsValid);
        }

        private void CompleteSave(bool success)
        {
            // When called off the UI thread, the method re-enters itself through Dispatcher.Invoke
            // with the same argument and then returns. Any exception from the invoke is discarded,
            // so all work happens only in the UI-thread call.
            if (Thread.CurrentThread != res.UIthread)
            {
                try
                {
                    Dispatcher.Invoke(new OnTestCompleteDelegate(CompleteSave), success);
                }
                catch (Exception)
                {
                }
                return;
            }
            //Создаем новый worker
            res.worker = new Worker(res.settings);
            res.worker.AddCallback(res.statusUpdate);
            res.worker.Start();
            SaveBtn.IsEnabled = true;
            testConnect.IsEnabled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The label and disabled buttons show the pending test while the worker stops, and
            // PerformTest continues once Stop calls back.
            ConnectionSuccessLabel.Content = "Попытка подключения...";
            ConnectionSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xf2, 0x99, 0x4a));
            ConnectionSuccessLabel.IsEnabled = false;
            ConnectionSuccessLabel.Visibility = Visibility.Visible;
            SaveBtn.IsEnabled = false;
            testConnect.IsEnabled = false;
            //Останвливаем рабочий пток
            res.worker.Stop(PerformTest);
        }

        private void PerformTest(bool success)
        {
            if (Thread.CurrentThread != res.UIthread)
            {
                try
                {
                    Dispatcher.Invoke(new OnTestCompleteDelegate(PerformTest), success);
                }
                catch (Exception)
                {
                }
                return;
            }
            // The test uses a clone of the stored settings with only the connection fields
            // replaced by the edited values. The stored settings are not changed.
            Settings testSettings = res.settings.Clone();
            testSettings.Connection.BaudRate = Connection.BaudRate;
            testSettings.Connection.DataBits = Connection.DataBits;
            testSettings.Connection.FetchInterval = Connection.FetchInterval;
            testSettings.Connection.Handshake = Connection.Handshake;
            testSettings.Connection.IsTcpMode = Connection.IsTcpMode;
            testSettings.Connection.Parity = Connection.Parity;
            testSettings.Connection.Port = Connection.Port;
            testSettings.Connection.Stopbits = Connection.Stopbits;
            testSettings.Connection.Tcp_ip = Connection.Tcp_ip;
            testSettings.Connection.Tcp_port = Connection.Tcp_port;
            Worker connectionTester = new Worker(testSettings);

            SaveBtn.IsEnabled = false;
            testConnect.IsEnabled = false;
            //Стартуем новый тестовый поток
            new Thread(connectionTester.TestConnect).Start(new OnTestCompleteDelegate(OnTestComplete));
        }

        private void OnTestComplete(bool isSuccess)
        {
            // Same self-dispatch pattern as CompleteSave and PerformTest.
            if (Thread.CurrentThread != res.UIthread)
            {
                try
                {
                    Dispatcher.Invoke(new OnTestCompleteDelegate(OnTestComplete), isSuccess);
                }
                catch (Exception)
                {
                }
                return;
            }

            if (isSuccess)
            {
                ConnectionSuccessLabel.Content = "Соединение установлено";
                ConnectionSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x27, 0xae, 0x60));
            }
            else
            {
                ConnectionSuccessLabel.Content = "Не удалось установить соединение";
                ConnectionSuccessLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xd0, 0x02, 0x1b));
            }
            ConnectionSuccessLabel.IsEnabled = true;
            ConnectionSuccessLabel.Visibility = Visibility.Visible;

            //Возобновляем остановленный рабочий поток
            if (SharedResources.UseFakeThread)
                res.worker.StartFake();
            else
                res.worker.Start();

            SaveBtn.IsEnabled = true;
            testConnect.IsEnabled = true;
        }

        private void TextBox_CheckDecimal(object sender, TextCompositionEventArgs e)
        {
            // The text box named LevelDiff passes true to the shared decimal check, and every
            // other text box passes false.
            if (((TextBox)sender).Name == "LevelDiff")
            {
                res.TextBox_CheckDecimal(sender, e, true);
                return;
            }
            res.TextBox_CheckDecimal(sender, e, false);
        }
    }
}
