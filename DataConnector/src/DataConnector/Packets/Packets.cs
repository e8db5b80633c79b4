/*
 * Builds request frames for the device and decodes the replies read back from a stream. Out starts
 * from fixed template frames and, when a DeviceChannelMap is given, rewrites byte 3 of most of
 * them and re-stamps each one's trailing two-byte checksum through Util.AddCRC. In reads a reply
 * of known length into its shared inBuffer, verifies it with Util.CheckCRC, and decodes it as a
 * float, a single status byte or a list of ASCII identity strings. Util holds the CRC-16
 * arithmetic that stamps outgoing frames and checks incoming ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DataConnector.Packets
{
    /// <summary>
    /// Each instance gets its own copies of the template arrays, because they are instance field
    /// initializers, so patching them in the constructor does not touch other Out objects.
    /// </summary>
    public class Out
    {
        public byte[] temperature = { 0x01, 0x04, 0x00, 0x00, 0x00, 0x02, 0x71, 0xCB };

        public byte[] pressure = { 0x01, 0x04, 0x00, 0x02, 0x00, 0x02, 0xD0, 0x0B };

        public byte[] ips1 = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x01, 0xB9, 0xCA };

        public byte[] ips2 = { 0x01, 0x02, 0x00, 0x01, 0x00, 0x01, 0xE8, 0x0A };

        public byte[] ips3 = { 0x01, 0x02, 0x00, 0x02, 0x00, 0x01, 0x18, 0x0A };

        public byte[] ips4 = { 0x01, 0x02, 0x00, 0x03, 0x00, 0x01, 0x49, 0xCA };

        public byte[] vacuum = { 0x01, 0x04, 0x00, 0x04, 0x00, 0x02, 0x30, 0x0A };

        public byte[] vacuum_reset = { 0x01, 0x01, 0x00, 0x00, 0x00, 0x01, 0xFD, 0xCA };

        public byte[] manual_start = { 0x01, 0x01, 0x00, 0x06, 0x00, 0x01, 0x1D, 0xCB };

        public byte[] auto_start = { 0x01, 0x01, 0x00, 0x04, 0x00, 0x01, 0xBC, 0x0B };

        /// <summary>
        /// This 7-byte frame is never patched or re-stamped in the constructor.
        /// </summary>
        public byte[] device_info = { 0x01, 0x2B, 0x0E, 0x01, 0x00, 0x70, 0x77 };

        public Out(DeviceChannelMap map)
        {
            // With a null map the templates are kept unchanged.
            if (map != null)
            {
                // For temperature, pressure and vacuum the map value is doubled before it goes
                // into byte 3. The cast keeps only the low 8 bits, so a value of 130 gives 260 and
                // is written as 4. Every rewrite must be followed by AddCRC over all 8 bytes, or
                // the last two bytes no longer match the frame.
                temperature[3] = (byte)(map.temp * 2);
                Util.AddCRC(temperature, 8);

                pressure[3] = (byte)(map.press * 2);
                Util.AddCRC(pressure, 8);

                // The remaining frames take the map value as is, also cut to 8 bits.
                ips1[3] = (byte)(map.ips1);
                Util.AddCRC(ips1, 8);

                ips2[3] = (byte)(map.ips2);
                Util.AddCRC(ips2, 8);

                ips3[3] = (byte)(map.ips3);
                Util.AddCRC(ips3, 8);

                ips4[3] = (byte)(map.ips4);
                Util.AddCRC(ips4, 8);

                vacuum[3] = (byte)(map.vacuum * 2);
                Util.AddCRC(vacuum, 8);

                vacuum_reset[3] = (byte)(map.vacuum_reset);
                Util.AddCRC(vacuum_reset, 8);

                manual_start[3] = (byte)(map.manual_start);
                Util.AddCRC(manual_start, 8);

                auto_start[3] = (byte)(map.auto_start);
                Util.AddCRC(auto_start, 8);
            }
        }
    }

    public class In
    {
        /// <summary>
        /// Each value is the exact byte length of the reply the matching Read method expects; for
        /// identity it covers only the fixed header that comes before the variable objects.
        /// </summary>
        public enum Response
        {
            _float = 9,
            _bool = 6,
            _identity = 8
        }

        /// <summary>
        /// Every Read call overwrites this buffer from index 0, so a reply must be used before the
        /// next read; its 1024 bytes bound the size of an identity reply.
        /// </summary>
        public byte[] inBuffer = new byte[1024];

        /// <summary>
        /// Scratch space for reordering the four float bytes, reused on every call.
        /// </summary>
        private byte[] hex = new byte[4];

        public float ReadFloat(Stream s)
        {
            int len = (int)Response._float;

            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading until
            // exactly len bytes have arrived; a return of 0 means the stream ended and becomes
            // EndOfStreamException.
            int read_len = 0;
            do
            {
                int n = s.Read(inBuffer, read_len, len - read_len);
                if (n <= 0)
                    throw new EndOfStreamException();
                read_len += n;
            } while (read_len != len);


            // The last two of the 9 bytes are the checksum. A mismatch is reported as
            // float.MinValue rather than as an exception, so callers must test for that value.
            if (!Util.CheckCRC(inBuffer, len))
            {
                return float.MinValue;
            }

            // Bytes 3-6 hold two 16-bit words, each with its high byte first, and the word at 5-6
            // is the more significant one. Swapping within each word gives the little-endian order
            // BitConverter expects on a little-endian host: reply bytes 00 00 3F 80 become 00 00
            // 80 3F, which is 1.0f.
            hex[0] = inBuffer[4];
            hex[1] = inBuffer[3];
            hex[2] = inBuffer[6];
            hex[3] = inBuffer[5];

            // The result is rounded to two decimals, so 23.456 becomes 23.46.
            return (float)System.Math.Round(BitConverter.ToSingle(hex, 0), 2);
        }

        public int ReadBoolean(Stream s)
        {
            int len = (int)Response._bool;

            int read_len = 0;
            do
            {
                int n = s.Read(inBuffer, read_len, len - read_len);
                if (n <= 0)
                    throw new EndOfStreamException();
                read_len += n;
            } while (read_len != len);

            // A checksum mismatch returns -1. Otherwise the whole of byte 3 is returned unmasked,
            // so values other than 0 and 1 pass through.
            if (!Util.CheckCRC(inBuffer, len))
            {
                return -1;
            }

            return inBuffer[3];
        }

        public List<string> ReadIdentity(Stream s)
        {
            int total_len = (int)Response._identity;

            // bytesAvail is the write position in inBuffer. It starts right after the 8-byte
            // header and advances by the size of each object read.
            int bytesAvail = total_len;

            int read_len = 0;
            do
            {
                int n = s.Read(inBuffer, read_len, total_len - read_len);
                if (n <= 0)
                    throw new EndOfStreamException();
                read_len += n;
            } while (read_len != total_len);

            // The last header byte gives the number of objects that follow; with 0, the reply is
            // just the header plus the checksum.
            int params_n = inBuffer[total_len - 1];
            List<string> res = new List<string>(params_n);

            for (int i = 0; i < params_n; ++i)
            {
                int bytesRead;
                string str = ReadObject(s, bytesAvail, out bytesRead);
                res.Add(str);
                // For example, two strings of 5 and 3 chars take 7 and 5 bytes, so bytesAvail goes
                // 8, 15, 20; the checksum then lands at 20-21 and is checked over 22 bytes.
                bytesAvail += bytesRead;
            }

            // The checksum bytes are fetched with ReadByte, which returns -1 at end of stream. The
            // cast turns that into 0xFF instead of throwing, so a cut-off reply shows up as the
            // checksum failure below.
            inBuffer[bytesAvail] = (byte)s.ReadByte();
            inBuffer[bytesAvail + 1] = (byte)s.ReadByte();
            // Unlike the float and status reads, a bad checksum here throws InvalidDataException.
            if (!Util.CheckCRC(inBuffer, bytesAvail + 2))
                throw new InvalidDataException();

            return res;
        }

        /// <summary>
        /// Reads one object at startPos as a two-byte prefix followed by a string body. It is
        /// stored after the previous objects so that the final checksum covers the whole reply, and
        /// its total size (2 + length) is reported through bytesRead.
        /// </summary>
        private string ReadObject(Stream s, int startPos, out int bytesRead)
        {
            // Rejects a start position that leaves no room for the two prefix bytes.
            if (startPos < 0 || startPos + 2 > inBuffer.Length)
                throw new InvalidDataException();

            inBuffer[startPos] = (byte)s.ReadByte(); // type param object
            bytesRead = 1;
            ++startPos;

            inBuffer[startPos] = (byte)s.ReadByte(); // code param object
            ++bytesRead;

            int offset = 0;
            // The second prefix byte is used as the string length, 0-255.
            int str_length = inBuffer[startPos];
            ++startPos;

            // The +2 keeps room after the string for the two checksum bytes that ReadIdentity
            // appends.
            if (startPos + str_length + 2 > inBuffer.Length)
                throw new InvalidDataException();

            while (offset != str_length)
            {
                int n = s.Read(inBuffer, startPos + offset, str_length - offset);
                if (n <= 0)
                    throw new EndOfStreamException();
                offset += n;
            }

            bytesRead += offset;

            // Decodes as ASCII, so any byte above 127 becomes '?'.
            return Encoding.ASCII.GetString(inBuffer, startPos, offset);
        }
    }

    public class Util
    {
        /// <summary>
        /// Computes the checksum over all but the last two of dataLength bytes and compares it with
        /// those two, low byte first. A dataLength below 2 gives a negative count, which throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static bool CheckCRC(byte[] buffer, int dataLength)
        {
            byte[] crc = CalculateCRC16(buffer, 0, dataLength - 2);

            if (crc[0] != buffer[dataLength - 2])
                return false;

            if (crc[1] != buffer[dataLength - 1])
                return false;

            return true;
        }

        /// <summary>
        /// Writes the checksum of the first dataLength-2 bytes into the last two, low byte first,
        /// overwriting whatever was there.
        /// </summary>
        public static void AddCRC(byte[] buffer, int dataLength)
        {
            byte[] crc = CalculateCRC16(buffer, 0, dataLength - 2);
            buffer[dataLength - 2] = crc[0];
            buffer[dataLength - 1] = crc[1];
        }

        /// <summary>
        /// Bit-wise CRC-16 starting from 0xFFFF. The loop also stops at the end of the buffer, so a
        /// count that runs past it is cut short instead of failing.
        /// </summary>
        private static byte[] CalculateCRC16(byte[] buffer, int offset, int byteCount)
        {
            ushort crc16 = 0xFFFF;

            if (offset < 0 || byteCount < 0)
            {
                throw new IndexOutOfRangeException();
            }

            for (int i = offset; i < offset + byteCount && i < buffer.Length; i++)
            {
                crc16 = AddByte(buffer[i], crc16);
            }

            byte high = (byte)((crc16 >> 8) & 0xFF);
            byte low = (byte)(crc16 & 0xFF);

            // Low byte first, the order that both AddCRC and CheckCRC use in frames.
            return new byte[] { low, high };
        }

        /// <summary>
        /// Folds one byte into the running CRC: XOR it into the low bits, then for each of 8 bits
        /// shift right once and XOR with 0xA001 whenever the bit shifted out was 1.
        /// </summary>
        private static ushort AddByte(byte b, ushort crc16)
        {
            ushort tmp;

            tmp = (ushort)(b & 0xFF);
            crc16 = (ushort)(crc16 ^ tmp);

            for (int i = 0; i < 8; i++)
            {
                if ((crc16 & 1) == 1)
                {
                    // Dividing the unsigned value by 2 is a logical right shift.
                    tmp = (ushort)(crc16 / 2);
                    crc16 = (ushort)(tmp ^ 0xA001);
                }
                else
                {
                    tmp = (ushort)(crc16 / 2);
                    crc16 = tmp;
                }
            }

            return crc16;
        }
    }
}
