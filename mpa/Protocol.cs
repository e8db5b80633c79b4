/*
 * Defines the fixed 64-byte frame exchanged with the device: a magic byte, a command code, a
 * payload length, a zero byte and a 60-byte payload. Most request codes have a response code one
 * higher, such as 0x10 and 0x11. To build a frame, a caller constructs it, sets cmd, and lets
 * SetPayload marshal a packed record into the payload and record its size.
 */
using System;
using System.Runtime.InteropServices;
using utils;

namespace mpa
{

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class Protocol
    {

        /// <summary>
        /// Fixes magic at 0x33 and clears every other field, so any payload bytes past len are
        /// zeros in a new frame.
        /// </summary>
        public Protocol()
        {
            magic = 0x33;
            len = 0;
            cmd = 0;
            zero = 0;
            for (int i = 0; i < 60; i++)
                payload[i] = 0;
        }

        public const int PROTO_SIZE = 64;

        public const byte CMD_REQ_VERSION = 0x10;
        public const byte CMD_RES_VERSION = 0x11;
        public const byte CMD_REQ_POWERON = 0x12;
        public const byte CMD_RES_POWERON = 0x13;
        public const byte CMD_REQ_POWEROFF = 0x14;
        public const byte CMD_RES_POWEROFF = 0x15;
        public const byte CMD_REQ_START = 0x16;
        public const byte CMD_REQ_STOP = 0x18;
        public const byte CMD_RES_STOP = 0x19;
        public const byte CMD_RESULT = 0x21;
        public const byte CMD_SYNC = 0x23;
        public const byte CMD_REQ_WRITE_CONFIG = 0x30;
        public const byte CMD_RES_WRITE_CONFIG = 0x31;
        public const byte CMD_REQ_READ_CONFIG = 0x32;
        public const byte CMD_RES_READ_CONFIG = 0x33;
        public const byte CMD_REQ_BIG_DATA = 0x40;
        public const byte CMD_REW_BIG_DATA = 0x41;
        public const byte CMD_REQ_BIG_DATA_FIRST = 0x42;
        public const byte CMD_REQ_BIG_DATA_LAST = 0x44;

        public byte magic;
        public byte cmd;
        public byte len;
        public byte zero;
        /// <summary>
        /// SizeConst pins the marshalled array to 60 bytes, so the whole class marshals to exactly
        /// PROTO_SIZE: 4 header bytes plus 60.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = PROTO_SIZE-4)]

        public byte[] payload = new byte[PROTO_SIZE-4];

        /// <summary>
        /// Copies the marshalled bytes of obj to the start of payload and stores their count in
        /// len; for example, a PLStart gives len = 8. obj must marshal to at most 60 bytes, or
        /// Array.Copy throws. Bytes past len keep whatever they held before.
        /// </summary>
        public void SetPayload(object obj)
        {
            byte[] objByte = Utils.StructToBytes(obj);
            this.len = (byte)objByte.Length;

            Array.Copy(objByte, payload, len);
        }
    }

}
