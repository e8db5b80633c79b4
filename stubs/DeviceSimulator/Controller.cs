/*
 * Stand-in for the test-bench controller, the device that Worker polls. It is written from the
 * requests that Packets.Out builds and the replies that Packets.In parses: Modbus RTU frames with
 * their CRC-16 (Packets.Util), addressed through the default DeviceChannelMap. Its readings and
 * switches are the state given on its command line; each request is answered from that state by
 * its function and address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DataConnector;
using DataConnector.Packets;

namespace DeviceSimulator
{
    public class Controller
    {
        private const byte Address = 0x01;
        private const byte ReadCoils = 0x01;
        private const byte ReadDiscreteInputs = 0x02;
        private const byte ReadInputRegisters = 0x04;
        private const byte DeviceIdentification = 0x2B;
        private const byte IllegalDataAddress = 0x02;

        private readonly DeviceChannelMap map = new DeviceChannelMap();

        public float temp { get; set; }
        public float press { get; set; }
        public float vacuum { get; set; }
        public bool ips1 { get; set; }
        public bool ips2 { get; set; }
        public bool ips3 { get; set; }
        public bool ips4 { get; set; }
        public bool vacuum_reset { get; set; }
        public bool manual { get; set; }
        public bool auto { get; set; }

        /// <summary>Vendor, product code and revision, the objects of the identification reply.</summary>
        public string[] Identity { get; set; } = { "DeviceSimulator", "BENCH", "1.0" };

        /// <summary>
        /// Sets the state from "name=value" pairs: temp, press and vacuum take numbers, the switches
        /// ips1 to ips4, vacuum_reset, manual and auto take 0 or 1.
        /// </summary>
        public void Set(IEnumerable<string> pairs)
        {
            foreach (string pair in pairs)
            {
                string[] nv = pair.Split('=');
                var property = nv.Length == 2 ? GetType().GetProperty(nv[0]) : null;
                if (property == null || property.Name == nameof(Identity))
                {
                    throw new ArgumentException("Unknown setting: " + pair);
                }
                if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(this, nv[1] == "1");
                }
                else
                {
                    property.SetValue(this, float.Parse(nv[1], CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Answers each request read from the stream until the stream ends. A frame whose CRC is
        /// wrong, or that is meant for another address, gets no answer.
        /// </summary>
        public void Serve(Stream stream)
        {
            byte[] request = new byte[8];
            while (Read(stream, request, 0, 2))
            {
                int length = request[1] == DeviceIdentification ? 7 : 8;
                if (!Read(stream, request, 2, length - 2))
                {
                    return;
                }
                if (request[0] != Address || !Util.CheckCRC(request, length))
                {
                    continue;
                }
                byte[] reply = Answer(request);
                stream.Write(reply, 0, reply.Length);
                stream.Flush();
            }
        }

        private byte[] Answer(byte[] request)
        {
            byte function = request[1];
            int address = request[2] << 8 | request[3];
            switch (function)
            {
                case ReadInputRegisters:
                    if (address == map.temp * 2) return FloatReply(temp);
                    if (address == map.press * 2) return FloatReply(press);
                    if (address == map.vacuum * 2) return FloatReply(vacuum);
                    break;
                case ReadDiscreteInputs:
                    if (address == map.ips1) return BitReply(function, ips1);
                    if (address == map.ips2) return BitReply(function, ips2);
                    if (address == map.ips3) return BitReply(function, ips3);
                    if (address == map.ips4) return BitReply(function, ips4);
                    break;
                case ReadCoils:
                    if (address == map.vacuum_reset) return BitReply(function, vacuum_reset);
                    if (address == map.manual_start) return BitReply(function, manual);
                    if (address == map.auto_start) return BitReply(function, auto);
                    break;
                case DeviceIdentification:
                    return IdentityReply(request);
            }
            return Frame(new byte[] { Address, (byte)(function | 0x80), IllegalDataAddress });
        }

        /// <summary>
        /// Two input registers, low word first, each word high byte first: the order In.ReadFloat
        /// puts back together.
        /// </summary>
        private static byte[] FloatReply(float value)
        {
            byte[] le = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(le);
            }
            return Frame(new byte[] { Address, ReadInputRegisters, 4, le[1], le[0], le[3], le[2] });
        }

        private static byte[] BitReply(byte function, bool value)
        {
            return Frame(new byte[] { Address, function, 1, (byte)(value ? 1 : 0) });
        }

        /// <summary>
        /// MEI type, read code, conformity level, "more follows", next object and the number of
        /// objects, then each object as its id, its length and its ASCII text.
        /// </summary>
        private byte[] IdentityReply(byte[] request)
        {
            var reply = new List<byte> { Address, DeviceIdentification, request[2], request[3], 0x01, 0x00, 0x00, (byte)Identity.Length };
            for (int i = 0; i < Identity.Length; i++)
            {
                byte[] text = Encoding.ASCII.GetBytes(Identity[i]);
                reply.Add((byte)i);
                reply.Add((byte)text.Length);
                reply.AddRange(text);
            }
            return Frame(reply.ToArray());
        }

        private static byte[] Frame(byte[] data)
        {
            byte[] frame = new byte[data.Length + 2];
            data.CopyTo(frame, 0);
            Util.AddCRC(frame, frame.Length);
            return frame;
        }

        private static bool Read(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buffer, offset, count);
                if (n <= 0)
                {
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }
    }
}
