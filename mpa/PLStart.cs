/*
 * A packed 8-byte record: two signed thresholds, a marker and an unsigned voltage. The constructor
 * presets the marker to 0x3579 on every new instance.
 */
using System;
using System.Runtime.InteropServices;

namespace mpa
{


    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLStart
    {
        public PLStart()
        {
            magic = 0x3579;
        }
        public short threshold;
        public short threshold2;
        public ushort magic;
        public ushort voltage;
    };
}
