/*
 * Connects the main window to a serial sampling device and plots what it sends. The window finds
 * the port by vendor and product id and opens it. It sends stop and version requests, and the
 * version reply starts a config read. A config block that arrives by block transfer and passes its
 * checksum moves the status to ready. Frames arrive on the serial port's event thread and are
 * dispatched by command: result frames are scaled per range channel into currents, added to
 * m_Model and checked against the trigger. A dispatcher timer redraws the chart and statistics
 * from the model, mouse handlers move the view window, calibration goes back through the same
 * chunked transfer, and files save and load through the model.
 */
using Microsoft.Win32;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json.Linq;
using InteractiveDataDisplay.WPF;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using utils;

namespace mpa
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {

        private const string DEVICE_KEY = "STM32 Virtual ComPort";
        /// <summary>
        /// Vendor and product id passed to m_serial.AutoGetCOM by OpenDevice and DoSerialChange to
        /// find the port name.
        /// </summary>
        private const string DEVICE_VID = "0483";
        private const string DEVICE_PID = "5740";

        /// <summary>
        /// Bounds on m_nViewSize, the number of samples across the chart width; wheel zoom clamps
        /// to 10..1000 and choosing a time step resets to 200.
        /// </summary>
        private const int MAX_VIEW_SIZE = 1000;
        private const int MIN_VIEW_SIZE = 10;
        private const int DEF_VIEW_SIZE = 200;

        /// <summary>
        /// Hardware codes compared with m_Version.hw after it has been XORed with the cpuid sum in
        /// HandleProtocol; every other code takes the 850 paths (PLConfig2, Get850Val, the 850
        /// ready label).
        /// </summary>
        private const uint VELDATIX950 = 2;
        private const uint VELDATIX650 = 3;


        /// <summary>
        /// Threshold pairs that ChannelDisplay picks and MpaStart sends as shorts in the start
        /// command; both fit in a short, e.g. THRES_LOCK is 32767.
        /// </summary>
        private const short THRES_SKIP = 0;
        private const short THRES_LOCK = 0x7FFF;
        private const short THRES_NORMAL = 32000;
        /// <summary>
        /// Values of m_nStatus: NOT_READY until the port opens, READY after an open or a stop, RUN
        /// while the chart follows new data, PAUSE after the pause button or a trigger.
        /// </summary>
        private const int ST_NOT_READY = 0;
        private const int ST_READY = 1;
        private const int ST_RUN = 2;
        private const int ST_PAUSE = 3;

        /// <summary>
        /// Samples shown across the chart; PlotWidth is always set to this times the grade step in
        /// InitChart and OnTimeScaleChange.
        /// </summary>
        private int m_nViewSize = DEF_VIEW_SIZE;
        private int m_nStatus = ST_NOT_READY;
        /// <summary>
        /// Left edge of the view in chart x units; RefreshChart uses it when not running and then
        /// overwrites it with the origin the model returns.
        /// </summary>
        private double m_OriginX = 0;

        /// <summary>
        /// Redraw period in milliseconds given to m_Timer in Window_Loaded; each tick calls
        /// RefreshChart.
        /// </summary>
        private int m_timer = 50;
        private long m_count = 0;
        private DispatcherTimer m_Timer = new DispatcherTimer();
        private List<double> m_x = new List<double>();
        private List<double> m_y = new List<double>();
        private int m_nGrade = 1;
        private Random m_rnd = new Random();
        /// <summary>
        /// Reused point list: RefreshChart clears and refills it, then assigns it to the line
        /// graph.
        /// </summary>
        private System.Windows.Media.PointCollection m_Points = new System.Windows.Media.PointCollection();
        private SerialPort m_serialPort = new SerialPort();

        /// <summary>
        /// Trigger level from m_txtTrigger; values not above 0.000001, including zero, negatives
        /// and unparsable text, turn the trigger off in HandleSample.
        /// </summary>
        private double m_dCurrentTrigger = 0;
        /// <summary>
        /// Last voltage computed on the serial thread by Get950Val or Get850Val, shown by
        /// RefreshChart with a V suffix.
        /// </summary>
        private double m_fVoltage=0.0;

        private int m_nThresHold1 = THRES_NORMAL;
        private int m_nThresHold2 = THRES_NORMAL;

        /// <summary>
        /// Tick count and sample total since MpaStart; RefreshChart divides them to show the sample
        /// rate.
        /// </summary>
        private long m_nStartTime;
        private long m_nSampleCount;

        /// <summary>
        /// Set by MpaStart and cleared by MpaStop; MpaStop sends stop commands only while it is
        /// set, and ThreadSample loops while it holds.
        /// </summary>
        public static bool m_bRun = false;
        /// <summary>
        /// Set when a measurement starts and cleared on new, save or load; close, start, new and
        /// open ask before discarding data while it is set.
        /// </summary>
        public bool m_bDirty = false;

        /// <summary>
        /// Null until a file is chosen; FileSave goes through SaveAs while it is null.
        /// </summary>
        private string m_strFileName = null;
        private MpaModel m_Model = null;
        private MpaGrade m_Grade = null;
        private Serial m_serial = null;

        /// <summary>
        /// Calibration blocks that HandleBigData replaces when a config transfer passes its
        /// checksum: the 950 uses PLConfig3 and any other hardware uses PLConfig2.
        /// </summary>
        private PLConfig3 m_conf3 = new PLConfig3();
        private PLConfig2 m_conf2 = new PLConfig2();
        private PLVersion m_Version = new PLVersion();
        private string m_strSerialName = "";
        /// <summary>
        /// Holds a partly received frame between DataReceived events; m_UartCount is how many of
        /// its bytes are filled.
        /// </summary>
        private byte[] m_UartBuf = new byte[Protocol.PROTO_SIZE];

        /// <summary>
        /// Mode cycled 0..4 by ChannelDisplay; in mode 3 Get950Val and Get850Val skip their
        /// high-current correction.
        /// </summary>
        int m_nDebug = 0;

        /// <summary>
        /// Reassembly state of an incoming block transfer: buffer, announced length, announced byte
        /// sum and bytes stored so far; a null buffer means no transfer is open.
        /// </summary>
        byte[] m_aBigData;
        uint m_uBigDataLen = 0;
        uint m_uBigDataSum = 0;
        uint m_uBigDataRecved = 0;
        Thread m_childThread;
        int m_UartCount = 0;
        int m_dataRefresh = 0;

        /// <summary>
        /// Drag state captured on left button down: press position, pixels per data unit on each
        /// axis, and the chart origin at press time.
        /// </summary>
        Point m_pointMouseDrag;
        Point m_pointMouseProportion;
        Point m_pointChartOrigin;
        bool m_bMouseDrag = false;

        int m_nCursorCount = 0;

        /// <summary>
        /// Cursor line being dragged, or null when no cursor drag is active.
        /// </summary>
        UIElement m_lineDrag = null;

        /// <summary>
        /// True: a sample at or above the trigger pauses; false: a sample at or below it pauses.
        /// </summary>
        bool m_bTrigerBig = true;

        public MainWindow()
        {
            // Model, chart and device setup run later from Window_Loaded through InitalizeApp.
            InitializeComponent();

        }

        void InitThread()
        {
        }
        /// <summary>
        /// Order matters: InitModel sets m_Grade, which InitChart reads for PlotWidth, and the
        /// device opens last so incoming samples find m_Model already built.
        /// </summary>
        void InitalizeApp()
        {
            InitModel();
            InitChart();
            InitDevice();

            InitThread();
        }

        /// <summary>
        /// Each call steps m_nDebug through 1, 2, 3, 4, 0 and sets the two thresholds used at the
        /// next MpaStart; from 4 the increment gives 5, which wraps to 0. Modes 1 to 4 show the
        /// debug panel and mode 0 hides it. The mode number written to m_txtGrade lasts only until
        /// RefreshChart writes the grade there.
        /// </summary>
        void ChannelDisplay(Object sender, ExecutedRoutedEventArgs e)
        {
            m_nDebug++;

            if (m_nDebug > 4)
            {
                m_nDebug = 0;
            }
            switch (m_nDebug)
            {
                case 1:
                    m_nThresHold1 = THRES_LOCK;
                    m_nThresHold2 = THRES_LOCK;
                    m_txtGrade.Text = "1";
                    m_panelDebug.Visibility = Visibility.Visible;

                    break;
                case 2:
                    m_nThresHold1 = THRES_SKIP;
                    m_nThresHold2 = THRES_LOCK;
                    m_txtGrade.Text = "2";
                    m_panelDebug.Visibility = Visibility.Visible;
                    break;
                case 3:
                    m_nThresHold1 = THRES_SKIP;
                    m_nThresHold2 = THRES_SKIP;
                    m_txtGrade.Text = "3";
                    m_panelDebug.Visibility = Visibility.Visible;
                    break;
                case 4:
                    m_nThresHold1 = THRES_NORMAL;
                    m_nThresHold2 = THRES_NORMAL;
                    m_txtGrade.Text = "4";
                    m_panelDebug.Visibility = Visibility.Visible;
                    break;
                case 0:
                    m_nThresHold1 = THRES_NORMAL;
                    m_nThresHold2 = THRES_NORMAL;
                    m_txtGrade.Text = "0";
                    m_panelDebug.Visibility = Visibility.Hidden;
                    break;
            }
       }

        double toDouble(string str)
        {
            double vol = 0;
            try
            {
                vol = Convert.ToDouble(str);
            }
            catch (Exception)
            {
                return 0;
            }
            return vol;
        }
        int toInt(string str)
        {
            int vol = 0;
            try
            {
                vol = Convert.ToInt32(str);
            }
            catch (Exception)
            {
                return 0;
            }
            return vol;
        }
        string toString(double val)
        {
            return Convert.ToString(val);
        }


        /// <summary>
        /// Sends the block three times with what code 48, 200 ms apart, then asks three times for
        /// the config. The replies come back through HandleProtocol and refresh m_conf2 or m_conf3.
        /// The calling thread sleeps about 1.2 s in total.
        /// </summary>
        private void WriteConfig(byte[] conf2)
        {
            WriteData(48, conf2);

            System.Threading.Thread.Sleep(200);

            WriteData(48, conf2);

            System.Threading.Thread.Sleep(200);

            WriteData(48, conf2);

            System.Threading.Thread.Sleep(200);

            Protocol Prot = new Protocol();

            ReadConfig();

            System.Threading.Thread.Sleep(200);

            ReadConfig();

            System.Threading.Thread.Sleep(200);

            ReadConfig();
        }

        /// <summary>
        /// Fills the dialog's o and p boxes from the current m_conf2 and shows it modally; when
        /// ShowDialog returns, win.operation records which button closed it.
        /// </summary>
        private void Show850Dlg(DlgDebug win)
        {
            win.txtO1.Text = toString(m_conf2.o1);
            win.txtO2.Text = toString(m_conf2.o2);
            win.txtO3.Text = toString(m_conf2.o3);
            win.txtOv.Text = toString(m_conf2.ov);
            win.txtPv.Text = toString(m_conf2.pv);
            win.txtP1.Text = toString(m_conf2.p1);
            win.txtP2.Text = toString(m_conf2.p2);
            win.txtP3.Text = toString(m_conf2.p3);

            win.ShowDialog();
        }
        /// <summary>
        /// Builds a new PLConfig2 with fixed base values and zero o and p fields. Operation 2
        /// writes it unchanged; otherwise the dialog's eight text boxes supply o1..o3, ov, p1..p3
        /// and pv before the write.
        /// </summary>
        private void Process850DebugDlg(DlgDebug win)
        {
            PLConfig2 conf2 = new PLConfig2();
            conf2.voltage = 3.3;
            conf2.offset = 0;
            conf2.max = 65536;
            conf2.g1 = 20;
            conf2.g2 = 20;
            conf2.g3 = 20;

            conf2.om1 = 249;
            conf2.om2 = 2.5;
            conf2.om3 = 0.015;

            conf2.o1 = 0;
            conf2.o2 = 0;
            conf2.o3 = 0;
            conf2.ov = 0;

            conf2.p1 = 0;
            conf2.p2 = 0;
            conf2.p3 = 0;
            conf2.pv = 0;
            // Defaults button: the base values go out with every o and p field at zero.
            if (win.operation == 2)
            {

                byte[] b2 = Utils.StructToBytes(conf2);
                {
                    WriteConfig(b2);

                }
                return;
            }

            conf2.o1 = toDouble(win.txtO1.Text);
            conf2.o2 = toDouble(win.txtO2.Text);
            conf2.o3 = toDouble(win.txtO3.Text);
            conf2.ov = toDouble(win.txtOv.Text);

            conf2.p1 = toDouble(win.txtP1.Text);
            conf2.p2 = toDouble(win.txtP2.Text);
            conf2.p3 = toDouble(win.txtP3.Text);
            conf2.pv = toDouble(win.txtPv.Text);

            byte[] b = Utils.StructToBytes(conf2);

            {
                WriteConfig(b);

            }
        }
        /// <summary>
        /// Like Show850Dlg but from m_conf3, with the extra o4 and p4 boxes.
        /// </summary>
        private void Show950Dlg(DlgDebug win)
        {
            win.txtO1.Text = toString(m_conf3.o1);
            win.txtO2.Text = toString(m_conf3.o2);
            win.txtO3.Text = toString(m_conf3.o3);
            win.txtOv.Text = toString(m_conf3.ov);
            win.txtPv.Text = toString(m_conf3.pv);
            win.txtP1.Text = toString(m_conf3.p1);
            win.txtP2.Text = toString(m_conf3.p2);
            win.txtP3.Text = toString(m_conf3.p3);
            win.txtO4.Text = toString(m_conf3.o4);
            win.txtP4.Text = toString(m_conf3.p4);

            win.ShowDialog();
        }
        /// <summary>
        /// Like Process850DebugDlg but for PLConfig3, which also carries s4, o4 and p4; s4 is
        /// always written as 250, whichever button was pressed.
        /// </summary>
        private void Process950DebugDlg(DlgDebug win)
        {
            PLConfig3 conf3 = new PLConfig3();
            conf3.voltage = 3.3;
            conf3.offset = 0;
            conf3.max = 65536;
            conf3.g1 = 20;
            conf3.g2 = 20;
            conf3.g3 = 20;

            conf3.om1 = 249;
            conf3.om2 = 2.5;
            conf3.om3 = 0.015;

            conf3.o1 = 0;
            conf3.o2 = 0;
            conf3.o3 = 0;
            conf3.ov = 0;

            conf3.p1 = 0;
            conf3.p2 = 0;
            conf3.p3 = 0;
            conf3.pv = 0;

            // s4 is the magnitude above which Get950Val applies the p4/o4 correction; a current of
            // -300 exceeds 250 and is corrected, while 200 is not.
            conf3.s4 = 250;
            conf3.o4 = 0;
            conf3.p4 = 0;
            if (win.operation == 2)
            {

                byte[] b2 = Utils.StructToBytes(conf3);
                {
                    WriteConfig(b2);

                }
                return;
            }
            conf3.o1 = toDouble(win.txtO1.Text);
            conf3.o2 = toDouble(win.txtO2.Text);
            conf3.o3 = toDouble(win.txtO3.Text);
            conf3.ov = toDouble(win.txtOv.Text);

            conf3.p1 = toDouble(win.txtP1.Text);
            conf3.p2 = toDouble(win.txtP2.Text);
            conf3.p3 = toDouble(win.txtP3.Text);
            conf3.pv = toDouble(win.txtPv.Text);

            conf3.s4 = 250;
            conf3.o4 = toDouble(win.txtO4.Text);
            conf3.p4 = toDouble(win.txtP4.Text);

            byte[] b = Utils.StructToBytes(conf3);

            {
                WriteConfig(b);

            }
        }


        /// <summary>
        /// Shows the dialog for the detected hardware, then acts on the button that closed it.
        /// ShowDialog blocks, so operation is final when read here; 0 means the dialog was closed
        /// without a button and nothing is sent.
        /// </summary>
        void Dlg_Debug(object sender, ExecutedRoutedEventArgs e)
        {

            DlgDebug win = new DlgDebug();

            if (m_Version.hw == VELDATIX950)
            {
                Show950Dlg(win);
            }
            else
            {
                Show850Dlg(win);
            }


            if (win.operation == 0)
            {
                return;
            }

           if (m_Version.hw == VELDATIX950)
            {
                Process950DebugDlg(win);
                return;
            }
            Process850DebugDlg(win);

        }

        /// <summary>
        /// Converts one raw sample on range channel ch: it adds the offset, scales by voltage over
        /// max, divides by the range's g and om, and multiplies by 1000. The range's p then applies
        /// as a proportional correction and o as an additive one. Channel 0 uses range 1, channel 2
        /// range 3, and any other value range 2. Example with the default block: raw 1000 on
        /// channel 0 gives 1000*3.3/65536/20/249*1000, about 0.01011; on channel 2 it is about
        /// 167.85. m_nGrade is set to the range number.
        /// </summary>
        double Get950Val(int ch, Sample ele)
        {


            double current;

            if (ch == 2)
            {
                m_nGrade = 3;
                current = ele.current + m_conf3.offset;
                current = current * m_conf3.voltage / m_conf3.max / m_conf3.g3 / m_conf3.om3 * 1000;
                current = current + current * m_conf3.p3 + m_conf3.o3;
                current = Math.Round(current, 3);
            }
            else if (ch == 0)
            {
                m_nGrade = 1;
                current = ele.current + m_conf3.offset;
                current = current * m_conf3.voltage / m_conf3.max / m_conf3.g1 / m_conf3.om1 * 1000;
                current = current + current * m_conf3.p1 + m_conf3.o1;
                current = Math.Round(current, 5);
            }
            else
            {
                m_nGrade = 2;
                current = ele.current + m_conf3.offset;
                current = current * m_conf3.voltage / m_conf3.max / m_conf3.g2 / m_conf3.om2 * 1000;
                current = current + current * m_conf3.p2 + m_conf3.o2;
                current = Math.Round(current, 5);
            }

            // Only the low 12 bits hold the voltage reading, scaled by the config voltage over
            // 4096 counts. Example: 2048 with voltage 3.3 gives 1.65, times 7.8 is 12.87, and the
            // fixed correction brings it to about 12.64.
            double vol = (ele.voltage & 0xFFF) * m_conf3.voltage / 4096;
            vol = vol * 7.8;
            vol = vol + vol * 0.048688353 - 0.855047219;
            
            m_fVoltage = Math.Round(vol,2);


            // Outside debug mode 3, currents whose magnitude exceeds s4 get one more p4/o4
            // correction on top of the range correction.
            if (m_nDebug != 3)
            {
                if (Math.Abs(current) > m_conf3.s4)
                {
                    current = current + current * m_conf3.p4 + m_conf3.o4;
                }
            }
            return current;
        }
        /// <summary>
        /// Same scaling as Get950Val but from m_conf2. Channel 1, not 2, selects range 3, so
        /// channel 2 falls into range 2. The voltage correction reads pv and ov from the config.
        /// The high-current step uses fixed constants above a magnitude of 300 and is skipped on
        /// the 650.
        /// </summary>
        double Get850Val(int ch, Sample ele)
        {


            double current;

           if (ch == 1)
            {
                m_nGrade = 3;
                current = ele.current + m_conf2.offset;
                current = current * m_conf2.voltage / m_conf2.max / m_conf2.g3 / m_conf2.om3 * 1000;
                current = current + current * m_conf2.p3 + m_conf2.o3;
                current = Math.Round(current, 3);
            }
            else if (ch == 0)
            {
                m_nGrade = 1;
                current = ele.current + m_conf2.offset;
                current = current * m_conf2.voltage / m_conf2.max / m_conf2.g1 / m_conf2.om1 * 1000;
                current = current + current * m_conf2.p1 + m_conf2.o1;
                current = Math.Round(current, 5);
            }
            else
            {
                m_nGrade = 2;
                current = ele.current + m_conf2.offset;
                current = current * m_conf2.voltage / m_conf2.max / m_conf2.g2 / m_conf2.om2 * 1000;
                current = current + current * m_conf2.p2 + m_conf2.o2;
                current = Math.Round(current, 5);
            }

            double vol = (ele.voltage & 0xFFF) * m_conf2.voltage / 4096;
            vol = vol * 7.8;
            vol = vol + vol * m_conf2.pv + m_conf2.ov;

            m_fVoltage = Math.Round(vol,2);
            if (m_nDebug != 3)
            {
                if (m_Version.hw != VELDATIX650)
                {
                    if (Math.Abs(current) > 300)
                    {
                        current = current + current * 0.520362 - 155.729;
                    }
                }
            }
            return current;
        }


        private void HandleSample(Protocol prot)
        {
            // Only result frames carry samples; other commands return at once.
            if (prot.cmd != Protocol.CMD_RESULT)
            {
                return;
            }
            if (m_conf2 == null)
            {
                return;
            }
            // Utils.BytesToStructs splits the payload into Sample objects; the counter behind the
            // Hz display grows by however many came back.
            Array arr = Utils.BytesToStructs(prot.payload, typeof(Sample), 4, 14);

            m_nSampleCount += arr.Length;

            foreach (var obj in arr)
            {
                var ele = obj as Sample;

                double current = 0;

                // The top of the voltage word carries the range channel: masking with 0xF000 and
                // shifting by 14 leaves bits 14 and 15, so 0x4ABC gives 1 and 0xC123 gives 3.
                int value = ele.voltage & 0xF000;
                value = value >> 14;


                if (m_Version.hw == VELDATIX950)
                {
                    current = Get950Val(value, ele);
                }
                else
                {
                    current = Get850Val(value, ele);
                }


                // This runs on the serial event thread, so the model is fed off the UI thread;
                // only the pause below is marshalled through Dispatcher.Invoke.
                m_Model.AddSample(current);

                // Each sample that meets the trigger invokes the pause on the UI thread. Later
                // matches in the same frame invoke it again. Pausing only changes the status:
                // samples keep going into the model.
                if (m_dCurrentTrigger > 0.000001)
                {
                    if (m_bTrigerBig)
                    {
                        if (current >= m_dCurrentTrigger)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                m_btnPause.IsChecked = true;
                                MpaPause();
                            }));
                        }
                    }
                    else
                    {
                        if (current <= m_dCurrentTrigger)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                m_btnPause.IsChecked = true;
                                MpaPause();
                            }));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Checks a completed block by summing its bytes into a uint and comparing with the sum
        /// announced in the first frame. For example, bytes 1, 2 and 250 sum to 253. A mismatch
        /// drops the buffer. A match parses the bytes as the config type for hw and moves the UI to
        /// ready on the UI thread.
        /// </summary>
        private void HandleBigData()
        {
            uint sum = 0;
            for (int i = 0; i < m_aBigData.Length; i++)
            {
                sum += m_aBigData[i];
            }
            if (sum != m_uBigDataSum)
            {
                m_aBigData = null;
                return;
            }
            if (m_Version.hw == VELDATIX950)
            {
                m_conf3 = (PLConfig3)Utils.BytesToStruct(m_aBigData, typeof(PLConfig3));
            }
            else
            {
                m_conf2 = (PLConfig2)Utils.BytesToStruct(m_aBigData, typeof(PLConfig2));
            }


            Dispatcher.Invoke(new Action(() =>
            {

                this.ToReady();
            }));
        }

        /// <summary>
        /// Dispatches a parsed frame by command; commands not listed are ignored.
        /// </summary>
        void HandleProtocol(Protocol prot)
        {
            switch (prot.cmd)
            {
                case Protocol.CMD_RESULT:
                    HandleSample(prot);
                    break;
                case Protocol.CMD_RES_VERSION:
                    {
                        // The payload is copied into a 60-byte buffer before parsing; Array.Copy
                        // throws if the payload is longer, and that exception ends up in the catch
                        // of SysReceiveData.
                        byte[] buf2 = new byte[60];

                        Array.Copy(prot.payload, buf2, prot.payload.Length);
                        m_Version = (PLVersion)Utils.BytesToStruct(buf2, typeof(PLVersion));

                        // The hw field as received is XORed with the element sum of cpuid, and the
                        // hardware constants match only after this step. For example, a cpuid sum
                        // of 0x100 and a raw hw of 0x102 give 2, VELDATIX950.
                        uint sum = 0;
                        for (int i = 0; i < m_Version.cpuid.Length; i++)
                        {
                            sum += (uint)m_Version.cpuid[i];
                        }
                        m_Version.hw ^= sum;

                        // The config read follows the version because ReadConfig picks the
                        // requested length from hw; each duplicate version reply sends another
                        // read.
                        ReadConfig();

                    }
                    break;
                case Protocol.CMD_REQ_BIG_DATA_FIRST:
                    {
                        // The first frame's payload holds what, length and byte sum as uint32
                        // values at offsets 0, 4 and 8, with data from offset 12, matching what
                        // WriteData builds.
                        uint what = BitConverter.ToUInt32(prot.payload, 0);
                        uint len = BitConverter.ToUInt32(prot.payload, 4);
                        uint sum = BitConverter.ToUInt32(prot.payload, 8);


                        // Blocks announced as larger than 10240 bytes are ignored and the current
                        // reassembly state is left as it was.
                        if (len > 10 * 1024)
                        {
                            return;
                        }
                        m_aBigData = new byte[len];
                        m_uBigDataLen = len;
                        m_uBigDataSum = sum;
                        // Up to 48 data bytes fit after the 12-byte header of a 60-byte payload
                        // and complete at once. A larger block stores 48 bytes and waits for the
                        // rest. For example, length 100 stores 48 and expects 52 more in
                        // CMD_REQ_BIG_DATA frames.
                        if (len <= 60 - 12)
                        {
                            Array.Copy(prot.payload, 12, m_aBigData, 0, len);
                            HandleBigData();
                        }
                        else
                        {
                            Array.Copy(prot.payload, 12, m_aBigData, 0, 60 - 12);
                            m_uBigDataRecved = 60 - 12;
                        }

                    }
                    break;
                case Protocol.CMD_REQ_BIG_DATA:
                    // Continuation frames that arrive with no transfer open are dropped.
                    if (m_aBigData == null)
                    {
                        return;
                    }
                    // A frame that would run past the announced length aborts the whole transfer
                    // by dropping the buffer.
                    if ((m_uBigDataRecved + prot.len) > m_aBigData.Length)
                    {
                        m_aBigData = null;
                        return;
                    }

                    Array.Copy(prot.payload, 0, m_aBigData, m_uBigDataRecved, prot.len);
                    m_uBigDataRecved += prot.len;
                    // Completion requires the stored count to equal the announced length exactly;
                    // the buffer is released after HandleBigData.
                    if (m_uBigDataRecved == m_uBigDataLen)
                    {
                        HandleBigData();
                        m_aBigData = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// DataReceived handler, called on a pool thread rather than the UI thread. The first loop
        /// fills m_UartBuf and returns while a frame is still short, keeping the partial count for
        /// the next event. Each complete frame is parsed, the count is reset, and the frame is
        /// dispatched. Exceptions from reading, parsing or handling are caught here, so one bad
        /// frame does not end the handler.
        /// </summary>
        private void SysReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {

                SerialPort sp = (SerialPort)sender;
                byte[] buf = new byte[Protocol.PROTO_SIZE];

                while (sp.BytesToRead > 0)
                {



                    // Asks only for the bytes still missing from the current frame; with 40
                    // already held it reads at most PROTO_SIZE - 40.
                    m_UartCount += sp.Read(m_UartBuf, m_UartCount, Protocol.PROTO_SIZE - m_UartCount);


                    if (m_UartCount != Protocol.PROTO_SIZE)
                    {
                        return;
                    }
                    Protocol prot = (Protocol)Utils.BytesToStruct(m_UartBuf, typeof(Protocol));
                    m_UartCount = 0;
                    HandleProtocol(prot);
                }

                // Reads whole frames straight into the local buffer while at least one full frame
                // is queued.
                while (sp.BytesToRead >= Protocol.PROTO_SIZE)
                {


                    sp.Read(buf, 0, Protocol.PROTO_SIZE);

                    Protocol prot = (Protocol)Utils.BytesToStruct(buf, typeof(Protocol));
                    HandleProtocol(prot);
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Builds the chart in code: left and bottom axes, a grid bound to their ticks at quarter
        /// opacity, and a line graph that is stored in m_LineGraph.
        /// </summary>
        private void InitChart2()
        {


            InteractiveDataDisplay.WPF.PlotAxis verticalAxis = new InteractiveDataDisplay.WPF.PlotAxis
            {
                Name = "vertical"
            };
            m_Chart.Children.Add(verticalAxis);
            verticalAxis.AxisOrientation = AxisOrientation.Left;
            InteractiveDataDisplay.WPF.Figure.SetPlacement(verticalAxis, Placement.Left);


            InteractiveDataDisplay.WPF.PlotAxis horizontalAxis = new InteractiveDataDisplay.WPF.PlotAxis
            {
                Name = "horizontal",
                AxisOrientation = AxisOrientation.Bottom,
            };
            m_Chart.Children.Add(horizontalAxis);
            InteractiveDataDisplay.WPF.Figure.SetPlacement(horizontalAxis, Placement.Bottom);
            AxisGrid axisGrid = new AxisGrid();
            axisGrid.Name = "PART_axisGrid";


            {
                // One-way bindings let the grid lines follow the axis ticks whenever the axes
                // recompute them.
                Binding verticalBinding = new Binding();
                verticalBinding.Source = verticalAxis.Ticks;
                verticalBinding.Mode = BindingMode.OneWay;
                BindingOperations.SetBinding(axisGrid, AxisGrid.VerticalTicksProperty, verticalBinding);
            }
            {
                Binding horizontalBinding = new Binding();
                horizontalBinding.Source = horizontalAxis.Ticks;
                horizontalBinding.Mode = BindingMode.OneWay;
                BindingOperations.SetBinding(axisGrid, AxisGrid.HorizontalTicksProperty, horizontalBinding);
            }
            axisGrid.Opacity = 0.25;

            m_Chart.Children.Add(axisGrid);

            LineGraph graph = new LineGraph();
            m_Chart.Children.Add(graph);
            m_LineGraph = graph;

        }

        /// <summary>
        /// Creates the model with a path under TEMP and the current view size, then adds one
        /// time-step item per grade, tagged with its index. Setting SelectedIndex raises
        /// SelectionChanged when the selection changes, which runs OnTimeScaleChange against the
        /// new model.
        /// </summary>
        void InitModel()
        {
            // DirectoryInfo rejects a null path, so a missing TEMP variable makes this throw.
            DirectoryInfo di = new DirectoryInfo(Environment.GetEnvironmentVariable("TEMP"));


            m_Model = new MpaModel(di.FullName + "\\8086", m_nViewSize);
            int nGradeCount = m_Model.GetGradeCount();

            m_Grade = m_Model.GetGrade(0);

            for (int i = 0; i < nGradeCount; i++)
            {
                MpaGrade g = m_Model.GetGrade(i);
                ComboBoxItem item = new ComboBoxItem();
                item.Content = g.m_strName;
                item.Tag = i;
                m_comboTimeStep.Items.Add(item);
            }
            m_comboTimeStep.SelectedIndex = m_Grade.m_nIdx;
        }
        /// <summary>
        /// Sets the axis types and the line thickness, and makes the width m_nViewSize grade steps;
        /// for example, 200 samples at a step of 0.5 give a width of 100.
        /// </summary>
        void InitChart()
        {
            m_plotAxisHorizontal.AxisType = AxisType.Time;
            m_plotAxisVertical.AxisType = AxisType.Current;

            m_OriginX = m_Chart.PlotOriginX;
            m_LineGraph.StrokeThickness = 0.9;
            m_Chart.PlotWidth = m_Grade.m_fStep * m_nViewSize;

        }

        /// <summary>
        /// Handlers are attached before OpenDevice so the version reply requested there is handled;
        /// OnSerialChange then lets later port changes reopen or close the device.
        /// </summary>
        void InitDevice()
        {
            m_serial = new Serial();

            m_serialPort.DataReceived += new SerialDataReceivedEventHandler(SysReceiveData);
            m_serial.OnSerialChange += new Serial.SerialChange(OnSerialChange);
            OpenDevice();
        }
        /// <summary>
        /// Each preset sets the vertical span and puts the origin a tenth of it below zero; for
        /// example, 1000 shows -100 to 900. Other indices keep the current height.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;

            switch (combo.SelectedIndex)
            {
                case 0:
                    m_Chart.PlotHeight = 1;
                    break;
                case 1:
                    m_Chart.PlotHeight = 1000;
                    break;
                case 2:
                    m_Chart.PlotHeight = 10000;
                    break;
            }
            m_Chart.PlotOriginY = -m_Chart.PlotHeight / 10;
        }

        /// <summary>
        /// Loads the grade for the selected step and sets the width to m_nViewSize of its steps
        /// before redrawing; wheel zoom also comes here after changing m_nViewSize.
        /// </summary>
        void OnTimeScaleChange()
        {
            int idx = m_comboTimeStep.SelectedIndex;

            m_Grade = m_Model.GetGrade(idx);

            m_Chart.PlotWidth = m_Grade.m_fStep * m_nViewSize;
            RefreshChart();
        }

        private void m_comboTimeStep_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a new time step resets zoom to DEF_VIEW_SIZE samples.
            m_nViewSize = DEF_VIEW_SIZE;
            OnTimeScaleChange();
        }


        /// <summary>
        /// Appends one value to the live line while running; values beyond plus or minus 300 are
        /// drawn as 0. Once the graph holds more than m_nViewSize points, the oldest point is
        /// dropped and the origin moves one step, so the view scrolls. The x position is m_count
        /// grade steps.
        /// </summary>
        int OnMpaEvent(int ev, int grade_id, double val)
        {
            if (m_nStatus != ST_RUN)
            {
                return 0;
            }


            if (val > 300 || val < -300)
            {
                val = 0;
            }

            if (m_LineGraph.Points.Count > m_nViewSize)
            {
                m_Points.RemoveAt(0);
                m_Chart.PlotOriginX += m_Grade.m_fStep;
            }

            m_Points.Add(new Point(m_count * m_Grade.m_fStep, val));
            m_LineGraph.Points = m_Points;
            m_count++;

            return 0;
        }
        void OnSerialArival(string name)
        {
            // Opening is attempted only while nothing is open, and it runs on the UI thread
            // because OpenDevice updates controls.
            if (m_nStatus != ST_NOT_READY)
                return;
            // 仅在没有找到时有效
            this.Dispatcher.Invoke(new Action(() =>
            {
                OpenDevice();
            }));
        }
        void OnSerialRemove(string name)
        {
            // Closes only when a device is open and the removed port is the one in use.
            if (m_nStatus == ST_NOT_READY)
                return;

            if (m_strSerialName == name)
            {
                // 仅在找到时有效
                this.Dispatcher.Invoke(new Action(() =>
                {
                    CloseDevice();
                }));
            }
        }
        /// <summary>
        /// On a port change, opens when nothing is open, and closes when the vid/pid no longer
        /// resolves to a port. A change while the device's port still resolves does nothing.
        /// </summary>
        void DoSerialChange()
        {
            if (m_nStatus == ST_NOT_READY)
            {
                OpenDevice();
                return;
            }
            if (m_serial.AutoGetCOM(DEVICE_VID, DEVICE_PID) == null)
            {
                CloseDevice();
                return;
            }
        }
        void OnSerialChange(string name)
        {
            // Uses a blocking Invoke because DoSerialChange touches controls and may open or close
            // the port.
            this.Dispatcher.Invoke(new Action(() =>
            {
                DoSerialChange();
            }));
        }

        /// <summary>
        /// Sets the ready text from hw. The 950 shows the voltage panel. The 650 and every other
        /// code hide it, and any code other than 950 or 650 is labelled as the 850.
        /// </summary>
        private void ToReady()
        {
            if (m_Version.hw == VELDATIX950)
            {
                m_txtStatus.Text = "VELDATIX950就绪";
                m_VolPanel.Visibility = Visibility.Visible;
            }
            else
                if (m_Version.hw == VELDATIX650)
            {
                m_txtStatus.Text = "VELDATIX650就绪";
                m_VolPanel.Visibility = Visibility.Collapsed;

            }
            else
            {
                m_txtStatus.Text = "VELDATIX850就绪";
                m_VolPanel.Visibility = Visibility.Collapsed;
            }

        }
        /// <summary>
        /// Sends CMD_REQ_READ_CONFIG carrying the byte size of the config struct for the current
        /// hw, so the hardware type must be known first. Serial errors are swallowed. HandleBigData
        /// is where incoming bytes are parsed as a config.
        /// </summary>
        void ReadConfig()
        {

            try
            {

                Protocol prot = new Protocol();
                PLReadConfig read = new PLReadConfig();
                if (m_Version.hw == VELDATIX950)
                {
                    byte[] b3 = Utils.StructToBytes(new PLConfig3());
                    read.len = (ushort)b3.Length;
                }
                else
                {
                    byte[] b2 = Utils.StructToBytes(new PLConfig2());
                    read.len = (ushort)b2.Length;
                }
                prot.cmd = Protocol.CMD_REQ_READ_CONFIG;


                prot.SetPayload(read);
                byte[] b = Utils.StructToBytes(prot);

                m_serialPort.Write(b, 0, b.Length);


            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Only acts while nothing is open. It opens the port found by vid/pid at 230400 baud, 8
        /// data bits, one stop bit, no parity, with a 64 KB read buffer. It then sets READY,
        /// discards stale bytes, and sends stop and version requests, with about 0.7 s of sleeps on
        /// the UI thread. If Open throws, the status stays NOT_READY; later failures leave it
        /// READY.
        /// </summary>
        void OpenDevice()
        {
            if (m_nStatus != ST_NOT_READY)
                return;
            try
            {
                string name = m_serial.AutoGetCOM(DEVICE_VID, DEVICE_PID);
                if (name == null)
                {
                    return;
                }

                m_serialPort.ReadBufferSize = 65536;
                m_serialPort.PortName = name;
                m_serialPort.BaudRate = 230400;
                m_serialPort.DataBits = 8;
                m_serialPort.StopBits = StopBits.One;
                m_serialPort.Parity = Parity.None;
                m_serialPort.Open();
                m_nStatus = ST_READY;
                m_strSerialName = name;

                m_txtStatus.Text = "设备就绪";
                m_btnStart.IsEnabled = true;

                // Drops bytes queued before this session so that old frames are not parsed as
                // replies.
                while (m_serialPort.BytesToRead > 0)
                {
                    m_serialPort.ReadExisting();
                }

                // Each command goes out three times with pauses between; every version reply that
                // comes back starts a config read in HandleProtocol.
                SendCmd(Protocol.CMD_REQ_STOP);
                System.Threading.Thread.Sleep(100);
                SendCmd(Protocol.CMD_REQ_STOP);
                System.Threading.Thread.Sleep(100);
                SendCmd(Protocol.CMD_REQ_STOP);

                System.Threading.Thread.Sleep(100);
                Protocol prot = new Protocol();
                SendCmd(Protocol.CMD_REQ_VERSION);

                System.Threading.Thread.Sleep(200);
                SendCmd(Protocol.CMD_REQ_VERSION);
                System.Threading.Thread.Sleep(200);
                SendCmd(Protocol.CMD_REQ_VERSION);
            }
            catch (Exception)
            {

            }

        }

        void CloseDevice()
        {
            // Stops first so the stop commands are written while the port is still open.
            MpaStop();
            m_serialPort.Close();
            m_nStatus = ST_NOT_READY;
            m_txtStatus.Text = "未找到设备";
            m_btnStart.IsEnabled = false;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setup runs here; the timer is configured but only started by MpaStart. UpdateAdvert
            // is async and returns to the caller at its first await.
            InitalizeApp();

            m_Timer.Interval = TimeSpan.FromMilliseconds(m_timer);
            m_Timer.Tick += new EventHandler(timer1_Tick);

            UpdateAdvert();

        }

        /// <summary>
        /// Resets the rate counters, switches to RUN, updates the buttons and starts the redraw
        /// timer. After 200 ms it sends the start command three times, 100 ms apart. The 650 always
        /// gets zero thresholds; the 950 also gets a voltage code from the voltage box through
        /// CalcVoltage.
        /// </summary>
        void MpaStart()
        {
            m_nStartTime = DateTime.Now.Ticks;
            m_nSampleCount = 0;
            m_nStatus = ST_RUN;
            m_bDirty = true;
            m_btnPause.IsChecked = false;
            m_btnPause.IsEnabled = true;
            m_btnPause.Content = "暂停";
            m_btnStart.IsChecked = true;
            m_btnStart.Content = "停止";
            m_Timer.Start();
            m_bRun = true;

            Thread.Sleep(200);

            Protocol prot = new Protocol();

            prot.cmd = Protocol.CMD_REQ_START;
            PLStart start = new PLStart();

            if (m_Version.hw == VELDATIX650)
            {
                start.threshold = 0;
                start.threshold2 = 0;
            }
            else
            {
                // The thresholds come from ChannelDisplay's choice, and every possible value fits
                // in a short.
                start.threshold = (short)m_nThresHold1;
                start.threshold2 = (short)m_nThresHold2;
            }

            if (m_Version.hw == VELDATIX950)
            {
                start.voltage = CalcVoltage(m_txtVoltage.Text);
            }

            prot.SetPayload(start);
            byte[] b = Utils.StructToBytes(prot);
            try
            {
                m_serialPort.Write(b, 0, b.Length);
                Thread.Sleep(100);
                m_serialPort.Write(b, 0, b.Length);
                Thread.Sleep(100);
                m_serialPort.Write(b, 0, b.Length);

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Stop commands are sent only while a run is flagged, so a call when idle, for example
        /// from CloseDevice, just resets status and buttons.
        /// </summary>
        void MpaStop()
        {

            if (m_bRun)
            {
                m_bRun = false;
                SendCmd(Protocol.CMD_REQ_STOP);
                System.Threading.Thread.Sleep(100);
                SendCmd(Protocol.CMD_REQ_STOP);
                System.Threading.Thread.Sleep(100);
                SendCmd(Protocol.CMD_REQ_STOP);
            }

            m_Timer.Stop();
            m_nStatus = ST_READY;
            m_btnStart.IsChecked = false;
            m_btnStart.Content = "启动";
            m_btnPause.IsChecked = false;
            m_btnPause.IsEnabled = false;
            m_btnPause.Content = "暂停";
        }

        void MpaPause()
        {
            // Pausing only changes status and caption: the timer keeps firing and samples keep
            // arriving, but RefreshChart stops following the newest data and uses m_OriginX
            // instead.
            m_nStatus = ST_PAUSE;
            m_btnPause.Content = "继续";
        }
        void MpaRun()
        {
            m_nStatus = ST_RUN;
            m_btnPause.Content = "暂停";
        }

        private void m_btnStart_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is already checked when Click fires; declining the unsaved-data prompt
            // unchecks it again and nothing starts.
            if (m_btnStart.IsChecked == true)
            {
                if (m_bDirty == true)
                {
                    if (MessageBox.Show("测量数据尚未保存，将被清除，是否继续？", "请确认", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        m_btnStart.IsChecked = false;
                        return;
                    }
                }
                NewMeasure();
                MpaStart();
            }
            else
            {
                MpaStop();
            }
        }

        private void m_btnPause_Click(object sender, RoutedEventArgs e)
        {
            if (m_btnPause.IsChecked == true)
            {
                MpaPause();
            }
            else
            {
                MpaRun();
            }
        }

        /// <summary>
        /// With zoom on, horizontal zoom scales the sample count by |Delta|/100 around the pointer.
        /// A Delta of -120 multiplies by 1.2 and +120 divides by 1.2, so 200 becomes 240 or 166,
        /// clamped to 10..1000. Vertical zoom does the same to PlotHeight, clamped to 0.001..10000.
        /// With zoom off, the wheel pans by a fifteenth of the span.
        /// </summary>
        private void m_viewChart_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (m_wheelZoom.IsChecked == true)
            {
                if (m_wheelX.IsChecked == true)
                {

                    PlotBase master = PlotBase.FindMaster(m_LineGraph);
                    Point mm = e.GetPosition(master);
                    double sample = master.XFromLeft(mm.X);
                    double proportion = (sample - m_Chart.PlotOriginX) / m_Chart.PlotWidth;

                    double len = m_nViewSize;
                    double pp = Math.Abs(e.Delta);

                    if (e.Delta < 0)
                    {
                        len = len * pp / 100;
                    }
                    else
                    {
                        len = len / pp * 100;
                    }
                    if (len < MIN_VIEW_SIZE)
                    {
                        int index = m_comboTimeStep.SelectedIndex;
                        len = MIN_VIEW_SIZE;
                    }
                    if (len > MAX_VIEW_SIZE)
                    {
                        int current = m_comboTimeStep.SelectedIndex;
                        int count = m_comboTimeStep.Items.Count;
                        len = MAX_VIEW_SIZE;
                    }


                    m_nViewSize = (int)len;

                    // Keeps the sample under the pointer at the same fraction of the width: with
                    // the pointer at 40% and a new width W, the origin becomes sample - 0.4 W.
                    m_OriginX = sample - m_Grade.m_fStep * m_nViewSize * proportion;
                    OnTimeScaleChange();


                }
                else
                {

                    PlotBase master = PlotBase.FindMaster(m_LineGraph);
                    Point mm = e.GetPosition(master);
                    double sample = master.YFromTop(mm.Y);
                    double len = m_Chart.PlotHeight;

                    double pp = Math.Abs(e.Delta);

                    if (e.Delta < 0)
                    {
                        len = len * pp / 100;
                    }
                    else
                    {
                        len = len / pp * 100;
                    }
                    if (len < 0.001)
                    {
                        len = 0.001;
                    }
                    if (len > 10000)
                    {
                        len = 10000;
                    }
                    // The vertical origin keeps the value under the pointer at the same fraction
                    // of the height after the span changes.
                    double proportion = (sample - m_Chart.PlotOriginY) / m_Chart.PlotHeight;
                    m_Chart.PlotOriginY = sample - proportion * len;
                    m_Chart.PlotHeight = len;
                }
            }
            else
            {
                if (m_wheelX.IsChecked == true)
                {

                    double o_x = m_Chart.PlotOriginX;

                    if (e.Delta > 0)
                    {
                        o_x += m_Chart.PlotWidth / 15;
                    }
                    else
                    {
                        o_x -= m_Chart.PlotWidth / 15;
                    }
                    // Panning right stops at sample count times 1000/1638 and panning left stops
                    // at 0; the stored origin takes effect in RefreshChart.
                    if (o_x > m_Model.GetSampleCount(0) * 1000L / 1638L)
                    {
                        o_x = m_Model.GetSampleCount(0) * 1000L / 1638L;

                    }
                    if (o_x < 0)
                    {
                        o_x = 0;
                    }
                    m_OriginX = o_x;
                    RefreshChart();
                }
                else
                {
                    if (e.Delta > 0)
                    {
                        m_Chart.PlotOriginY += m_Chart.PlotHeight / 15;
                    }
                    else
                    {
                        m_Chart.PlotOriginY -= m_Chart.PlotHeight / 15;
                    }
                }
            }
        }

        /// <summary>
        /// While running, asks the model for the newest window (origin -1.0); otherwise asks for
        /// the window at m_OriginX, then adopts the origin the model returns. Points are laid out
        /// from that origin one grade step apart. Afterwards the grade, rate and voltage labels and
        /// every statistics panel are refreshed.
        /// </summary>
        void RefreshChart()
        {
            MpaDatas datas;

            if (m_nStatus == ST_RUN)
            {
                datas = m_Model.GetDatas(m_Grade.m_nIdx, -1.0, m_nViewSize);
            }
            else
            {
                datas = m_Model.GetDatas(m_Grade.m_nIdx, m_OriginX, m_nViewSize);
            }

            m_OriginX = datas.origin;

            m_Points.Clear();
            double origin = datas.origin;
            double[] p = datas.datas;
            double avg = 0;
            for (int i = 0; i < datas.count; i++)
            {
                m_Points.Add(new Point(origin, p[i]));
                origin += m_Grade.m_fStep;
                avg += p[i];
            }
            double av = avg / datas.count;
            m_Chart.PlotOriginX = m_OriginX;
            m_LineGraph.Points = m_Points;


            m_txtGrade.Text = Convert.ToString(m_nGrade);
            // Rate is samples since start divided by elapsed seconds; for example, 5000 samples
            // after 2 s show 2500.
            m_txtHz.Text = (m_nSampleCount / ((DateTime.Now.Ticks - m_nStartTime) / (double)TimeSpan.TicksPerSecond)).ToString();
            m_labelVoltage.Content = m_fVoltage.ToString() + "V";
            m_dataRefresh = 0;

            UpdateAll();

            UpdateWindows();
            UpdateAreaTime();
            UpdateCursorAvg();
        }


        private void timer1_Tick(object sender, EventArgs e)
        {
            RefreshChart();
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // With nothing unsaved the window closes without asking; otherwise the user must
            // confirm, and a running or paused measurement is stopped first.
            if (m_bDirty == false)
            {
                e.Cancel = false;
                return;
            }

            if (MessageBox.Show("退出将停止测量，不会保存现有数据，是否要退出？", "请确认", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                e.Cancel = false;
                if ((m_nStatus == ST_RUN) || (m_nStatus == ST_PAUSE))
                {
                    MpaStop();
                }
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Statistics over all data through CalcArea(0, -1). The time is the sample count times
        /// 1000/1638. The charge figure is average times time divided by 1000 and by 3600; for
        /// example, an average of 10 over 3,600,000 gives 10.
        /// </summary>
        void UpdateAll()
        {
            TArea area = m_Model.CalcArea(0, -1);

            double time = area.m_nCount * 1000.0 / 1638;

            m_labelAvgAll.Content = Utils.FormatCurrent(area.m_nAvg);
            m_labelMinAll.Content = Utils.FormatCurrent(area.m_nMin);
            m_labelMaxAll.Content = Utils.FormatCurrent(area.m_nMax);
            m_labelMahAll.Content = Utils.FormatMah(area.m_nAvg * time / 1000.0 / 3600.0);
            m_labelTimeAll.Content = Utils.FormatTime(time);
        }
        /// <summary>
        /// Same figures over the visible span, taken from the chart's x origin and width, plus an
        /// average over the most recent 1000 from CalcLately.
        /// </summary>
        void UpdateWindows()
        {
            TArea area = m_Model.CalcArea(m_Chart.PlotOriginX, m_Chart.PlotWidth);
            double time = area.m_nCount * 1000.0 / 1638;

            m_labelAvgWindow.Content = Utils.FormatCurrent(area.m_nAvg);
            m_labelMinWindow.Content = Utils.FormatCurrent(area.m_nMin);
            m_labelMaxWindow.Content = Utils.FormatCurrent(area.m_nMax);
            m_labelMahWindow.Content = Utils.FormatMah(area.m_nAvg * time / 1000.0 / 3600.0);
            m_labelTimeWindow.Content = Utils.FormatTime(time);

            double o_x = m_Chart.PlotOriginX;
            double o_w = m_Chart.PlotWidth;

            // 实时
            area = m_Model.CalcLately(1000.0);
            m_labelAvgRealtime.Content = Utils.FormatCurrent(area.m_nAvg);

        }


        /// <summary>
        /// The cursor boxes hold positions as a percentage of the visible width, and text that does
        /// not parse counts as -1, meaning absent. With two cursors the span between them is
        /// measured; with one, the span from it to the right edge; with none, zero is shown.
        /// Example: width 200, origin 50 and cursors 25 and 75 give begin 100, end 200 and length
        /// 100.
        /// </summary>
        void UpdateCursorAvg()
        {

            double vol1 = -1;
            double vol2 = -1;

            try
            {
                vol1 = Convert.ToDouble(m_txtCursor1.Text);
            }
            catch (Exception)
            {

            }
            try
            {
                vol2 = Convert.ToDouble(m_txtCursor2.Text);
            }
            catch (Exception)
            {

            }

            if (vol1 < 0 && vol2 < 0)
            {
                m_lableCursor.Content = Utils.FormatCurrent(0);
                return;
            }


            if (vol1 >= 0 && vol2 >= 0)
            {

                double begin = vol1;
                double end = vol2;
                if (vol1 > vol2)
                {
                    begin = vol2;
                    end = vol1;
                }
                begin = begin * m_Chart.PlotWidth / 100 + m_Chart.PlotOriginX;
                end = end * m_Chart.PlotWidth / 100 + m_Chart.PlotOriginX;
                double len = end - begin;
                TArea area = m_Model.CalcArea(begin, len);
                m_lableCursor.Content = Utils.FormatCurrent(area.m_nAvg);
                m_labelMinCursor.Content = Utils.FormatCurrent(area.m_nMin);
                m_labelMaxCursor.Content = Utils.FormatCurrent(area.m_nMax);
                m_labelCursorLen.Text = string.Format("{0:0}", len);
                m_labelMahCursor.Content = Utils.FormatMah(area.m_nAvg * len / 1000.0 / 3600.0);
                m_labelTimeCursor.Content = Utils.FormatTime(len);

            }
            else
            {
                // With only one cursor set, the larger value is the set one, since the other is
                // -1.
                double sample = vol1 > vol2 ? vol1 : vol2;

                sample = sample * m_Chart.PlotWidth / 100 + m_Chart.PlotOriginX;
                double len = m_Chart.PlotOriginX + m_Chart.PlotWidth - sample;

                TArea area = m_Model.CalcArea(sample, len);
                m_lableCursor.Content = Utils.FormatCurrent(area.m_nAvg);
                m_labelMinCursor.Content = Utils.FormatCurrent(area.m_nMin);
                m_labelMaxCursor.Content = Utils.FormatCurrent(area.m_nMax);
                m_labelCursorLen.Text = string.Format("{0:0}", len);
                m_labelMahCursor.Content = Utils.FormatMah(area.m_nAvg * len / 1000.0 / 3600.0);
                m_labelTimeCursor.Content = Utils.FormatTime(len);
            }
        }

        /// <summary>
        /// The box holds seconds, converted to milliseconds for CalcLately; for example, 2.5
        /// becomes 2500. Unparsable text or values below 1e-10 show zero and leave the other labels
        /// as they were.
        /// </summary>
        void UpdateAreaTime()
        {
            double time = 0;
            try
            {
                time = Convert.ToDouble(m_txtTimeArea.Text);
            }
            catch (Exception)
            {
                m_lableAreaTime.Content = Utils.FormatCurrent(0);
                return;
            }

            if (time < 0.0000000001)
            {
                m_lableAreaTime.Content = Utils.FormatCurrent(0);
                return;
            }

            time = time * 1000;

            TArea area = m_Model.CalcLately(time);

            m_lableAreaTime.Content = Utils.FormatCurrent(area.m_nAvg);
            m_labelMinAreaTime.Content = Utils.FormatCurrent(area.m_nMin);
            m_labelMaxAreaTime.Content = Utils.FormatCurrent(area.m_nMax);

            m_labelMahArea.Content = Utils.FormatMah(area.m_nAvg * time / 1000.0 / 3600.0);
            m_labelTimeArea.Content = Utils.FormatTime(time);
        }



        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            // Pressing Return recomputes the recent-time figures without waiting for the next
            // redraw.
            UpdateAreaTime();
        }

        private void m_viewChart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            UIElement uie = sender as UIElement;
            // Capturing the mouse keeps move events coming while the pointer is outside the chart.
            uie.CaptureMouse();
            m_bMouseDrag = true;
            Point pp = e.GetPosition(this);
            m_pointMouseDrag = new Point(pp.X, pp.Y);
            PlotBase master = PlotBase.FindMaster(m_LineGraph);
            // Pixels per data unit on each axis, so pixel deltas in MouseMove convert to data
            // deltas.
            m_pointMouseProportion = new Point(master.LeftFromX(1) - master.LeftFromX(0), master.TopFromY(1) - master.TopFromY(0));
            m_pointChartOrigin = new Point(m_Chart.PlotOriginX, m_Chart.PlotOriginY);
        }

        private void m_viewChart_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_bMouseDrag == false)
            {
                return;
            }

            Point pp = e.GetPosition(this);

            // The origin moves opposite to the drag on both axes. The x origin is clamped to 0
            // through step times the current grade's sample count. While running, RefreshChart
            // ignores m_OriginX and keeps following new data.
            m_Chart.PlotOriginY = m_pointChartOrigin.Y - (pp.Y - m_pointMouseDrag.Y) / m_pointMouseProportion.Y;
            m_OriginX = m_pointChartOrigin.X - (pp.X - m_pointMouseDrag.X) / m_pointMouseProportion.X;
            if (m_OriginX > m_Grade.m_fStep * m_Model.GetSampleCount(m_Grade.m_nIdx))
            {
                m_OriginX = m_Grade.m_fStep * m_Model.GetSampleCount(m_Grade.m_nIdx);
            }
            if (m_OriginX < 0)
            {
                m_OriginX = 0;
            }
            RefreshChart();
        }

        private void m_viewChart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_bMouseDrag == false)
            {
                return;
            }
            UIElement uie = sender as UIElement;
            uie.ReleaseMouseCapture();
            m_bMouseDrag = false;
        }

        private void Line_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Line line = sender as Line;

            // Stretches the cursor line to the full height of its element.
            line.Y2 = e.NewSize.Height;
        }

        private void m_viewChart_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            UIElement uie = sender as UIElement;
            Point pp = e.GetPosition(uie);

            // With both cursors shown, a right click clears both boxes; through TextChanged and
            // changeCursor the empty text fails to parse, which hides both lines.
            if (m_lineCur1.IsVisible && m_lineCur2.IsVisible)
            {
                m_txtCursor1.Text = "";
                m_txtCursor2.Text = "";
                return;
            }

            // Otherwise the first hidden cursor is placed at the click position.
            if (!(m_lineCur1.IsVisible))
            {
                ShowCursor(m_lineCur1, pp.X);
            }
            else
            {
                if (!(m_lineCur2.IsVisible))
                {
                    ShowCursor(m_lineCur2, pp.X);
                }
            }
        }

        private void m_lineCur1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement uie = sender as UIElement;
            // The pressed cursor line becomes the drag target and captures the mouse until the
            // button is released.
            m_lineDrag = uie;
            uie.CaptureMouse();
        }

        private void m_lineCur1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_lineDrag == null)
            {
                return;
            }

            m_lineDrag.ReleaseMouseCapture();
            m_lineDrag = null;
        }

        /// <summary>
        /// Moves the dragged cursor with the pointer but pins it to the plot's left or right edge
        /// when the pointer leaves the visible span. The edge pixel goes through screen coordinates
        /// into the line's coordinates before ShowCursor.
        /// </summary>
        private void m_lineCur1_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_lineDrag == null)
            {
                return;
            }

            PlotBase master = PlotBase.FindMaster(m_LineGraph);
            Point pp = e.GetPosition(master);


            double x_l = master.LeftFromX(m_Chart.PlotOriginX);
            if (pp.X < x_l)
            {
                pp = master.PointToScreen(new Point(x_l, 0));
                pp = m_lineDrag.PointFromScreen(pp);

                ShowCursor(m_lineDrag, pp.X);

                return;
            }
            x_l = master.LeftFromX(m_Chart.PlotOriginX + m_Chart.PlotWidth);
            if (pp.X > x_l)
            {
                pp = master.PointToScreen(new Point(x_l, 0));
                pp = m_lineDrag.PointFromScreen(pp);

                ShowCursor(m_lineDrag, pp.X);
                return;
            }


            pp = e.GetPosition(m_lineDrag);

            ShowCursor(m_lineDrag, pp.X);
        }

        /// <summary>
        /// Converts x in the line's coordinates to a data x through screen coordinates, then writes
        /// its percentage of the visible width with one decimal into the matching box. Setting the
        /// box text moves the line through changeCursor.
        /// </summary>
        void ShowCursor(UIElement line, double x)
        {

            Point pp = line.PointToScreen(new Point(x, 0));

            PlotBase master = PlotBase.FindMaster(m_LineGraph);
            pp = master.PointFromScreen(pp);

            double sample = (master.XFromLeft(pp.X) - m_Chart.PlotOriginX) / m_Chart.PlotWidth * 100;
            string str = string.Format("{0:0.0}", sample);
            // m_line1 and m_lineCur1 map to cursor 1; any other element maps to cursor 2.
            if (line == m_line1 || line == m_lineCur1)
            {
                m_txtCursor1.Text = str; ;
            }
            else
            {
                m_txtCursor2.Text = str; ;
            }
        }
        /// <summary>
        /// Clamps the box's percentage to 0..100 (150 becomes 100), maps it to a data x, then to
        /// plot pixels and to the line's coordinates. It then positions and shows the line and its
        /// label grid. Text that does not parse empties the box, hides the pair, and still updates
        /// the cursor statistics.
        /// </summary>
        void changeCursor(TextBox label)
        {
            Line line = null;
            Grid grid = null;

            if (label == m_txtCursor1)
            {
                line = m_lineCur1;
                grid = m_line1;
            }
            else
            {
                line = m_lineCur2;
                grid = m_line2;
            }
            try
            {
                double txt = Convert.ToDouble(label.Text);
                if (txt < 0)
                {
                    txt = 0;
                }
                if (txt > 100)
                {
                    txt = 100;
                }

                double sample = m_Chart.PlotWidth * txt / 100 + m_Chart.PlotOriginX;

                PlotBase master = PlotBase.FindMaster(m_LineGraph);

                sample = master.LeftFromX(sample);

                Point pp = master.PointToScreen(new Point(sample, 0));

                pp = line.PointFromScreen(pp);
                line.X1 = line.X2 = pp.X;
                grid.SetValue(Canvas.LeftProperty, pp.X);

                line.Visibility = Visibility.Visible;
                grid.Visibility = Visibility.Visible;

            }
            catch (Exception)
            {
                label.Text = "";

                if (label == m_txtCursor1)
                {
                    m_lineCur1.Visibility = Visibility.Hidden;
                    m_line1.Visibility = Visibility.Hidden;
                }
                else
                {
                    m_lineCur2.Visibility = Visibility.Hidden;
                    m_line2.Visibility = Visibility.Hidden;
                }
            }


            UpdateCursorAvg();
        }
        private void m_txtCursor2_TextChanged(object sender, TextChangedEventArgs e)
        {

            TextBox label = sender as TextBox;

            // Both cursor boxes use this handler; the sender decides which cursor moves.
            changeCursor(label);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

            // Fits the vertical axis to the last 3000 from CalcLately: height is 8 times the
            // min-max spread and the origin a tenth of the height below the minimum. For example,
            // min 10 and max 20 give height 80 and origin 2.
            TArea area = m_Model.CalcLately(3000);

            m_Chart.PlotHeight = (area.m_nMax - area.m_nMin) * 8;
            m_Chart.PlotOriginY = (area.m_nMin) - m_Chart.PlotHeight / 10;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            DlgAbout win = new DlgAbout();

            win.ShowDialog();
        }

        private void test(double f)
        {
        }
        /// <summary>
        /// Test feeder that adds 16 random values in [150, 250) to the model every 10 ms for as
        /// long as m_bRun stays set.
        /// </summary>
        public void ThreadSample()
        {

            Random rnd = new Random();

            while (m_bRun)
            {

                for (int i = 0; i < 16; i++)
                {
                    double val = rnd.NextDouble();
                    val *= 100;
                    val += 150;

                    m_Model.AddSample(val);
                }
                Thread.Sleep(10);
            }
            Console.WriteLine("Child thread stoped.");
        }

        /// <summary>
        /// Clears the model, the file name and the dirty flag, and redraws from origin 0; callers
        /// ask about unsaved data first.
        /// </summary>
        private void NewMeasure()
        {
            m_bDirty = false;
            m_strFileName = null;
            m_Model.Clear();
            m_OriginX = 0;
            RefreshChart();
        }

        private void FileNew()
        {
            if (m_bDirty == true)
            {
                if (MessageBox.Show("测量数据尚未保存，将被清除，是否继续？", "请确认", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // Stops acquisition only after the user has agreed to discard data.
            if ((m_nStatus == ST_RUN) || (m_nStatus == ST_PAUSE))
            {
                MpaStop();
            }
            NewMeasure();
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            FileNew();
        }
        private void SaveFile(string file)
        {
            // Runs on a pool thread when called from the async SaveFile.
            m_Model.SaveFile(file);
            m_bDirty = false;
        }
        private void LoadFile(string file)
        {
            m_Model.LoadFile(file);
            m_bDirty = false;

            // LoadFile runs inside Task.Run, so the redraw is queued to the UI thread at
            // background priority.
            this.BeginInvoke(new Action(() =>
            {

                m_OriginX = 0;
                RefreshChart();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows a progress dialog, clears the dirty flag, waits 2 s, saves to m_strFileName on a
        /// pool thread and closes the dialog. async void means callers do not wait for it.
        /// </summary>
        private async void SaveFile()
        {
            ProgressDialogController pdc = await this.ShowProgressAsync("文件", "文件保存中...", false, null);
            m_bDirty = false;
            pdc.SetIndeterminate();
            await System.Threading.Tasks.Task.Delay(2000);
            await System.Threading.Tasks.Task.Run(() =>
            {
                SaveFile(m_strFileName);
            });
            await pdc.CloseAsync();

        }

        private void FileSave()
        {
            if (m_strFileName == null)
            {
                SaveAs();
            }
            else
            {
                SaveFile();
            }
        }

        /// <summary>
        /// An OpenFileDialog with CheckFileExists off is used to pick a target name. An existing
        /// file is overwritten only after the user confirms, and declining leaves m_strFileName
        /// unchanged.
        /// </summary>
        private async void SaveAs()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();


            // Set filter for file extension and default file extension
            openFileDialog.DefaultExt = ".mpa";
            openFileDialog.Filter = "Tiny Power功耗分析仪数据文件|*.mpa";
            openFileDialog.CheckFileExists = false;

            if (openFileDialog.ShowDialog() == true)
            {
                string filename = openFileDialog.FileName;

                if (File.Exists(filename))
                {
                    MetroDialogSettings settings = new MetroDialogSettings() { AffirmativeButtonText = "确定", NegativeButtonText = "取消" };
                    if (
                   await
                   this.ShowMessageAsync("请确认", "文件已经存在，是否覆盖？", MessageDialogStyle.AffirmativeAndNegative,
                        settings) != MessageDialogResult.Affirmative)
                    {
                        return;
                    }
                }
                m_strFileName = filename;

                SaveFile();
            }
        }

        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            SaveAs();
        }

        /// <summary>
        /// After a confirmed choice, stops acquisition, clears the dirty flag, records the name and
        /// loads the file on a pool thread behind a progress dialog that opens with a 2 s delay.
        /// </summary>
        private async void FileOpen()
        {
            if (m_bDirty == true)
            {
                if (MessageBox.Show("测量数据尚未保存，将被清除，是否继续？", "请确认", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // Configure open file dialog box

            OpenFileDialog openFileDialog = new OpenFileDialog();

            // Set filter for file extension and default file extension
            openFileDialog.DefaultExt = ".mpa";
            openFileDialog.Filter = "Tiny Power功耗分析仪数据文件|*.mpa";
            openFileDialog.CheckFileExists = true;

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = openFileDialog.ShowDialog();

            // Get the selected file name 
            if (result == true)
            {
                if ((m_nStatus == ST_RUN) || (m_nStatus == ST_PAUSE))
                {
                    MpaStop();
                }

                m_bDirty = false;

                // Open document 
                string filename = openFileDialog.FileName;
                m_strFileName = filename;
                ProgressDialogController pdc = await this.ShowProgressAsync("文件", "文件装载中...", false, null);
                pdc.SetIndeterminate();
                await System.Threading.Tasks.Task.Delay(2000);
                await System.Threading.Tasks.Task.Run(() =>
                {
                    LoadFile(filename);
                });
                await pdc.CloseAsync();


            }
        }

        private void MenuItem_Click_4(object sender, RoutedEventArgs e)
        {
            FileOpen();
        }

        private void m_btnStart_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void MenuItem_Click_5(object sender, RoutedEventArgs e)
        {
            FileSave();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Sends power-on three times; each call sleeps 100 ms afterwards on the UI thread.
            PowerOn();
            PowerOn();
            PowerOn();
        }

        /// <summary>
        /// Keeps the chart, its container, the mouse surface and the cursor elements matched to the
        /// new content size at the top-left corner.
        /// </summary>
        private void Content_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            m_Chart.SetValue(Canvas.LeftProperty, 0.0);
            m_Chart.SetValue(Canvas.TopProperty, 0.0);
            m_Chart.SetValue(WidthProperty, e.NewSize.Width);
            m_Chart.SetValue(HeightProperty, e.NewSize.Height);

            m_ChartContainer.SetValue(Canvas.LeftProperty, 0.0);
            m_ChartContainer.SetValue(Canvas.TopProperty, 0.0);
            m_ChartContainer.SetValue(WidthProperty, e.NewSize.Width);
            m_ChartContainer.SetValue(HeightProperty, e.NewSize.Height);

            m_viewChart.SetValue(Canvas.LeftProperty, 0.0);
            m_viewChart.SetValue(Canvas.TopProperty, 0.0);
            m_viewChart.SetValue(WidthProperty, e.NewSize.Width);
            m_viewChart.SetValue(HeightProperty, e.NewSize.Height);


            m_line1.SetValue(HeightProperty, e.NewSize.Height);
            m_line2.SetValue(HeightProperty, e.NewSize.Height);
            m_lineCur1.SetValue(HeightProperty, e.NewSize.Height);
            m_lineCur2.SetValue(HeightProperty, e.NewSize.Height);
        }

        /// <summary>
        /// Clamps the entered voltage to 1..12 and maps it linearly to a code that falls from 2035.
        /// For example, 1 gives 2035 and 3.3 gives 2035 - 2.3/0.014966 = 1881.3, which the cast
        /// truncates to 1881. Unparsable text gives 0xFFF.
        /// </summary>
        private ushort CalcVoltage(String str)
        {
            ushort da = 0;
            try
            {
                double vol = Convert.ToDouble(str);
                if (vol < 1)
                {
                    vol = 1;
                }
                if (vol > 12)
                {
                    vol = 12;
                }
                da = (ushort)(2035 - (vol - 1) / .014966);
            }
            catch (Exception)
            {
                return 0xFFF;
            }
            return da;
        }
        /// <summary>
        /// Sends the power-on command with the code from CalcVoltage, ignores write errors, then
        /// sleeps 100 ms.
        /// </summary>
        private void PowerOn()
        {
            Protocol prot = new Protocol();

            prot.cmd = Protocol.CMD_REQ_POWERON;
            PLPowerOn power = new PLPowerOn();
            power.da = CalcVoltage(m_txtVoltage.Text);
            prot.SetPayload(power);
            byte[] b = Utils.StructToBytes(prot);
            try
            {
                m_serialPort.Write(b, 0, b.Length);
            }
            catch (Exception)
            {
            }

            System.Threading.Thread.Sleep(100);
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checking this option makes the trigger fire on rising to the level; unchecking makes
            // it fire on falling to it.
            m_bTrigerBig = true;
        }

        private void RadioButton_Unchecked(object sender, RoutedEventArgs e)
        {
            m_bTrigerBig = false;
        }

        private void m_txtTrigger_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-read on every keystroke; partial or invalid text becomes 0, which disables the
            // trigger.
            m_dCurrentTrigger = toDouble(m_txtTrigger.Text);
        }

        private void ToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            MahApps.Metro.Controls.ToggleSwitch ts = sender as MahApps.Metro.Controls.ToggleSwitch;

            // On sends power-on with the current voltage code; off sends command 21 with no
            // payload.
            if (ts.IsOn)
            {
                PowerOn();
            }
            else
            {
                SendCmd(21);
            }
        }
        /// <summary>
        /// Sends a frame with the command and len 0; write errors, including a closed port, are
        /// swallowed.
        /// </summary>
        private void SendCmd(byte cmd)
        {
            Protocol prot = new Protocol();

            prot.cmd = cmd;
            prot.len = 0;


            byte[] b = Utils.StructToBytes(prot);
            try
            {
                m_serialPort.Write(b, 0, b.Length);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Sends a frame whose payload is set from obj through SetPayload; write errors are
        /// swallowed.
        /// </summary>
        private void SendCmd(byte cmd, object obj)
        {
            Protocol prot = new Protocol();


            prot.cmd = cmd;
            prot.SetPayload(obj);


            byte[] b = Utils.StructToBytes(prot);

            try
            {
                m_serialPort.Write(b, 0, b.Length);
            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// Chunked block transfer. The first frame carries what, length and byte sum in 12 header
        /// bytes plus up to 48 data bytes. Continuation frames carry up to 60 bytes each, numbered
        /// in zero from 1, and one all-zero frame follows. Example: 100 data bytes give totle 112
        /// and count 2; the first frame carries 48 and the second 52.
        /// </summary>
        private void WriteData(uint what, byte[] data)
        {
            uint totle = (uint)(data.Length + 12);

            // Ceiling division of header plus data by 60; for example, 112 gives (112 + 59) / 60 =
            // 2 frames.
            uint count = (totle + 60 - 1) / 60;

            Protocol prot = new Protocol();
            prot.cmd = Protocol.CMD_REQ_BIG_DATA_FIRST;
            int index = 0;

            uint sum = 0;

            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i];
            }

            byte[] b = BitConverter.GetBytes(sum);
            byte[] b2 = BitConverter.GetBytes((uint)(totle - 12));

            Array.Copy(BitConverter.GetBytes(what), prot.payload, 4);
            Array.Copy(b2, 0, prot.payload, 4, 4);
            Array.Copy(b, 0, prot.payload, 8, 4);


            index = 12;

            if (totle > 60)
            {
                Array.Copy(data, index - 12, prot.payload, index, 60 - 12);
                prot.len = 60;
                index += 60 - 12;
            }
            else
            {
                Array.Copy(data, index - 12, prot.payload, index, totle - 12);
                // When everything fits in one frame, len is header plus data; for example, 30 data
                // bytes give len 42.
                prot.len = (byte)totle;
                index += (int)totle;
            }

            try
            {
                byte[] arr = Utils.StructToBytes(prot);
                m_serialPort.Write(arr, 0, arr.Length);
            }
            catch (Exception)
            {

            }
            prot.cmd = Protocol.CMD_REQ_BIG_DATA;
            for (int i = 1; i < count; i++)
            {
                // Each continuation carries 60 bytes or whatever remains; index tracks the
                // position in header-plus-data terms, so data starts at index - 12.
                if ((totle - index) > 60)
                {
                    prot.len = 60;
                }
                else
                {
                    prot.len = (byte)(totle - (uint)index);
                }
                prot.zero = (byte)i;

                Array.Copy(data, index - 12, prot.payload, 0, prot.len);
                index += prot.len;
                try
                {
                    byte[] arr = Utils.StructToBytes(prot);
                    m_serialPort.Write(arr, 0, arr.Length);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // After the data, one frame of PROTO_SIZE zero bytes is written.
                byte[] arr = new byte[Protocol.PROTO_SIZE];
                for (int i = 0; i < Protocol.PROTO_SIZE; i++)
                {
                    arr[i] = 0;
                }
                m_serialPort.Write(arr, 0, arr.Length);
            }
            catch
            {

            }
        }
        /// <summary>
        /// GET request, or a POST with a UTF-8 JSON body when body is non-empty; returns the
        /// response text, or an empty string on any failure.
        /// </summary>
        async Task<string> HttpRequest(string url, string head, string body)
        {

            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = "GET";
                // 这里设置了两种方法，根据具体的需求进行使用  
                // 根据接口要求的请求方式进行设置，如post或者get  

                // 如果是POST则传送数据  
                if (body != null && body != "")
                {

                    // 这里设置了type类型  
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=UTF-8";
                    byte[] bs = System.Text.Encoding.UTF8.GetBytes(body);

                    using (Stream reqStream = req.GetRequestStream())
                    {

                        // 向请求里面写入内容  
                        reqStream.Write(bs, 0, bs.Length);
                    }

                }

                using (WebResponse wr = await req.GetResponseAsync())
                {
                    StreamReader responseText = new StreamReader(wr.GetResponseStream());
                    return responseText.ReadToEnd();

                }
            }
            catch (Exception)
            {
                return "";
            }

        }

        void PopBrowser(string title, string url)
        {
            DlgBrowser dlg = new DlgBrowser(title, url);

            dlg.ShowDialog();
        }
        /// <summary>
        /// Fetches a JSON notice at startup. A browser dialog opens only when the notice has url
        /// and title and the url is absolute http or https on one of two fixed hosts. Empty or
        /// unparsable responses and failed checks return without showing anything.
        /// </summary>
        private async void UpdateAdvert()
        {
            string result = await HttpRequest("http://notice.example:8086/info.json", null, null);

            try
            {
                JObject jo = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(result);
                if (jo == null)
                {
                    return;
                }
                if (jo["url"] == null)
                {
                    return;
                }
                if (jo["title"] == null)
                {
                    return;
                }
                string openUrl = jo["url"].ToString();
                string title = jo["title"].ToString();

                Uri uri;
                if (!Uri.TryCreate(openUrl, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    || (uri.Host != "notice.example" && uri.Host != "portal.example"))
                {
                    return;
                }

                PopBrowser(title, openUrl);
            }
            catch (Exception)
            {

            }

        }
    }
}
