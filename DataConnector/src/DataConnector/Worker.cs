/*
 * Polls a test bench controller on a background thread and publishes snapshots of its readings.
 * Worker opens a serial port or TCP stream, checks the device identity, then queries each value in
 * turn and writes the results into one shared Status object under a lock. Listeners receive clones
 * of that object. A watchdog thread marks the link lost when updates stall, and a simulated loop
 * can stand in for the device. IPS and Load hold sensor and load parameters: IPS gives per-model
 * pressure limits, and Load keeps m_r in step with m_a and ro.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Net.Sockets;
using System.IO.Ports;
using DataConnector.Packets;
using System.IO;

namespace DataConnector
{

    #region Data
    /// <summary>
    /// Holds one set of device readings plus connection state. Worker keeps one live instance and
    /// hands clones to callers. A fresh instance starts stopped, disconnected, with updateTime 100
    /// and units kPa.
    /// </summary>
    public class Status
    {
        public float temp { get; set; }
        public float press { get; set; }
        public bool ips1 { get; set; }
        public bool ips2 { get; set; }
        public bool ips3 { get; set; }
        public bool ips4 { get; set; }
        public float vacuum { get; set; }
        public bool vacuum_reset { get; set; }
        public bool manual { get; set; }
        public bool auto { get; set; }
        public bool isStopped { get; set; } = true;
        public bool isConnected { get; set; } = false;
        public int updateTime { get; set; } = 100;
        public decimal P_target { get; set; }

        public PressureMode Mode { get; set; }
        public Status()
        {

        } 
        public MeasureUnits Units { get; set; } = MeasureUnits.kPa;
        public int SelectedIPSindex { get; set; }

        public Status Clone()
        {
            return new Status
            {
                temp = temp,
                press = press,
                ips1 = ips1,
                ips2 = ips2,
                ips3 = ips3,
                ips4 = ips4,
                vacuum = vacuum,
                vacuum_reset = vacuum_reset,
                manual = manual,
                auto = auto,
                isStopped = isStopped,
                isConnected = isConnected,
                updateTime = updateTime,
                P_target = P_target,
                Mode = Mode,
                Units = Units,
                SelectedIPSindex = SelectedIPSindex
            };
        }
    }

    /// <summary>
    /// Owns the connection and the polling thread. Call AddCallback before Start or StartFake, and
    /// call Stop to end polling. Only one polling thread runs at a time, because Start and
    /// StartFake return early while workerThread is set.
    /// </summary>
    public class Worker
    {
        /// <summary>
        /// Shared between the polling thread, the watchdog and GetStatus, and also used as the lock
        /// object for field updates. isStopped and isConnected are written without the lock and act
        /// as the flags the loops check.
        /// </summary>
        Status actual;

        SerialPort port = null;
        TcpClient tcp_client = null;

        Thread workerThread = null;
        Thread watchDogThread = null;
        Settings settings = null;

        Packets.In inPackets = null;
        Packets.Out outPackets = null;


        /// <summary>
        /// Multicast delegate. Each invocation is wrapped in a try/catch that ignores its
        /// exceptions, so a failing listener does not stop polling.
        /// </summary>
        OnStatusUpdatedDelegate statusUpdateCallbacks = null;

        /// <summary>
        /// Written by each poll iteration and read by the watchdog to measure how long the link has
        /// been silent.
        /// </summary>
        DateTime lastUpdateTime = DateTime.Now;

        private Worker()
        {
        }

        public Worker(Settings settings)
        {
            actual = new Status();
 
            this.settings = settings;

            inPackets = new Packets.In();
            outPackets = new Packets.Out(settings.Connection.deviceChannelMap);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller never sees a partly written set of
        /// readings.
        /// </summary>
        public Status GetStatus()
        {
            Monitor.Enter(actual);
            Status ret = actual.Clone();
            Monitor.Exit(actual);
            return ret;
        }
        public void StartFake()
        {
            if (workerThread != null)
            {
                return;
            }
            workerThread = new Thread(FakeFetchThread);
            workerThread.Start();
        }
        public void Start()
        {
            if (workerThread != null)
            {
                return;
            }
            workerThread = new Thread(FetchThread);
            workerThread.Start();
        }
        public void AddCallback(OnStatusUpdatedDelegate callback)
        {
            statusUpdateCallbacks += callback;
        }

        /// <summary>
        /// Only raises the stop flag; the loops notice it at their next check. With a callback, a
        /// separate thread waits for the polling thread to finish and then reports true.
        /// </summary>
        public void Stop(OnTestCompleteDelegate callback = null)
        {
            actual.isStopped = true;
            Log.Logger.Log("Подключение разорвано");

            if (callback != null)
            {
                new Thread(new ParameterizedThreadStart(NotifyWorkerStopped)).Start(callback);
            }
        }

        /// <summary>
        /// Polls every 100 ms until the fetch loop clears workerThread on exit. If no polling
        /// thread was ever started, the callback runs at once. Exceptions from the callback are
        /// swallowed.
        /// </summary>
        private void NotifyWorkerStopped(object callback)
        {
            while (workerThread != null)
            {
                Thread.Sleep(100);
            }
            try
            {
                (callback as OnTestCompleteDelegate).Invoke(true);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Takes object so it can serve as a ParameterizedThreadStart. It makes up to RetryCount
        /// attempts to connect and disconnect, 3 s apart. The first success reports true; if all
        /// attempts fail, or RetryCount is 0, it reports false.
        /// </summary>
        public void TestConnect(object callback)
        {
            var cb = callback as OnTestCompleteDelegate;
            for (int i = 0; i < settings.Connection.RetryCount; i++)
            {
                try
                {
                    // Must be cleared first. GetResponseForPacket returns null for the identity
                    // query while stopped, and Connect would then fail indexing the result.
                    actual.isStopped = false;

                    Connect();
                    Disconnect();
                    cb(true);
                    actual.isStopped = true;
                }
                catch (Exception e)
                {
                    Log.Logger.Log($"{Settings.STR("unable_connect")}: {e.Message}");
                    Disconnect();
                    Thread.Sleep(3000);
                    continue;
                }
                return;
            }
            actual.isStopped = true;
            cb(false);
        }

        /// <summary>
        /// Runs until the stop flag is set. Once more than 5000 ms pass without an update, it
        /// reports a disconnected snapshot with updateTime set to the silence length. It then
        /// closes the TCP client, so a blocked read in FetchThread fails and the loop reconnects.
        /// </summary>
        private void WatchDogThread()
        {
            while (actual.isStopped == false)
            {
                var delay = (int)(DateTime.Now - lastUpdateTime).TotalMilliseconds;
                if (delay > 5000)
                {
                    try
                    {
                        actual.isConnected = false;
                        actual.updateTime = delay;
                        try
                        {
                            statusUpdateCallbacks?.Invoke(actual.Clone());
                        }
                        catch (Exception e)
                        {
                             
                        }
                        // In serial mode tcp_client is never created. The resulting exception
                        // lands in the outer catch, which also skips the 5 s pause.
                        tcp_client.Close();
                        Thread.Sleep(5000);
                    }
                    catch
                    {
                         
                    }

                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Simulated device. Temperature and vacuum stay fixed and all switches read false.
        /// Pressure steps by 1 every 500 ms and bounces between -1 and 51: from 50 it falls to -1,
        /// the direction flips, and it climbs to 51 before flipping back.
        /// </summary>
        private void FakeFetchThread()
        {
            actual.isStopped = false;


            watchDogThread = new Thread(WatchDogThread);
            watchDogThread.Start();

            var retry = settings.Connection.RetryCount;

            actual.isConnected = true;

            float T = 23;
            float P = 50;
            float V = -0.01f;
            int val_ips1 = 0;
            int val_ips2 = 0;
            int val_ips3 = 0;
            int val_ips4 = 0;
            int val_manual = 0;
            int val_auto = 0;
            int val_vacuum_reset = 0;
            float dir = -1;

            while (actual.isStopped == false)
            {
                try
                {
                    int updateTime = (int)(DateTime.Now - lastUpdateTime).TotalMilliseconds;
                    lastUpdateTime = DateTime.Now;

                    P += dir;
                    // The bounds test runs after the step, so each limit is overshot by one before
                    // the direction changes.
                    if (P < 0 || P > 50)
                    {
                        dir = -dir;
                    }

                    Monitor.Enter(actual);
                    // Same sentinel checks as the real loop, so both paths share one update shape.
                    if (T > Single.MinValue) actual.temp = T;
                    if (P > Single.MinValue) actual.press = P;
                    if (V > Single.MinValue) actual.vacuum = V;
                    if (val_ips1 > -1) { actual.ips1 = val_ips1 == 1; }
                    if (val_ips2 > -1) { actual.ips2 = val_ips2 == 1; }
                    if (val_ips3 > -1) { actual.ips3 = val_ips3 == 1; }
                    if (val_ips4 > -1) { actual.ips4 = val_ips4 == 1; }
                    if (val_manual > -1) { actual.manual = val_manual == 1; }
                    if (val_auto > -1) { actual.auto = val_auto == 1; }
                    if (val_vacuum_reset > -1) { actual.vacuum_reset = val_vacuum_reset == 1; }
                    actual.updateTime = updateTime;
                    Monitor.Exit(actual);

                    try 
                    {
                        statusUpdateCallbacks?.Invoke(actual.Clone());
                    }
                    catch(Exception e)
                    {
                        
                    }
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    Log.Logger.Log($"{Settings.STR("connection_lost")}: {e.Message}");
                    retry -= 1;
                    Thread.Sleep(3000); 
                    if (retry > 0)
                        continue;
                    break;
                }
            }

            actual.isConnected = false;
            actual.isStopped = true;

            try
            {
                statusUpdateCallbacks?.Invoke(actual.Clone());
            }
            catch (Exception e)
            {

            }

            // Clearing workerThread lets Start be called again and releases NotifyWorkerStopped.
            workerThread = null;
            actual.isConnected = false;
        }

        /// <summary>
        /// Main polling loop. It connects when isConnected is false and sends ten queries, each a
        /// write followed by a blocking read. It stores the results under the lock, notifies
        /// listeners, sleeps FetchInterval, then drops stray input. An exception costs one retry
        /// and a 3 s pause. retry resets to RetryCount after each successful Connect, so with
        /// RetryCount 3, three failures in a row end the loop.
        /// </summary>
        private void FetchThread()
        {
            actual.isStopped = false;

            watchDogThread = new Thread(WatchDogThread);
            watchDogThread.Start();

            Stream stream = null;

            var retry = settings.Connection.RetryCount;

            while (actual.isStopped == false)
            {
                try
                {
                    int updateTime = (int)(DateTime.Now - lastUpdateTime).TotalMilliseconds;
                    lastUpdateTime = DateTime.Now;
                    // Set false initially, by the watchdog and by Disconnect. A read error alone
                    // keeps the old stream, and polling resumes on it.
                    if (actual.isConnected == false)
                    {
                        stream = Connect();
                        retry = settings.Connection.RetryCount;
                    }

                    var temp = (float)GetResponseForPacket(stream, outPackets.temperature, In.Response._float);
                    var press = (float)GetResponseForPacket(stream, outPackets.pressure, In.Response._float);
                    var vacuum = (float)GetResponseForPacket(stream, outPackets.vacuum, In.Response._float);

                    var ips1 = (int)GetResponseForPacket(stream, outPackets.ips1, In.Response._bool);
                    var ips2 = (int)GetResponseForPacket(stream, outPackets.ips2, In.Response._bool);
                    var ips3 = (int)GetResponseForPacket(stream, outPackets.ips3, In.Response._bool);
                    var ips4 = (int)GetResponseForPacket(stream, outPackets.ips4, In.Response._bool);

                    var manual = (int)GetResponseForPacket(stream, outPackets.manual_start, In.Response._bool);
                    var auto = (int)GetResponseForPacket(stream, outPackets.auto_start, In.Response._bool);
                    var vacuum_reset = (int)GetResponseForPacket(stream, outPackets.vacuum_reset, In.Response._bool);

                    Monitor.Enter(actual);
                    // Sentinels mean the stop flag was raised mid-cycle. For example, if Stop
                    // lands after temp is read, press comes back as Single.MinValue and
                    // actual.press keeps its previous value.
                    if (temp > Single.MinValue) actual.temp = temp;
                    if (press > Single.MinValue) actual.press = press;
                    if (vacuum > Single.MinValue) actual.vacuum = vacuum;

                    // Boolean queries yield 1 for on, 0 for off, and -1 when skipped. Only
                    // non-negative results overwrite the stored switch state.
                    if (ips1 > -1) { actual.ips1 = ips1 == 1; }
                    if (ips2 > -1) { actual.ips2 = ips2 == 1; }
                    if (ips3 > -1) { actual.ips3 = ips3 == 1; }
                    if (ips4 > -1) { actual.ips4 = ips4 == 1; }

                    if (manual > -1) { actual.manual = manual == 1; }
                    if (auto > -1) { actual.auto = auto == 1; }
                    if (vacuum_reset > -1) { actual.vacuum_reset = vacuum_reset == 1; }

                    actual.updateTime = updateTime;
                    Monitor.Exit(actual);

                    try
                    {
                        statusUpdateCallbacks?.Invoke(actual.Clone());
                    }
                    catch(Exception e)
                    {

                    }

                    Thread.Sleep(settings.Connection.FetchInterval);

                    // Discards leftover bytes so the next cycle's replies are not misread as
                    // answers to earlier queries.
                    EmptyStream(stream);
                }
                catch (Exception e)
                {
                    Log.Logger.Log($"{Settings.STR("connection_lost")}: {e.Message}");
                    // A failed Connect may leave its port or socket open for the next attempt.
                    if (actual.isConnected == false)
                        Disconnect();
                    retry -= 1;
                    Thread.Sleep(3000); // 3 sec
                    if (retry > 0)
                        continue;
                    break;
                }
            }

            // Runs after both a stop and exhausted retries, so listeners always receive a final
            // disconnected snapshot.
            actual.isConnected = false;
            actual.isStopped = true;
            Disconnect();

            try
            {
                statusUpdateCallbacks?.Invoke(actual.Clone());
            }
            catch (Exception e)
            {

            }

            workerThread = null;
            actual.isConnected = false;
        }

        /// <summary>
        /// Opens the transport chosen by IsTcpMode, sets 1000 ms read and write timeouts, then
        /// queries the device identity. isConnected becomes true only after the identity reply
        /// parses and holds at least three entries; otherwise the exception passes to the caller.
        /// </summary>
        private Stream Connect()
        {
            Stream ret = null;
            if (settings.Connection.IsTcpMode)
            {
                tcp_client = new TcpClient();

                tcp_client.ReceiveTimeout = 1000;
                tcp_client.SendTimeout = 1000;

                tcp_client.Client.ReceiveTimeout = 1000;
                tcp_client.SendTimeout = 1000;

                tcp_client.ExclusiveAddressUse = true;

                var ar = tcp_client.BeginConnect(settings.Connection.Tcp_ip, settings.Connection.Tcp_port, null, null);
                // WaitOne has no timeout, so this blocks until the connection attempt finishes.
                // EndConnect then rethrows any connect failure.
                ar.AsyncWaitHandle.WaitOne();
                tcp_client.EndConnect(ar);
                ret = tcp_client.GetStream();
            }
            else
            {
                port = new SerialPort(settings.Connection.Port, settings.Connection.BaudRate, settings.Connection.Parity, settings.Connection.DataBits, settings.Connection.Stopbits);
                port.Handshake = settings.Connection.Handshake;
                port.Open();
                ret = port.BaseStream;
            }
            // Without these timeouts, a silent device would block ReadFloat or ReadBoolean
            // indefinitely.
            ret.ReadTimeout = 1000;
            ret.WriteTimeout = 1000;

            var ident = (List<string>)GetResponseForPacket(ret, outPackets.device_info, In.Response._identity);

            Log.Logger.Log($"{Settings.STR("device_connected_ident")}: {ident[1]}. v{ident[2]}");
            actual.isConnected = true;

            return ret;
        }

        /// <summary>
        /// Closes whichever transport IsTcpMode selects and marks the link down. Any exception,
        /// including one from a transport that was never opened, is ignored.
        /// </summary>
        private void Disconnect()
        {
            actual.isConnected = false;
            try
            {
                if (settings.Connection.IsTcpMode)
                {
                    var ar = tcp_client.Client.BeginDisconnect(true, null, null);
                    ar.AsyncWaitHandle.WaitOne();
                    tcp_client.Client.EndDisconnect(ar);
                    tcp_client.Close();
                }
                else
                {
                    port.Close();
                }
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// TCP: one read of at most inBuffer.Length bytes, made only when data is already waiting,
        /// so it never blocks. Serial: the driver's input buffer is discarded.
        /// </summary>
        private void EmptyStream(Stream s)
        {
            if (settings.Connection.IsTcpMode)
            {
                if (((NetworkStream)s).DataAvailable)
                {
                    s.Read(inPackets.inBuffer, 0, inPackets.inBuffer.Length);
                }
            }
            else
            {
                port.DiscardInBuffer();
            }
        }

        /// <summary>
        /// Writes the request and parses the reply in the form given by response. While stopped it
        /// sends nothing and returns a sentinel instead: Single.MinValue for float, -1 for bool,
        /// null for identity. An unmatched response value throws if it is zero and otherwise
        /// returns null.
        /// </summary>
        private object GetResponseForPacket(Stream s, byte[] packet, In.Response response)
        {
            switch (response)
            {
                case In.Response._float:                 
                    if (actual.isStopped) 
                        return Single.MinValue;
                    s.Write(packet, 0, packet.Length);
                    return inPackets.ReadFloat(s);
                case In.Response._bool:
                    if (actual.isStopped) 
                        return -1;
                    s.Write(packet, 0, packet.Length);
                    return inPackets.ReadBoolean(s);
                case In.Response._identity:
                    if (actual.isStopped) 
                        return null;
                    s.Write(packet, 0, packet.Length);
                    return inPackets.ReadIdentity(s);
                default:
                    if (response == 0)
                        throw new Exception(Settings.STR("unknown_packet_type"));
                    return null;
            }
        }
    }

    public class Pair 
    {
        public decimal A { get; set; }
        public decimal B { get; set; }

        private Pair Clone()
        {
            return new Pair
            {
                A = A,
                B = B
            };
        }
    }

    /// <summary>
    /// Parameters of one pressure sensor. Its model, mod, sets the allowed range, and
    /// connectedLoadIDs lists the Load IDs that can be used with it.
    /// </summary>
    public class IPS
    {
        public IPS_Mod mod;
        public string number;
        public decimal A_0;
        public decimal m_a;
        public decimal ro;
        public decimal alfa;
        public decimal beta;
        public decimal m_r;
        public decimal upper_limit;
        public List<int> connectedLoadIDs = new List<int>();
        
        /// <summary>
        /// Highest value allowed for the model, for example 400.0 for MPA14. Throws for any mod not
        /// listed.
        /// </summary>
        public decimal max_upper_limit
        {
            get
            {
                switch (mod)
                {
                    case IPS_Mod.MPA0205: return 50.0M;
                    case IPS_Mod.MPA14: return 400.0M;
                    case IPS_Mod.MPA1025: return 2500.0M;
                    case IPS_Mod.MPA50100: return 10000.0M;
                    default: throw new Exception("IPS mod is not defined");
                }
            }
        }

        /// <summary>
        /// Lowest value for the model, paired with max_upper_limit; for MPA14 the range runs from
        /// 4.0 to 400.0.
        /// </summary>
        public decimal lower_limit
        {
            get
            {
                switch (mod)
                {
                    case IPS_Mod.MPA0205: return 0.7M;
                    case IPS_Mod.MPA14: return 4.0M;
                    case IPS_Mod.MPA1025: return 25.0M;
                    case IPS_Mod.MPA50100: return 60.0M;
                    default: throw new Exception("IPS mod is not defined");
                }
            }
        }

        /// <summary>
        /// The ID list is copied through an array, so the clone's list is separate and editing it
        /// leaves the original unchanged.
        /// </summary>
        public IPS Clone()
        {
            var lst = new int[connectedLoadIDs.Count];
            connectedLoadIDs.CopyTo(lst);


            return new IPS()
            {
                number = number,
                A_0 = A_0,
                m_a = m_a,
                ro = ro,
                alfa = alfa,
                beta = beta,
                m_r = m_r,
                mod = mod,
                upper_limit = upper_limit,
                connectedLoadIDs = lst.ToList(),
            };
        }

        /// <summary>
        /// m_a and ro are plain fields here, so m_r is not kept in step automatically. Call this
        /// after changing either of them.
        /// </summary>
        public void Update_m_r()
        {
            m_r = Math.M_r(m_a, ro);
        }

        /// <summary>
        /// Keeps deviceLoads order and returns every entry whose ID is listed, including entries
        /// that share an ID.
        /// </summary>
        public List<Load> GetAvailableLoads(List<Load> deviceLoads)
        {
            return deviceLoads.Where(x => connectedLoadIDs.Contains(x.ID)).ToList();
        }
    }

    /// <summary>
    /// The m_a and ro setters recompute m_r through Math.M_r, so m_r follows the latest pair unless
    /// it is assigned directly.
    /// </summary>
    public class Load
    {
        public int ID;
        public int number = Int32.MaxValue;
        public string name;
        public bool isRequired;
        public bool isFixedName;
        public bool isAdded;
        public LoadType type;        
        private decimal _m_a;
        private decimal _ro;
        public decimal m_a 
        {
            get
            {
                return _m_a;
            }

            set
            {
                _m_a = value;
                m_r = Math.M_r(value, _ro);
            }
        }
        public decimal ro 
        {
            get
            {
                return _ro;
            }

            set
            {
                _ro = value;                
                m_r = Math.M_r(_m_a, value);
            }
        }
        public decimal m_r { get; set; }
        /// <summary>
        /// m_a is assigned before ro, so the first recomputation sees _ro as 0. The ro setter and
        /// the final line then produce m_r from both inputs.
        /// </summary>
        public Load ( int ID, string name, decimal m_a, decimal ro, LoadType type = LoadType.Load)
        {
            this.ID = ID;
            this.name = name; 
            this.m_a = m_a;
            this.ro = ro;
            this.type = type;
            this.m_r = Math.M_r(m_a, ro); 
        }
        private Load()
        {

        }

        /// <summary>
        /// Writes the backing fields directly, so no setter runs and m_r is copied as stored.
        /// </summary>
        public Load Clone()
        {
            return new Load()
            {
                ID = ID,
                number = number,
                isAdded = isAdded,
                isFixedName = isFixedName,
                isRequired = isRequired,
                name = name,
                type = type,
                _m_a = _m_a,
                _ro = _ro,
                m_r = m_r
            };
        }
    }

    #endregion
}
