/*
 * A packed 24-byte record (4 + 4 + 12 + 4): two 32-bit numbers, a fixed 12-byte cpuid array and
 * one more 32-bit value.
 */
using System;
using System.Runtime.InteropServices;

namespace mpa
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLVersion
    {
        public uint hw;
        public uint fw;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] cpuid = new byte[12];
        public uint sps;
    };
}
