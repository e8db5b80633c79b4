/*
 * Static helpers. Three formatters turn a number into a short string with a unit, and three
 * marshalling helpers convert between packed records and byte arrays. The marshalling helpers copy
 * through a temporary unmanaged buffer of the type's marshalled size and free it before returning.
 * WriteLog does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Windows.Threading;
using System.Windows;
using System.Runtime.Remoting.Contexts;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Management;
using System.IO.Ports;
using static System.Windows.Forms.LinkLabel;


namespace utils
{
    internal class Utils
    {
        public static void WriteLog(String strLog)
        {
        }

        public static String FormatTime(double f)
        {
            // Input is in milliseconds and is seconds after this division. Comparisons use the
            // absolute value, so negative times pick the same unit. For example, 5400000 gives
            // "1.50hour", 1500 gives "1.50s", 0.25 gives "250us", and anything under 0.001 ms
            // gives "0". Decimal separators follow the current culture.
            f /= 1000.0;
            double v = Math.Abs(f);
            if (v >= 3600.0)
            {
                f = f / 3600;
                return String.Format("{0:0.00}", f) + "hour";
            }
            if (v >= 60.0)
            {
                f = f / 60;
                return String.Format("{0:0.00}", f) + "min";
            }
            if (v >= 1.0)
            {
                return String.Format("{0:0.00}", f) + "s";
            }
            if (v >= 0.001)
            {
                return String.Format("{0:0.00}", f * 1000.0) + "ms";
            }
            if (v >= 0.000001)
            {
                return String.Format("{0:0.}", f * 1000000.0) + "us";
            }
            return "0";
        }

        public static String FormatMah(double f)
        {
            // to uAh
            // mAH
            double v = Math.Abs(f);
            // Input is in mAh. Values under 1 scale to uAH and values over 1000 to AH, all with
            // five decimals: 0.5 gives "500.00000uAH" and 2500 gives "2.50000AH". Exactly 1000
            // stays "1000.00000mAH".
            if (v < 1.0)
            {
                f *= 1000.0;
                return String.Format("{0:0.00000}", f) + "uAH";
            }
            if (v > 1000.0)
            {
                f = f / 1000;
                return String.Format("{0:0.00000}", f) + "AH";
            }
            return String.Format("{0:0.00000}", f) + "mAH";
        }
        public static String FormatCurrent(double f)
        {
            // unit is mA
            f /= 1000.0;
            double v = Math.Abs(f);
            // After the division f is in amperes. Any magnitude of 50 A (an input of 50000) or
            // more formats as "0".
            if (v >= 50.0)
            {
                return "0";
            }
            // For example, 1500 gives "1.50A", 2.5 gives "2.50mA", and 0.25 gives "250.00uA".
            // Inputs under 0.000001 give "0.00uA".
            if (v >= 1.0)
            {
                return String.Format("{0:0.00}", f) + "A";
            }
            if (v >= 0.001)
            {
                return String.Format("{0:0.00}", f * 1000.0) + "mA";
            }
            if (v >= 0.000000001)
            {
                return String.Format("{0:0.00}", f * 1000000.0) + "uA";
            }
            return "0.00uA";
        }

        public static byte[] StructToBytes(Object obj)
        {
            // Uses the marshalled size from the type's layout, for example 64 for Protocol and 8
            // for PLStart.
            int size = Marshal.SizeOf(obj);
            byte[] buffer = new byte[size];
            IntPtr pointer = Marshal.AllocHGlobal(size);
            // false because the freshly allocated buffer holds no earlier structure to release.
            Marshal.StructureToPtr(obj, pointer, false);
            Marshal.Copy(pointer, buffer, 0, size);
            Marshal.FreeHGlobal(pointer);
            return buffer;
        }

        public static Object BytesToStruct(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            // Returns null when bytes is shorter than the type. Extra trailing bytes are ignored,
            // so a 64-byte frame can be decoded as a Protocol and its payload as a smaller record.
            if (size > bytes.Length)
            {
                return null;
            }

            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, ptr, size);
            Object obj = Marshal.PtrToStructure(ptr, type);
            Marshal.FreeHGlobal(ptr);
            return obj;
        }

        public static Object[] BytesToStructs(byte[] bytes, Type type, int idx, int count)
        {
            Object[] array = new Object[count];
            int starPos = idx;
            int size = Marshal.SizeOf(type);
            
            // Reads count records back to back from byte idx, and returns null if they would run
            // past the end. For example, 14 Samples from idx 4 end at 4 + 56 = 60, which needs at
            // least 60 bytes. count 0 yields an empty array.
            if ( (size*count+idx) > bytes.Length)
            {
                return null;
            }

            // One record-sized buffer is reused for every record, because PtrToStructure builds a
            // new managed object on each call.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            
            for (int i = 0; i < count; i++)
            {
                Marshal.Copy(bytes, starPos, ptr, size);
                Object obj = Marshal.PtrToStructure(ptr, type);
                array[i] = obj;
                starPos += size;
            }
            Marshal.FreeHGlobal(ptr);
            
            return array;
        }

    }
}
