/*
 * Tests MpaModel, which stores samples and serves them at grades: grade 0 holds the raw samples,
 * and higher grades hold averages of several samples, with a step that grows the same way.
 * GetDatas returns a window of points from a time origin, where -1 asks for the newest points.
 * CalcArea and CalcLately return the average, minimum, maximum and count over a time span. Further
 * tests cover Clear and SaveFile/LoadFile. The Range helper gives 0..count-1 by default, or count
 * copies of value.
 */
using System.IO;
using System.Linq;
using mpa;
using Xunit;

namespace Tests.mpa
{
    public class MpaModelTests
    {
        private static MpaModel Model(params double[] samples)
        {
            MpaModel model = new MpaModel(Path.GetTempPath(), 200);
            foreach (double sample in samples)
            {
                model.AddSample(sample);
            }
            return model;
        }

        private static double[] Range(int count, double value = double.NaN)
        {
            return Enumerable.Range(0, count).Select(i => double.IsNaN(value) ? i : value).ToArray();
        }

        [Fact]
        public void DatasInLiveAndScrolledViews()
        {
            // 101 samples with the values 0 to 100.
            MpaModel model = Model(Range(101));
            MpaGrade raw = model.GetGrade(0);
            MpaGrade pairs = model.GetGrade(1);

            MpaDatas live = model.GetDatas(0, -1, 10);
            // The newest 10 raw points are samples 91 to 100, and their origin lies 91 steps from
            // the start.
            Assert.Equal(Range(10).Select(i => i + 91), live.datas);
            Assert.Equal(91 * raw.m_fStep, live.origin, 9);

            // Grade 1 averages two samples a point; the 101st sample waits for its pair.
            Assert.Equal(50, model.GetSampleCount(1));
            MpaDatas livePairs = model.GetDatas(1, -1.0, 4);
            // Pair k averages samples 2k and 2k+1, giving 2k+0.5; the last four of the 50 pairs
            // are k = 46 to 49.
            Assert.Equal(new[] { 92.5, 94.5, 96.5, 98.5 }, livePairs.datas);
            Assert.Equal(2 * raw.m_fStep, pairs.m_fStep, 9);

            // The live origin lies 46 pair steps in, so moving back 10 starts at pair 36, giving
            // 72.5, 74.5 and 76.5.
            MpaDatas scrolled = model.GetDatas(1, livePairs.origin - 10 * pairs.m_fStep, 3);
            Assert.Equal(new[] { 72.5, 74.5, 76.5 }, scrolled.datas);
            Assert.Equal(36 * pairs.m_fStep, scrolled.origin, 9);
            Assert.Equal(scrolled.datas, model.GetDatas(1, scrolled.origin, 3).datas);

            MpaDatas end = model.GetDatas(0, 95 * raw.m_fStep, 10);
            // Starting at sample 95 leaves only samples 95 to 100.
            Assert.Equal(6, end.count);
            // An origin past the data gives no points.
            Assert.Equal(0, model.GetDatas(0, 1e9, 10).count);

            // Only -1 asks for the newest points; another negative origin starts at the first one.
            MpaDatas before = model.GetDatas(0, -5 * raw.m_fStep, 10);
            Assert.Equal((0.0, 10), (before.origin, before.count));
            Assert.Equal(Range(10), before.datas);
        }

        [Fact]
        public void AreasOverKnownSamples()
        {
            // One second at 1 mA, then one second at 3 mA.
            MpaModel model = Model(Range(1638, 1).Concat(Range(1638, 3)).ToArray());

            TArea all = model.CalcArea(0, -1);
            // The average over all samples is 2: half the samples are 1 and half are 3.
            Assert.Equal((2.0, 1.0, 3.0, 3276L), (all.m_nAvg, all.m_nMin, all.m_nMax, all.m_nCount));

            // The arguments are a start and a length in milliseconds; 1000..2000 covers only the 3
            // mA second.
            TArea second = model.CalcArea(1000, 1000);
            Assert.Equal((3.0, 3.0, 1638L), (second.m_nAvg, second.m_nMin, second.m_nCount));

            // 500..1500 takes half a second of each value: avg 2, same count as one second.
            TArea middle = model.CalcArea(500, 1000);
            Assert.Equal((2.0, 1638L), (middle.m_nAvg, middle.m_nCount));

            TArea lately = model.CalcLately(1500);
            // The last 1.5 s hold both values, 1.5 times 1638 samples; a span longer than the data
            // is cut to all 3276 samples.
            Assert.Equal((1.0, 3.0, 2457L), (lately.m_nMin, lately.m_nMax, lately.m_nCount));
            Assert.Equal(3276L, model.CalcLately(1e6).m_nCount);

            // Only -1 asks for all samples; another negative length is an empty area.
            Assert.Equal(0L, model.CalcArea(1500, -500).m_nCount);
        }

        [Fact]
        public void AreasAfterClear()
        {
            MpaModel model = Model(Range(10));
            model.Clear();

            TArea all = model.CalcArea(0, -1);
            TArea lately = model.CalcLately(1000);

            // An empty model reports zeros rather than failing.
            Assert.Equal((0.0, 0.0, 0.0, 0L), (all.m_nAvg, all.m_nMin, all.m_nMax, all.m_nCount));
            Assert.Equal(0L, lately.m_nCount);
            Assert.Equal(0, model.GetDatas(0, -1, 10).count);

            model.AddSample(2);
            model.AddSample(4);
            TArea refilled = model.CalcArea(0, -1);
            // New samples after Clear count from scratch: avg (2 + 4) / 2 = 3.
            Assert.Equal((3.0, 2.0, 4.0, 2L), (refilled.m_nAvg, refilled.m_nMin, refilled.m_nMax, refilled.m_nCount));
        }

        [Fact]
        public void SavedFileLoadsBack()
        {
            double[] samples = Range(1000).Select(i => i * 0.37 - 5).ToArray();
            string file = Path.GetTempFileName();
            Model(samples).SaveFile(file);

            MpaModel loaded = Model(1, 2, 3);
            // The loaded file replaces the samples 1, 2 and 3 rather than adding to them.
            loaded.LoadFile(file);

            Assert.Equal(samples, loaded.GetDatas(0, 0, 2000).datas);
            // At grade 3, 1000 samples give 100 points.
            Assert.Equal(100, loaded.GetSampleCount(3));
            TArea all = loaded.CalcArea(0, -1);
            Assert.Equal((-5.0, 999 * 0.37 - 5, 1000L), (all.m_nMin, all.m_nMax, all.m_nCount));
            // The mean index 499.5 gives 499.5 × 0.37 − 5 = 179.815.
            Assert.Equal(179.815, all.m_nAvg, 9);
        }
    }
}
