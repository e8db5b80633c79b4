/*
 * Watches Windows device-change notifications for serial ports through a hidden native window and
 * raises events when a port arrives, is removed, or the device set changes. WndProc decodes each
 * notification and hands it to PortChange through BeginInvoke, so subscribers run on a thread-pool
 * thread, not the window's thread. AutoGetCOM works separately from the notifications: it queries
 * WMI for Plug and Play entities and picks a port name by VID and PID substrings.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
namespace utils
{
    /// <summary>
    /// 串口类
    /// </summary>
    class Serial : NativeWindow
    {
        /// <summary>
        /// 串口改变回调委托
        /// </summary>
        /// <param name="name"></param>
        public delegate void SerialChange(String name);
        /// <summary>
        /// 串口插入事件
        /// </summary>
        public event SerialChange OnSerialArrival;
        /// <summary>
        /// 串口移除事件
        /// </summary>
        public event SerialChange OnSerialRemove;
        /// <summary>
        /// 串口状态改变事件
        /// </summary>
        public event SerialChange OnSerialChange;
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WM_ACTIVATEAPP = 0x001C;
        /// <summary>
        /// WM_DEVICECHANGE carries the event type in WParam. For arrival and removal, LParam points
        /// to a DEV_BROADCAST structure whose device type 3 means a port.
        /// </summary>
        public const int WM_DEVICE_CHANGE = 0x0219;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICE_REMOVE_COMPLETE = 0x8004;
        public const UInt32 DBT_DEVTYP_PORT = 3;
        /// <summary>
        /// 构造函数
        /// </summary>
        public unsafe Serial()
        {
            // A null parent and style 0 make this a top-level window that is never shown.
            // Top-level windows receive the WM_DEVICECHANGE broadcasts that message-only windows
            // do not.
            CreateParams createParams = new CreateParams();
            createParams.Caption = "Click here";
            createParams.ClassName = "Button";
            createParams.X = 0;
            createParams.Y = 0;
            createParams.Height = 0;
            createParams.Width = 0;
            createParams.Parent = IntPtr.Zero;
            createParams.Style = 0;
            // Once the handle exists, messages for it reach the WndProc override. Events fire only
            // while the creating thread pumps messages.
            this.CreateHandle(createParams);
        }
        /// <summary>
        /// 根据VID和PID自动获取串口号
        /// </summary>
        /// <param name="vid">VID</param>
        /// <param name="pid">PID</param>
        /// <returns>返回串口号</returns>
        public string AutoGetCOM(String vid, String pid) {
            
            // Collects the Name of every entity whose Name contains "COM" and whose DeviceID
            // contains both vid and pid, using plain case-sensitive substring tests.
            List<string> strS = new List<string>();

            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
                {

                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Name is null for some entities, hence the check. A null DeviceID would
                        // throw here and be caught below, making the whole call return null.
                        if (obj.Properties["Name"].Value != null && obj.Properties["Name"].Value.ToString().Contains("COM"))
                        {
                            if (obj.Properties["DeviceID"].Value.ToString().Contains(vid) && obj.Properties["DeviceID"].Value.ToString().Contains(pid))
                                strS.Add(obj.Properties["Name"].Value.ToString());
                        }
                    }
                    searcher.Dispose();
                }

            }
            catch (Exception error)
            {
                // A WMI failure returns null, the same result as finding no match.
                return null;
            }

            // The loop returns on its first pass, so only the first match is used. The port is the
            // text between the first '(' and the first ')'; for example, "USB Serial Device
            // (COM5)" gives "COM5". A matched name without parentheses makes Substring throw, and
            // that happens outside the try.
            foreach (String str in strS.ToArray())
            {
                return str.Substring(str.IndexOf('(') + 1, str.IndexOf(')') - (str.IndexOf('(')) - 1);
            }
            return null;
        }
        /// <summary>
        /// Fixed part of DEV_BROADCAST_PORT: three uints, 12 bytes. The port name string follows
        /// directly after it in memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct DEV_BROADCAST_PORT_Fixed
        {
            public uint dbcp_size;
            public uint dbcp_devicetype;
            public uint dbcp_reserved;
        }
        /// <summary>
        /// Common header at the start of every DEV_BROADCAST structure. Reading it first reveals
        /// the device type before the rest is interpreted.
        /// </summary>
        private struct DEV_BROADCAST_HDR
        {
            public uint dbch_size;
            public uint dbch_devicetype;
            public uint dbch_reserved;
        }
        /// <summary>
        /// Acts only on WM_DEVICECHANGE, and passes every message on to the base procedure
        /// afterwards.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICE_CHANGE)
            {
                // For arrival and removal, LParam is read as a structure; for type 7 it is not
                // read at all.
                int EventType = m.WParam.ToInt32();
                switch (EventType)
                {
                    case DBT_DEVICE_REMOVE_COMPLETE:
                        DEV_BROADCAST_HDR devInf = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_HDR));
                        if (devInf.dbch_devicetype == DBT_DEVTYP_PORT)
                        {
                            
                            // Reads the UTF-16 name starting 12 bytes into the structure, just
                            // past the fixed part. The string is copied here, while LParam is
                            // still valid during this message.
                            String portName = Marshal.PtrToStringUni(m.LParam + Marshal.SizeOf(typeof(DEV_BROADCAST_PORT_Fixed)));
                            Action ac = () =>
                            {
                                PortChange(1, portName);
                            };
                            // BeginInvoke runs PortChange on a thread-pool thread and returns at
                            // once, so the window does not block. The callback calls EndInvoke to
                            // complete the asynchronous call.
                            ac.BeginInvoke(new AsyncCallback((ar) =>
                            {
                                ac.EndInvoke(ar);

                            }), ac);
                        }
                        break;
                    case DBT_DEVICEARRIVAL:
                        DEV_BROADCAST_HDR devInfA = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_HDR));
                        if (devInfA.dbch_devicetype == DBT_DEVTYP_PORT)
                        {
                            
                            String portName = Marshal.PtrToStringUni(m.LParam + Marshal.SizeOf(typeof(DEV_BROADCAST_PORT_Fixed)));

                            Action ac = () =>
                            {
                                // Same path as removal, but code 2 selects the arrival event.
                                PortChange(2, portName);
                            };
                            ac.BeginInvoke(new AsyncCallback((ar) =>
                            {
                                ac.EndInvoke(ar);

                            }), ac);
                        }
                        break;
                    // DBT_DEVNODES_CHANGED carries no structure, so only a general change with a
                    // null name is signalled.
                    case 7://DBT_DEVNODES_CHANGED：
                        Action ac1 = () =>
                        {
                            PortChange(0, null);
                        };
                        ac1.BeginInvoke(new AsyncCallback((ar) =>
                        {
                            ac1.EndInvoke(ar);

                        }), ac1);
                        break;

                }
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// 处理串口改变
        /// </summary>
        /// <param name="w">改变标志</param>
        /// <param name="name">串口名</param>
        private void PortChange(int w, String name)//处理串口添加、减少
        {
            // w picks the event: 1 raises removal, 2 raises arrival, and any other value raises
            // the general change event with a null name. Each event is raised only when it has
            // subscribers.
            if (w == 1)
            {
                if (OnSerialRemove != null)
                    OnSerialRemove(name);
                return;
            }

            if (w == 2)
            {
                if (OnSerialArrival != null)
                    OnSerialArrival(name);
                return;
            }
            if (OnSerialChange != null)
                OnSerialChange(null);
        }
    }

}
