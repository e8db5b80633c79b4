/*
 * A packed 2-byte record holding one unsigned 16-bit length value, sized to fit a Protocol
 * payload.
 */
using System;
using System.Runtime.InteropServices;

namespace mpa
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLReadConfig
    {
        public ushort len;
    };
}
