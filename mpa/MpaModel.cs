/*
 * The measurement store: the raw current samples (mA, 1638 a second) and, for each time scale of
 * the chart (a grade), those samples averaged k at a time. AddSample is called from the serial
 * receive thread while the UI thread reads, so every member takes the same lock. The samples stay
 * in memory; SaveFile and LoadFile write and read the .mpa files of the File menu. Free of WPF.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace mpa
{
    /// <summary>
    /// One time scale of the chart: point j is the average of the raw samples j*k to j*k+k-1.
    /// </summary>
    public class MpaGrade
    {
        public int m_nIdx;
        /// <summary>Milliseconds per point.</summary>
        public double m_fStep;
        /// <summary>The text the time scale combo shows.</summary>
        public string m_strName;

        internal readonly int m_nFactor;
        internal readonly List<double> m_Points = new List<double>();
        private double m_fSum;
        private int m_nFilled;

        internal MpaGrade(int idx, int factor)
        {
            m_nIdx = idx;
            m_nFactor = factor;
            m_fStep = factor * 1000.0 / MpaModel.SAMPLE_RATE;
            m_strName = m_fStep < 1000 ? string.Format("{0:0.##}ms", m_fStep) : string.Format("{0:0.##}s", m_fStep / 1000);
        }

        internal void Add(double sample)
        {
            m_fSum += sample;
            if (++m_nFilled == m_nFactor)
            {
                m_Points.Add(m_fSum / m_nFactor);
                m_fSum = 0;
                m_nFilled = 0;
            }
        }

        internal void Clear()
        {
            m_Points.Clear();
            m_fSum = 0;
            m_nFilled = 0;
        }
    }

    public class MpaDatas
    {
        /// <summary>The x of the first point, ms.</summary>
        public double origin;
        public double[] datas;
        public int count;
    }

    public class TArea
    {
        public double m_nAvg;
        public double m_nMin;
        public double m_nMax;
        /// <summary>Raw samples in the area.</summary>
        public long m_nCount;
    }

    public class MpaModel
    {
        public const double SAMPLE_RATE = 1638;

        private const uint FILE_MAGIC = 0x3141504D; // "MPA1"
        private static readonly int[] GRADE_FACTORS = { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };

        private readonly object m_Lock = new object();
        private readonly MpaGrade[] m_Grades;
        /// <summary>The figures of all samples, kept as they are added.</summary>
        private long m_nCount;
        private double m_fSum;
        private double m_fMin = double.MaxValue;
        private double m_fMax = double.MinValue;

        /// <param name="folder">a working folder; this store keeps the samples in memory and writes nothing there</param>
        /// <param name="viewSize">the chart's default number of points</param>
        public MpaModel(string folder, int viewSize)
        {
            m_Grades = new MpaGrade[GRADE_FACTORS.Length];
            for (int i = 0; i < m_Grades.Length; i++)
            {
                m_Grades[i] = new MpaGrade(i, GRADE_FACTORS[i]);
            }
        }

        /// <summary>Grade 0 averages one sample a point: it holds the raw samples.</summary>
        private List<double> Raw => m_Grades[0].m_Points;

        public int GetGradeCount()
        {
            return m_Grades.Length;
        }

        public MpaGrade GetGrade(int idx)
        {
            return m_Grades[idx];
        }

        public void AddSample(double current)
        {
            lock (m_Lock)
            {
                foreach (MpaGrade grade in m_Grades)
                {
                    grade.Add(current);
                }
                m_nCount++;
                m_fSum += current;
                m_fMin = Math.Min(m_fMin, current);
                m_fMax = Math.Max(m_fMax, current);
            }
        }

        public int GetSampleCount(int grade)
        {
            lock (m_Lock)
            {
                return m_Grades[grade].m_Points.Count;
            }
        }

        /// <summary>
        /// Up to count points of the grade from the one at originX (ms), or the newest count points
        /// when originX is -1; another negative origin starts at the first point.
        /// </summary>
        public MpaDatas GetDatas(int grade, double originX, int count)
        {
            lock (m_Lock)
            {
                MpaGrade g = m_Grades[grade];
                int total = g.m_Points.Count;
                // A little slack, so that the origin of a point handed out before finds that point again.
                int start = originX == -1
                    ? Math.Max(0, total - count)
                    : (int)Math.Min(total, Math.Max(0, Math.Floor(originX / g.m_fStep + 1e-6)));
                int n = Math.Max(0, Math.Min(count, total - start));
                return new MpaDatas { origin = start * g.m_fStep, datas = g.m_Points.GetRange(start, n).ToArray(), count = n };
            }
        }

        /// <summary>
        /// The raw samples from begin (ms) for length ms, or all of them when length is -1; another
        /// negative length is an empty area.
        /// </summary>
        public TArea CalcArea(double begin, double length)
        {
            lock (m_Lock)
            {
                if (length == -1)
                {
                    return All();
                }
                return Area(Index(begin), Index(begin + length));
            }
        }

        /// <summary>The newest raw samples of the last ms milliseconds.</summary>
        public TArea CalcLately(double ms)
        {
            lock (m_Lock)
            {
                return Area(Raw.Count - Index(ms), Raw.Count);
            }
        }

        public void Clear()
        {
            lock (m_Lock)
            {
                foreach (MpaGrade grade in m_Grades)
                {
                    grade.Clear();
                }
                m_nCount = 0;
                m_fSum = 0;
                m_fMin = double.MaxValue;
                m_fMax = double.MinValue;
            }
        }

        /// <summary>Writes "MPA1", the number of samples and the samples as doubles.</summary>
        public void SaveFile(string path)
        {
            double[] samples;
            lock (m_Lock)
            {
                samples = Raw.ToArray();
            }
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(FILE_MAGIC);
                writer.Write((long)samples.Length);
                foreach (double sample in samples)
                {
                    writer.Write(sample);
                }
            }
        }

        public void LoadFile(string path)
        {
            double[] samples;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.ReadUInt32() != FILE_MAGIC)
                {
                    throw new InvalidDataException(path + ": not a measurement file");
                }
                samples = new double[reader.ReadInt64()];
                for (long i = 0; i < samples.Length; i++)
                {
                    samples[i] = reader.ReadDouble();
                }
            }
            lock (m_Lock)
            {
                Clear();
                foreach (double sample in samples)
                {
                    AddSample(sample);
                }
            }
        }

        /// <summary>The raw sample at the time ms, within 0 and the number of samples.</summary>
        private int Index(double ms)
        {
            return (int)Math.Max(0, Math.Min(Raw.Count, Math.Floor(ms * SAMPLE_RATE / 1000)));
        }

        private TArea All()
        {
            if (m_nCount == 0)
            {
                return new TArea();
            }
            return new TArea { m_nAvg = m_fSum / m_nCount, m_nMin = m_fMin, m_nMax = m_fMax, m_nCount = m_nCount };
        }

        private TArea Area(int from, int to)
        {
            TArea area = new TArea();
            if (to <= from)
            {
                return area;
            }
            double sum = 0;
            area.m_nMin = double.MaxValue;
            area.m_nMax = double.MinValue;
            for (int i = from; i < to; i++)
            {
                double v = Raw[i];
                sum += v;
                area.m_nMin = Math.Min(area.m_nMin, v);
                area.m_nMax = Math.Max(area.m_nMax, v);
            }
            area.m_nCount = to - from;
            area.m_nAvg = sum / area.m_nCount;
            return area;
        }
    }
}
