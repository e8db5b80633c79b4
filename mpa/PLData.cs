/*
 * Describes a packed data record: a 32-bit sequence number followed by 14 voltage/current samples.
 */
using System;
using System.Runtime.InteropServices;

namespace mpa
{
    /// <summary>
    /// Each sample is 4 bytes: an unsigned voltage followed by a signed current.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class Sample
    {
        public ushort voltage;
        public short current;
    };

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLData
    {
        /// <summary>
        /// With fourteen 4-byte samples, the record marshals to 4 + 56 = 60 bytes, exactly one
        /// Protocol payload.
        /// </summary>
        public uint sequence;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
        public Sample[] samples = new Sample[14];
    };
}
