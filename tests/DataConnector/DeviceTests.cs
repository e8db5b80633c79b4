/*
 * Tests for Device covering four things: how IPS entries and loads link to each other, how custom
 * loads are kept apart from ordinary loads, whether Clone copies deeply, and how UpdateCoeff fits
 * the T and P tables. Each test builds its Device directly or through Bench.Configured and checks
 * the public fields.
 */
using DataConnector;
using Xunit;

namespace Tests.DataConnector
{
    public class DeviceTests
    {
        [Fact]
        public void IpsAndLoadsAreLinkedBothWays()
        {
            Device d = new Device();
            Load first = d.AddLoad("1", 1m, 7900m, LoadType.Load);
            d.AddIPS(IPS_Mod.MPA14, "1", 1m, 1m, 7900m, 0, 1m, 1m);
            Load plate = d.AddLoad("П", 1m, 7900m, LoadType.Plate);
            Load weight = d.AddLoad("Г", 1m, 7900m, LoadType.Weight);
            d.AddIPS(IPS_Mod.MPA1025, "2", 1m, 1m, 7900m, 0, 1m, 1m);

            // The first IPS is added when only one load exists, yet it also ends up linked to the
            // plate and weight added later, in the order they were added.
            Assert.Equal(new[] { first.ID, plate.ID, weight.ID }, d.ips[0].connectedLoadIDs);
            Assert.Equal(d.ips[0].connectedLoadIDs, d.ips[1].connectedLoadIDs);
            Assert.Equal(new[] { 1, 2 }, new[] { first.number, plate.number });
            // The weight is numbered int.MaxValue instead of taking the next number, so the load
            // added next is numbered 3, after load 1 and plate 2.
            Assert.Equal(int.MaxValue, weight.number);
            Load last = d.AddLoad("2", 1m, 7900m, LoadType.Load);
            Assert.Equal(3, last.number);
            Assert.All(d.ips, ips => Assert.Contains(last.ID, ips.connectedLoadIDs));

            d.RemoveIPS(d.ips[0]);
            Assert.Equal("2", Assert.Single(d.ips).number);
        }

        [Fact]
        public void CustomLoadsAreNumberedApart()
        {
            Device d = new Device();
            d.AddLoad("1", 1m, 7900m, LoadType.Load);
            d.AddIPS(IPS_Mod.MPA14, "1", 1m, 1m, 7900m, 0, 1m, 1m);

            Load a = d.AddCustomLoad("A", 0.3m, 8000m);
            Load b = d.AddCustomLoad("B", 0.3m, 8000m);

            // Custom load IDs start from 0 on their own and do not continue from the IDs of the
            // ordinary loads.
            Assert.Equal(new[] { 0, 1 }, new[] { a.ID, b.ID });
            Assert.Single(d.loads);
            Assert.DoesNotContain(a.ID, d.ips[0].connectedLoadIDs);
            Assert.Equal(Math.M_r(0.3m, 8000m), a.m_r);
        }

        [Fact]
        public void CloneIsDeep()
        {
            Device d = Bench.Configured().GetDevice();
            d.AddCustomLoad("A", 0.3m, 8000m);

            Device c = d.Clone();
            c.ips[0].connectedLoadIDs.Clear();
            c.loads[0].m_a = 9m;
            c.customLoads[0].name = "B";
            c.T.Clear();

            // Bench.Configured adds four loads and one weight, so the original IPS still holds
            // five linked IDs after the clone's list is cleared.
            Assert.Equal(5, d.ips[0].connectedLoadIDs.Count);
            Assert.Equal(0.5m, d.loads[0].m_a);
            Assert.Equal("A", d.customLoads[0].name);
            Assert.Equal(5, d.T.Count);
            Assert.Equal(d.Name, c.Name);
            Assert.Equal(d.loads[1].m_r, c.loads[1].m_r);
        }

        [Fact]
        public void UpdateCoeffFitsFourthDegreePolynomials()
        {
            Device d = new Device();
            for (int i = 0; i <= 6; i++)
            {
                // The seven points at x = 0, 0.5, ..., 3 determine each quartic exactly, so the
                // fit should recover its coefficients.
                decimal x = i * 0.5m;
                d.T.Add(new Pair { A = x, B = x * x * x * x - 2 * x * x * x + 0.5m * x + 3 });
                d.P.Add(new Pair { A = x, B = 0.25m * x * x - x });
            }

            d.UpdateCoeff();

            // Expected coefficients run from the fourth-power term down to the constant. A holds
            // the T fit and B holds the P fit.
            decimal[] t = { 1, -2, 0, 0.5m, 3 };
            decimal[] p = { 0, 0, 0.25m, -1, 0 };
            Assert.Equal(5, d.Coeff.Count);
            for (int i = 0; i < 5; i++)
            {
                // Compared as doubles to 9 decimal places.
                Assert.Equal((double)t[i], (double)d.Coeff[i].A, 9);
                Assert.Equal((double)p[i], (double)d.Coeff[i].B, 9);
            }
        }
    }
}
