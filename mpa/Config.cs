/*
 * Declares three configuration records made only of doubles. Sequential layout with Pack = 1 gives
 * each one a fixed, padding-free byte image when it is marshalled, for example by
 * Utils.StructToBytes.
 */
using System;
using System.Runtime.InteropServices;

namespace mpa
{

    /// <summary>
    /// Six doubles, so the marshalled image is 48 bytes.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLConfig
    {
        public double o1;
        public double p1;
        public double o2;
        public double p2;
        public double o3;
        public double p3;
    };

    /// <summary>
    /// Seventeen doubles, so the marshalled image is 136 bytes.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLConfig2
    {
        public double voltage;
        public double offset;
        public double max;

        public double g1;
        public double om1;
        public double o1;
        public double p1;

        public double g2;
        public double om2;
        public double o2;
        public double p2;

        public double g3;
        public double om3;
        public double o3;
        public double p3;
        public double ov;
        public double pv;
    };

    /// <summary>
    /// Starts with the same seventeen fields as PLConfig2 in the same order and adds three more,
    /// for 160 bytes. Its first 136 bytes therefore line up with a PLConfig2 image.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class PLConfig3
    {
        public double voltage;
        public double offset;
        public double max;

        public double g1;
        public double om1;
        public double o1;
        public double p1;

        public double g2;
        public double om2;
        public double o2;
        public double p2;

        public double g3;
        public double om3;
        public double o3;
        public double p3;
        public double ov;
        public double pv;
        public double s4;
        public double o4;
        public double p4;
    };
}
