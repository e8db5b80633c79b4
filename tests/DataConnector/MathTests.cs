/*
 * Checks Math.Calculate, which turns a Bench target pressure into a list of selected loads, their
 * total mass and the pressure they give. Most tests call it twice: once to pick loads, then again
 * with that list as a third argument, so only the pressure is recomputed for loads already chosen.
 * The tests compare results across pressure modes, units, gas column height and device model.
 */
using System.Collections.Generic;
using System.Linq;
using DataConnector;
using Xunit;

namespace Tests.DataConnector
{
    public class MathTests
    {
        [Fact]
        public void OverpressurePicksLoadsUpToTheTargetMass()
        {
            Settings s = Bench.Configured();
            Device d = s.GetDevice();

            Math.CalcResult r = Math.Calculate(s, Bench.Target(200m, MeasureUnits.kPa, PressureMode.Overpressure));

            // 0.2 kg piston + 0.5 + 0.2 + 0.1 + 0.01 weight: the second 0.2 kg load would pass ~1.02 kg.
            Assert.Equal(new[] { 0.5m, 0.2m, 0.1m, 0.01m }, r.selectedLoads.Select(l => l.m_a));
            // m_loads is the piston mass plus the selected loads, in overpressure mode using each
            // m_a: 0.2 + 0.5 + 0.2 + 0.1 + 0.01 = 1.01 kg.
            Assert.Equal(d.ips[0].m_a + r.selectedLoads.Sum(l => l.m_a), r.m_loads);
            // The bound keeps m_delta from 0 up to, but not including, the smallest load of 0.01
            // kg.
            Assert.True(r.m_delta >= 0 && r.m_delta < 0.01m);
            // The loads stop short of the target mass, so P may fall just below 200 kPa but never
            // above it.
            Assert.InRange(r.P, 198m, 200m);
        }

        [Fact]
        public void AbsoluteModeUsesReducedMassesAndResidualPressure()
        {
            Settings s = Bench.Configured();
            Device d = s.GetDevice();

            Math.CalcResult over = Math.Calculate(s, Bench.Target(200m, MeasureUnits.kPa, PressureMode.Overpressure));
            Math.CalcResult abs = Math.Calculate(s, Bench.Target(200m, MeasureUnits.kPa, PressureMode.Absolute));

            // In absolute mode the same sum is built from the m_r masses instead of m_a.
            Assert.Equal(d.ips[0].m_r + abs.selectedLoads.Sum(l => l.m_r), abs.m_loads);
            Assert.NotEqual(over.m, abs.m);
            Assert.InRange(abs.P, 198m, 200m);
        }

        [Fact]
        public void OtherUnitsGiveTheSamePressure()
        {
            Settings s = Bench.Configured();

            Math.CalcResult kPa = Math.Calculate(s, Bench.Target(200m, MeasureUnits.kPa, PressureMode.Overpressure));
            Math.CalcResult bar = Math.Calculate(s, Bench.Target(2m, MeasureUnits.bar, PressureMode.Overpressure));

            Assert.Equal(kPa.selectedLoads, bar.selectedLoads);
            Assert.Equal(kPa.m_loads, bar.m_loads);
            // 2 bar equals 200 kPa, so the bar result is the kPa result divided by 100, compared
            // to 4 decimal places.
            Assert.Equal((double)kPa.P / 100, (double)bar.P, 4);
        }

        [Fact]
        public void AirColumnRaisesThePressureOfGivenLoads()
        {
            Settings s = Bench.Configured();
            foreach (PressureMode mode in new[] { PressureMode.Overpressure, PressureMode.Absolute })
            {
                // Ips_gap is reset at the start of each pass because the previous pass leaves it
                // at 1000.
                s.Environment.Ips_gap = 0;
                Status status = Bench.Target(200m, MeasureUnits.kPa, mode);
                List<Load> used = Math.Calculate(s, status).selectedLoads;
                // Passing the picked list fixes the loads, so between this call and the next only
                // Ips_gap changes.
                decimal level = Math.Calculate(s, status, used).P;

                // The piston stands 1 m above the gauge: the gauge sees the column of gas on top.
                s.Environment.Ips_gap = 1000;
                Assert.True(Math.Calculate(s, status, used).P > level, mode.ToString());
            }
        }

        [Fact]
        public void Mpa0205TakesBowlAndPlateFirst()
        {
            Settings s = Bench.Configured(IPS_Mod.MPA0205);
            Device d = s.GetDevice();
            // The bowl and plate are added after the bench loads, yet they must come first in the
            // selection.
            d.AddLoad("Чаша", 0.3m, 7900m, LoadType.Bowl);
            d.AddLoad("Тарелка", 0.05m, 7900m, LoadType.Plate);

            Math.CalcResult r = Math.Calculate(s, Bench.Target(200m, MeasureUnits.kPa, PressureMode.Overpressure));

            Assert.Equal(new[] { LoadType.Bowl, LoadType.Plate }, r.selectedLoads.Take(2).Select(l => l.type));
            // The selected mass may exceed the target mass m by at most 0.001 kg.
            Assert.True(r.m_loads <= r.m + 0.001m);
            Assert.InRange(r.P, 180m, 200m);
        }

        [Fact]
        public void GivenLoadsRestoreTheSameResult()
        {
            Settings s = Bench.Configured();
            Status status = Bench.Target(200m, MeasureUnits.kPa, PressureMode.Absolute);
            Math.CalcResult picked = Math.Calculate(s, status);

            // A copy, so that RemoveAt below leaves picked.selectedLoads untouched.
            List<Load> used = picked.selectedLoads.ToList();
            Math.CalcResult restored = Math.Calculate(s, status, used);

            // The given list comes back as the same instance, not a copy.
            Assert.Same(used, restored.selectedLoads);
            Assert.Equal(picked.m_loads, restored.m_loads);
            Assert.Equal(picked.P, restored.P);

            used.RemoveAt(0);
            // Dropping the first selected load lowers the pressure by more than 50 kPa.
            Assert.True(Math.Calculate(s, status, used).P < picked.P - 50m);
        }
    }
}
