/*
 * The calculation page. It shows the controller's live readings, calculates the loads for a target
 * pressure (DataConnector.Math), records each reading of the checked device into the protocol
 * (ReportData) and writes or prints that protocol (DocumentConnector). The protocol is saved beside
 * config.xml when the page is disposed and loaded back when a new page is made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using DataConnector;
using DocumentConnector;
using Microsoft.Win32;

namespace WpfApplication1
{
    /// <summary>
    /// Логика взаимодействия для CalcPage.xaml
    /// </summary>
    public partial class CalcPage : Page, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The protocol being filled, kept in the working directory beside config.xml.
        /// </summary>
        private const string ReportFileName = "report.xml";

        /// <summary>
        /// The page keeps this one protocol object for its whole life. Report wraps it, and
        /// RecordBtn_Click and ReportBtn_Click write into it directly, so the view sees their
        /// changes whenever Report.ReportItems is read again.
        /// </summary>
        private readonly ReportData reportData;
        /// <summary>
        /// Starts as an empty Status so that the Mode setter and CalcBtn_Click have something to
        /// clone before the worker delivers its first reading.
        /// </summary>
        private Status lastStatus = new Status();
        /// <summary>
        /// The status copy used by the last successful calculation. Each recorded reading stores
        /// it, so the item keeps the target, mode, units and gauge it was calculated for.
        /// </summary>
        private Status calculatedStatus;
        /// <summary>
        /// Null until a calculation succeeds, and RecordBtn_Click refuses to record while it is
        /// null. A later failed calculation does not clear it.
        /// </summary>
        private DataConnector.Math.CalcResult? calcResult;
        /// <summary>
        /// Starts at 0 and is not range-checked when set. UpdateOutLimit treats an index outside
        /// device.ips as not out of limit.
        /// </summary>
        private int selectedIPSindex;
        /// <summary>
        /// The target as typed. It is parsed with the invariant culture every time it is needed,
        /// and an empty or unparsable text means no target.
        /// </summary>
        private string target = "";

        /// <summary>
        /// The shared instance holds mode, units and the out-of-limit flag, so those values are not
        /// stored on this page.
        /// </summary>
        public SharedResources res { get; private set; } = SharedResources.res;

        public CalcPage()
        {
            // The report and both view models are set before InitializeComponent because their
            // properties raise no change notification. Bindings created by InitializeComponent
            // must find them already in place.
            reportData = LoadReport();
            Report = new ReportDataViewModel(reportData);
            StatusVM = new StatusViewModel(lastStatus);
            DataContext = this;

            InitializeComponent();

            // Report.ReportItems builds a new collection on every read, so the list is given a
            // fresh one here and again after each change.
            ReportList.ItemsSource = Report.ReportItems;
            // UpdateCustomLoads fills a named control, so it has to run after InitializeComponent.
            UpdateCustomLoads();
            UpdateOutLimit();
        }

        public StatusViewModel StatusVM { get; private set; }

        public ReportDataViewModel Report { get; private set; }

        public List<string> IpsNames
        {
            get
            {
                // With no device there are no gauges, and the list is empty.
                Device device = res.settings.GetDevice();
                if (device == null)
                    return new List<string>();
                // The list follows the order of device.ips, so a list position is the index
                // SelectedIPSindex and IPS_name use. Each entry is the Settings.STR text of the
                // mod, then " №" and the gauge number.
                return device.ips.Select(x => Settings.STR(x.mod.ToString()) + " №" + x.number).ToList();
            }
        }

        public int SelectedIPSindex
        {
            get => selectedIPSindex;
            set
            {
                selectedIPSindex = value;
                OnPropertyChanged("SelectedIPSindex");
                // Another gauge has other limits, so the warning is evaluated again.
                UpdateOutLimit();
            }
        }

        public Dictionary<PressureMode, string> WorkModes => SharedResources.WorkModeList;

        public PressureMode Mode
        {
            get => res.mode;
            set
            {
                res.mode = value;
                OnPropertyChanged("Mode");
                // SetStatus copies the page's mode into the shown status, so the last readings are
                // shown again under the new mode.
                SetStatus(lastStatus);
            }
        }

        public Dictionary<MeasureUnits, string> Units => SharedResources.MeasureUnitsList;

        public MeasureUnits SelectedUnits
        {
            get => res.selectedUnits;
            set
            {
                res.selectedUnits = value;
                OnPropertyChanged("SelectedUnits");
                // The same target number means a different pressure in other units, so the limit
                // check runs again.
                UpdateOutLimit();
            }
        }

        public string Target
        {
            get => target;
            set
            {
                target = value;
                OnPropertyChanged("Target");
                // Runs on each change of the text, so the warning follows the input as it is
                // typed.
                UpdateOutLimit();
            }
        }

        /// <summary>
        /// Called with every Status the worker delivers. The readings are shown for the selected
        /// mode, which hides the residual pressure in overpressure mode.
        /// </summary>
        public void SetStatus(Status status)
        {
            // The raw status is kept unchanged, and only the copy gets the page's mode.
            // Calculations then clone readings that carry the worker's own mode.
            lastStatus = status;
            Status shown = status.Clone();
            shown.Mode = res.mode;
            // StatusVM's setter raises nothing, so the replacement is announced here by name.
            StatusVM = new StatusViewModel(shown);
            OnPropertyChanged("StatusVM");
        }

        /// <summary>
        /// The target is out of limit as ReportStrings' warning tells it: above the IPS's upper
        /// limit or below its lower limit, both in bar.
        /// </summary>
        private void UpdateOutLimit()
        {
            Device device = res.settings.GetDevice();
            // A missing device, an index outside device.ips or an unparsable target clears the
            // warning instead of raising it.
            if (device == null || selectedIPSindex < 0 || selectedIPSindex >= device.ips.Count || !TryParse(target, out decimal value))
            {
                res.IsOutLimit = false;
                return;
            }
            IPS ips = device.ips[selectedIPSindex];
            // The target and both limits are converted to basic units, so a target in any unit
            // compares with limits stored in bar.
            decimal p = DataConnector.Math.GetBasicUnitsPressure(value, res.selectedUnits);
            res.IsOutLimit = p > DataConnector.Math.GetBasicUnitsPressure(ips.upper_limit, MeasureUnits.bar)
                || p < DataConnector.Math.GetBasicUnitsPressure(ips.lower_limit, MeasureUnits.bar);
        }

        private void CalcBtn_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            Device device = res.settings.GetDevice();
            if (device == null || device.ips.Count == 0)
            {
                ShowError("В приборе не задано ни одного ИПС. Расчёт невозможен.");
                return;
            }
            // The check passes only when at least five coefficients exist.
            if (device.Coeff.Count < 5)
            {
                ShowError("Коэффициенты по таблицам T и P не рассчитаны. Расчёт невозможен.");
                return;
            }
            if (!TryParse(target, out decimal value))
            {
                ShowError("Введите заданное давление.");
                return;
            }

            // A clone is used so that readings arriving during or after the calculation cannot
            // alter its inputs. The same copy is later recorded with the reading.
            Status status = lastStatus.Clone();
            status.P_target = value;
            status.Mode = res.mode;
            status.Units = res.selectedUnits;
            status.SelectedIPSindex = selectedIPSindex;

            try
            {
                // The first run picks the loads. If any custom loads are marked as added, they are
                // appended and the calculation is rerun with the combined set, and the second
                // result is the one shown and kept.
                DataConnector.Math.CalcResult result = DataConnector.Math.Calculate(res.settings, status);
                List<Load> added = device.customLoads.Where(x => x.isAdded).ToList();
                if (added.Count > 0)
                {
                    List<Load> usedLoads = result.selectedLoads.Concat(added).ToList();
                    result = DataConnector.Math.Calculate(res.settings, status, usedLoads);
                }
                // The result is shown before it is stored. If showing throws, the previous result
                // and status stay in place.
                ShowResult(result, status, device);
                calcResult = result;
                calculatedStatus = status;
            }
            catch (Exception ex)
            {
                ShowError("Ошибка расчёта: " + ex.Message);
                Log.Logger.Log("Ошибка расчёта: " + ex.Message + "\r\nStack trace: " + ex.StackTrace);
            }
        }

        private void ShowResult(DataConnector.Math.CalcResult result, Status status, Device device)
        {
            // The total mass and the difference are shown as calculated, while the loads' mass is
            // rounded by the device's precision class plus the extra digits from settings.
            string kg = " " + Settings.STR("kg");
            MassText.Content = result.m + kg;
            LoadsMassText.Content = DataConnector.Math.Round(result.m_loads, device.precise_class, res.settings.AdditionalRoundDigits) + kg;
            DeltaText.Content = result.m_delta + kg;
            PressureText.Content = result.P + " " + Settings.STR(status.Units.ToString());
            SelectedLoadsList.ItemsSource = result.selectedLoads.Select(x => new LoadViewModel(x, device)).ToList();
        }

        private void AddCustomLoad_Click(object sender, RoutedEventArgs e)
        {
            Device device = res.settings.GetDevice();
            if (device == null)
                return;

            // The load is created in the device first, so the dialog edits it in place. Any answer
            // other than OK removes it again.
            Load load = device.AddCustomLoad("", 0, 0);
            AddLoadBox box = new AddLoadBox(new LoadViewModel(load, device), ((Button)sender).PointToScreen(new Point(0, 0)));
            box.ShowDialog();
            if (box.Result != MessageBoxResult.OK)
            {
                device.customLoads.Remove(load);
            }
            UpdateCustomLoads();
        }

        private void UpdateCustomLoads()
        {
            Device device = res.settings.GetDevice();
            // With no device the source becomes null, and the list shows nothing.
            CustomLoadsList.ItemsSource = device?.customLoads.Select(x => new LoadViewModel(x, device)).ToList();
        }

        private void RecordBtn_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            if (calcResult == null)
            {
                ShowError("Сначала выполните расчёт.");
                return;
            }
            // Parsed like the target, with the invariant culture, so the decimal separator is '.'.
            if (!TryParse(ActualTextBox.Text, out decimal actual))
            {
                ShowError("Введите показания поверяемого СИ.");
                return;
            }

            DataConnector.Math.CalcResult result = calcResult.Value;
            // The record ID is the number of milliseconds since midnight; for example,
            // 10:00:00.250 gives 36000250. Settings and loads are stored as Clone results rather
            // than the live objects.
            reportData.reportItems.Add(new ReportItem
            {
                RecordID = (int)DateTime.Now.TimeOfDay.TotalMilliseconds,
                Pressure_mpa = result.P,
                Pressure_actual = actual,
                Loads_mass = result.m_loads,
                Device_status = calculatedStatus,
                Settings = res.settings.Clone(),
                Loads = result.selectedLoads.Select(x => x.Clone()).ToList()
            });
            ReportList.ItemsSource = Report.ReportItems;
            // Cleared so that the next reading starts from an empty field.
            ActualTextBox.Text = "";
        }

        private void ReportItem_Click(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = (ListViewItem)sender;
            // The details window gets a view model of the same ReportItem. It is shown without
            // blocking, and Activate brings it to the front.
            ReportDetails details = new ReportDetails((ReportItemViewModel)item.DataContext, item.PointToScreen(new Point(0, 0)));
            details.Show();
            details.Activate();
        }

        private void ReportBtn_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            if (reportData.reportItems.Count == 0)
            {
                ShowError("В журнале нет измерений.");
                return;
            }

            // If the dialog is cancelled, the protocol header and reportData stay unchanged.
            SetCheckDevice checkDevice = new SetCheckDevice(((Button)sender).PointToScreen(new Point(0, 0)));
            if (checkDevice.ShowDialog() != true)
                return;
            // The header is written into reportData itself, so it is also saved to report.xml on
            // Dispose.
            reportData.check_device_name = checkDevice.DeviceName;
            reportData.check_device_number = checkDevice.DeviceNumber;
            reportData.number = checkDevice.ReportNumber;
            reportData.FIO = checkDevice.FIO;

            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Таблица (*.xlsx)|*.xlsx|Документ PDF (*.pdf)|*.pdf",
                FileName = "Протокол " + reportData.number
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The chosen extension decides the writer, and any name not ending in .pdf, in any
                // letter case, goes to the Excel writer.
                if (string.Equals(Path.GetExtension(dialog.FileName), ".pdf", StringComparison.OrdinalIgnoreCase))
                    new PDFConnector().MakeReport(dialog.FileName, reportData);
                else
                    new ExcelConnector().MakeReport(dialog.FileName, reportData);
                Log.Logger.Log("Протокол сохранён: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowError("Не удалось сохранить протокол: " + ex.Message);
                Log.Logger.Log("Не удалось сохранить протокол: " + ex.Message);
            }
            // The list is rebuilt from reportData whether or not writing succeeded.
            ReportList.ItemsSource = Report.ReportItems;
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            if (reportData.reportItems.Count == 0)
            {
                ShowError("В журнале нет измерений.");
                return;
            }
            try
            {
                // Only the HTML is loaded here. Printing starts in PrintBrowser_LoadCompleted once
                // the browser has finished loading it.
                PrintBrowser.NavigateToString(new PDFConnector().MakeHtml(reportData));
            }
            catch (Exception ex)
            {
                ShowError("Не удалось подготовить протокол к печати: " + ex.Message);
            }
        }

        private void PrintBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // If the loaded document is not an MSHTML document, nothing is printed. Passing true
            // to execCommand shows the print dialog.
            mshtml.IHTMLDocument2 document = PrintBrowser.Document as mshtml.IHTMLDocument2;
            document?.execCommand("Print", true, null);
        }

        private void TextBox_CheckDecimal(object sender, TextCompositionEventArgs e)
        {
            res.TextBox_CheckDecimal(sender, e, false);
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private static bool TryParse(string text, out decimal value)
        {
            // Parsing does not depend on the system culture, so "12.5" always gives 12.5.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private static ReportData LoadReport()
        {
            // When there is no saved file, the page starts with an empty protocol.
            if (!File.Exists(ReportFileName))
                return new ReportData();
            try
            {
                ReportData data = ReportData.Load(ReportFileName);
                // The XML holds each item's settings without their device: it is decrypted from
                // device_string.
                foreach (ReportItem item in data.reportItems)
                {
                    item.Settings.DecryptDevice();
                }
                return data;
            }
            catch (Exception ex)
            {
                // A file that cannot be read is logged and replaced by an empty protocol. Dispose
                // later saves over it under the same name.
                Log.Logger.Log("Не удалось загрузить журнал измерений " + ReportFileName + ": " + ex.Message);
                return new ReportData();
            }
        }

        /// <summary>
        /// Saves the protocol, so that the measurements survive the page being replaced and the
        /// program being restarted.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The name is relative, so the file goes to the current working directory.
                reportData.Save(ReportFileName);
            }
            catch (Exception ex)
            {
                Log.Logger.Log("Не удалось сохранить журнал измерений " + ReportFileName + ": " + ex.Message);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
