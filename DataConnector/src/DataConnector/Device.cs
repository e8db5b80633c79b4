/*
 * Computes which loads to stack on a chosen IPS so that mass on its effective area gives a
 * requested pressure. Device holds the IPS entries, a shared pool of loads connected to every IPS,
 * custom loads, g and calibration pairs. Math.Calculate reads the selected IPS and the fitted
 * Coeff and converts inputs to pascals. It then derives the target mass, greedily picks loads that
 * stay at or below it, turns the picked mass back into a pressure and rounds the results.
 * UpdateCoeff must run after T or P change, because Calculate reads Coeff[0] to Coeff[4].
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DataConnector
{
	public class Device
	{
		/// <summary>
		/// Candidate accuracy classes; a smaller class makes Round keep more decimal digits.
		/// </summary>
		public static readonly double[] PreciseClass = new double[] { 0.003, 0.005, 0.008, 0.01 };

		public string Name;
		public string ID;

		/// <summary>
		/// Passed to Round for every rounded result of Calculate; it must be nonzero, since Round
		/// divides by it for any nonzero value.
		/// </summary>
		public double precise_class;
		public double precise;

		/// <summary>
		/// The load pool is shared by all IPS entries: AddIPS and AddLoad keep every IPS connected
		/// to every load they add.
		/// </summary>
		public List<IPS> ips = new List<IPS>();
		public List<Load> loads = new List<Load>();
		/// <summary>
		/// Custom loads have their own ID sequence and are connected to no IPS, so Calculate never
		/// selects them.
		/// </summary>
		public List<Load> customLoads = new List<Load>();

		/// <summary>
		/// Calculate divides by g to turn pressure into mass and multiplies by it to turn mass back
		/// into pressure, so it must be nonzero.
		/// </summary>
		public decimal g;
		/// <summary>
		/// Calibration points for UpdateCoeff; in each Pair, A is the independent value and B the
		/// dependent one.
		/// </summary>
		public List<Pair> T = new List<Pair>();
		public List<Pair> P = new List<Pair>();
		/// <summary>
		/// Five pairs, highest power first: column A holds the temperature quartic and column B the
		/// sensor-pressure quartic that Calculate evaluates.
		/// </summary>
		public List<Pair> Coeff = new List<Pair>();



		public void AddIPS(IPS_Mod ips_mod, String number, decimal A_0, decimal m_a, decimal ro, decimal alfa, decimal beta, decimal upper_limit)
		{
			var newIPS = new IPS()
			{
				mod = ips_mod,
				number = number,
				A_0 = A_0,
				m_a = m_a,
				ro = ro,
				alfa = alfa,
				beta = beta,
				upper_limit = upper_limit
			};
			newIPS.Update_m_r();

			// Connects the new IPS to every load already present; CalcM_V only considers loads
			// whose IDs are listed here.
			foreach (Load l in loads)
			{
				newIPS.connectedLoadIDs.Add(l.ID);
			}
			ips.Add(newIPS);
		}

		public void RemoveIPS(IPS ips)
		{
			this.ips.Remove(ips);
		}

		private void VerifyIPS()
		{
			// Any IPS whose mod casts to a positive int needs Cap and Plate loads; when there is
			// none, both kinds are removed.
			var rmodIPS = ips.Find(x => (int)x.mod > 0);
			if (rmodIPS == null)
			{
				loads.RemoveAll(x => x.type == LoadType.Cap || x.type == LoadType.Plate);
			}
			else
			{
				if(!loads.Exists(x => x.type == LoadType.Cap))
				{
					var newLoad = new Load(GetIDforLoad(), Settings.STR("Cap"), 0.17m, 2963.0m, LoadType.Cap);
					newLoad.isRequired = true;
					newLoad.isFixedName = true;
					// Index 0 keeps Cap first; Plate goes to index 1, which is valid because at
					// least the Cap is present by then.
					loads.Insert(0, newLoad);
				}
				if (!loads.Exists(x => x.type == LoadType.Plate))
				{
					var newLoad = new Load(GetIDforLoad(), Settings.STR("Plate"), 0.07m, 7900.0m, LoadType.Plate);
					newLoad.isRequired = true;
					newLoad.isFixedName = true;
					loads.Insert(1, newLoad);
				}
			}
		}

		public Load AddLoad(string name, decimal m_a, decimal ro, LoadType type)
		{
			var newLoad = new Load(GetIDforLoad(), name, m_a, ro, LoadType.Load);
			newLoad.type = type;
			// Weights get no number: CalcM_V orders them by mass, while Load entries are taken in
			// number order.
			if(type != LoadType.Weight)
			{
				newLoad.number = GetNumberforLoad();
			}
			loads.Add(newLoad);

			// Every existing IPS is connected to the new load, mirroring AddIPS.
			foreach (var s in ips)
			{
				s.connectedLoadIDs.Add(newLoad.ID);
			}

			return newLoad;
		}

		public Load AddCustomLoad(string name, decimal m_a, decimal ro)
		{
			var newLoad = new Load(GetIDforCustomLoad(), name, m_a, ro, LoadType.Load);
			customLoads.Add(newLoad);
			return newLoad;
		}

		public Device Clone()
		{
			// The copy gets new lists, so adding to or removing from them leaves the original
			// untouched; loads, custom loads and IPS go through their own Clone, while T, P and
			// Coeff entries are added as they are.
			Device newDevice = new Device();

			newDevice.g = g;
			newDevice.ID = ID;
			newDevice.Name = Name;
			newDevice.precise = precise;
			newDevice.precise_class = precise_class;

			foreach(var l in customLoads)
			{
				newDevice.customLoads.Add(l.Clone());
			}
			foreach (var l in loads)
			{
				newDevice.loads.Add(l.Clone());
			}
			foreach (var s in ips)
			{
				newDevice.ips.Add(s.Clone());
			}
			foreach (var t in T)
			{
				newDevice.T.Add(t);
			}
			foreach (var p in P)
			{
				newDevice.P.Add(p);
			}
			foreach (var c in Coeff)
			{
				newDevice.Coeff.Add(c);
			}

			return newDevice;
		}

		private int GetIDforLoad()
		{
			// Returns the smallest positive ID not in use, so gaps are reused: IDs {1, 2, 4} give
			// 3, and an empty pool gives 1.
			int newID = 1;
			while (loads.Where(x => x.ID == newID).Count() > 0)
			{
				newID++;
			}
			return newID;
		}

		public int GetNumberforLoad()
		{
			// Uses the same gap-filling search as GetIDforLoad, but over number.
			int newIndex = 1;
			while (loads.Where(x => x.number == newIndex).Count() > 0)
			{
				newIndex++;
			}
			return newIndex;
		}

		private int GetIDforCustomLoad()
		{
			// Custom IDs start at 0 and continue from the current maximum, so gaps are not reused:
			// {0, 3} gives 4.
			if (customLoads.Count == 0) return 0;
			return customLoads.Max(x => x.ID) + 1;
		}

		public void UpdateCoeff()
		{
			// Fails with DivideByZeroException when a fit is singular (see CalcCoeff).
			Coeff = Math.CalcCoeff(T, P);
		}
	}

	public class Math
	{
		public static decimal pow(decimal value, decimal power)
		{
			// Goes through double, so results carry double precision, not decimal precision.
			return (decimal)System.Math.Pow((double)value, (double)power);
		}

		public static decimal GetBasicUnitsPressure(decimal value, MeasureUnits units, bool reverse = false)
		{
			// Multiplies into pascals, or divides back out of pascals when reverse is set; any
			// unit without a case keeps factor 1. Example: 2 bar gives 200000, and 200000 in bar
			// with reverse gives 2.
			decimal mult = 1.0m;
			switch (units)
			{
				case MeasureUnits.kPa:
					mult = 1000.0m;
					break;
				case MeasureUnits.MPa:
					mult = 1000000.0m;
					break;
				case MeasureUnits.bar:
					mult = 100000.0m;
					break;
				case MeasureUnits.kgs_cm2:
					mult = 98066.5m;
					break;
				case MeasureUnits.gPa:
					mult = 100.0m;
					break;
			}
			if (!reverse) return value * mult;
			else return value / mult;
		}

		/// <summary>
		/// Calculate rounds m, m_delta and P; m_loads is the unrounded mass of selectedLoads plus
		/// the IPS's own mass.
		/// </summary>
		public struct CalcResult
		{
			public decimal m;
			public decimal m_loads;
			public decimal m_delta;
			public decimal P;
			public List<Load> selectedLoads;
		}

		public static CalcResult Calculate(Settings s, Status status, List<Load> usedLoads = null)
		{
			Device device = s.GetDevice();
			// SelectedIPSindex must be a valid index into device.ips.
			var selectedIPS = device.ips[status.SelectedIPSindex];
			var T = device.Coeff;
			decimal P = GetBasicUnitsPressure(status.P_target, status.Units);
			decimal P_0 = GetBasicUnitsPressure((decimal)s.Environment.Press, MeasureUnits.kPa);
			decimal Fi_0 = (decimal)s.Environment.Humidity;
			decimal t_0 = (decimal)s.Environment.Temp;
			// Gap, area, alfa and beta are scaled down by fixed powers of ten before entering the
			// formulas.
			decimal h = (decimal)s.Environment.Ips_gap / 1000m;
			decimal g = device.g;
			decimal A_0 = device.ips[status.SelectedIPSindex].A_0 / 10000m;
			decimal alfa = device.ips[status.SelectedIPSindex].alfa / 1000000m;
			decimal beta = device.ips[status.SelectedIPSindex].beta / 10000000000000m;

			decimal t = (decimal)status.temp;
			decimal P_dat = (decimal)status.press;
			{
				// The Coeff A column corrects the measured temperature through the fitted quartic,
				// highest power first.
				t = T[0].A * pow(t, 4m) +
					T[1].A * pow(t, 3m) +
					T[2].A * pow(t, 2m) +
					T[3].A * t +
					T[4].A;
				decimal P_calc = T[0].B * pow(P_dat, 4m) +
					T[1].B * pow(P_dat, 3m) +
					T[2].B * pow(P_dat, 2m) +
					T[3].B * P_dat +
					T[4].B;
				// Readings above 10 are kept as measured, and readings of 10 or below are replaced
				// by the B-column fit. Example: 50 stays 50, while 5 becomes P_calc evaluated at
				// 5. In absolute mode P_1 and P_abs use this value as the residual pressure.
				P_dat = P_dat > 10 ? P_dat : P_calc;
			}
			// Density is evaluated once at the target pressure and used both for deriving the mass
			// and for converting the chosen mass back, so the two directions match.
			decimal Ro_prev = (status.Mode == PressureMode.Absolute) ?
				Ro_c_abs(P, Fi_0, P_0, t, t_0, s.Environment.Gas) :
				Ro_c_sup(P, Fi_0, P_0, t, t_0, s.Environment.Gas);

			// P_1 is the pressure the mass must balance: the target, minus P_dat in absolute mode,
			// minus Ro_prev*g*h.
			decimal P_1 = Math.P_1(P, P_dat, Ro_prev, g, h,
				status.Mode == PressureMode.Absolute);
			decimal A_t = Math.A_t(A_0, alfa, t);
			decimal calc_M =
				(status.Mode == PressureMode.Absolute) ?
				M_a_abs(A_t, P_1, beta, g) :
				M_a_sup(A_t, P_1, beta, g);
			List<Load> selectedLoads;
			decimal m_loads;
			if (usedLoads == null)
			{
				selectedLoads = new List<Load>(device.loads.Count);
				// MPA0205 uses the Bowl and Plate rules; every other mod uses the Cap and Plate
				// rules.
				m_loads = (selectedIPS.mod == IPS_Mod.MPA0205) ? 
					CalcM_Vmpa0205(status, device, selectedLoads, calc_M) : 
					CalcM_V(status, device, selectedLoads, calc_M);
			}
			else
			{
				selectedLoads = usedLoads;
				// With a given list nothing is chosen; the masses are only summed, so the result
				// reflects exactly that set.
				m_loads = RestoreM_V(status, device, selectedLoads);
			}

			// Pressure comes from m_loads, not calc_M, so P shows what the chosen stack produces.
			// m_delta is the shortfall, which is negative only if the IPS's own mass already
			// exceeds calc_M.
			decimal calc_P = (status.Mode == PressureMode.Absolute) ?
				P_abs(m_loads, g, A_t, beta, P_dat, Ro_prev, h) :
				P_sup(m_loads, g, A_t, beta, Ro_prev, h);

			decimal m_delta = calc_M - m_loads;

			//individual rounding
			calc_P = GetBasicUnitsPressure(calc_P, status.Units, true);
			calc_P = Math.Round(calc_P, device.precise_class, s.AdditionalRoundDigits);
			calc_M = Math.Round(calc_M, device.precise_class, s.AdditionalRoundDigits);
			m_delta = Math.Round(m_delta, device.precise_class, s.AdditionalRoundDigits);

			return new CalcResult
			{
				m = calc_M,
				m_loads = m_loads,
				m_delta = m_delta,
				P = calc_P,
				selectedLoads = selectedLoads
			};
		}

		public static decimal RestoreM_V(Status status, Device device, List<Load> loads)
		{
			var selectedIPS = device.ips[status.SelectedIPSindex];
			// Absolute mode sums m_r values and gauge mode sums m_a values, starting from the
			// IPS's own mass.
			decimal M = status.Mode == PressureMode.Absolute ? selectedIPS.m_r : selectedIPS.m_a;
			foreach (var load in loads)
			{
				M += status.Mode == PressureMode.Absolute ? load.m_r : load.m_a;
			}
			return M;
		}

		public static decimal CalcM_V(Status status, Device device, List<Load> loads, decimal m_target)
		{
			var selectedIPS = device.ips[status.SelectedIPSindex];
			decimal M = status.Mode == PressureMode.Absolute ? selectedIPS.m_r : selectedIPS.m_a;
			var selectedLoads = device.loads.Where(x => selectedIPS.connectedLoadIDs.Contains(x.ID)).ToList();
			Load cLoad;
			Load capLoad = null;
			Load plateLoad = null;
			decimal m_cap = 0.0m;
			decimal m_plate = 0.0m;
			decimal m_load;
			// First throws when a type is missing. If Cap is missing, the Plate lookup is skipped
			// and both masses stay zero; if only Plate is missing, only its mass stays zero.
			try
			{
				capLoad = selectedLoads.First(x => x.type == LoadType.Cap);
				m_cap = status.Mode == PressureMode.Absolute ? capLoad.m_r : capLoad.m_a;
				plateLoad = selectedLoads.First(x => x.type == LoadType.Plate);
				m_plate = status.Mode == PressureMode.Absolute ? plateLoad.m_r : plateLoad.m_a;
			} catch { }
			// Cap or Plate is dropped if it alone would overshoot, and of what remains only the
			// heavier is added, never both. Example: M 10, target 10.2, cap 0.17 and plate 0.07
			// add the cap.
			if (M + m_plate > m_target) m_plate = 0;
			if (M + m_cap > m_target) m_cap = 0;
			if (m_cap + m_plate > 0.0m)
			{
				if (m_cap > m_plate)
				{
					M += m_cap;
					loads.Add(capLoad);
				}
				else
				{
					M += m_plate;
					loads.Add(plateLoad);
				}
			}

			// Load entries go in ascending number order, each added only while the total stays at
			// or below the target, and a skipped one doesn't stop the loop. Example: M 10, target
			// 12.3, #1 of 2 gives 12; #2 of 1 would give 13 and is skipped.
			selectedLoads.Sort((l1, l2) => l1.number.CompareTo(l2.number));
			for (int i = 0; i < selectedLoads.Count; i++)
			{
				cLoad = selectedLoads[i];
				if (cLoad.type == LoadType.Load)
				{
					m_load = status.Mode == PressureMode.Absolute ? cLoad.m_r : cLoad.m_a;
					if (M + m_load <= m_target)
					{
						M += m_load;
						loads.Add(cLoad);
					}
				}
			}

			// Weights then fill the remainder, heaviest by m_r first even in gauge mode.
			// Continuing the example, 0.5 is skipped while 0.2 and 0.1 reach exactly 12.3.
			selectedLoads.Sort((l1, l2) => l2.m_r.CompareTo(l1.m_r));
			for (int i = 0; i < selectedLoads.Count; i++)
			{
				cLoad = selectedLoads[i];
				if (cLoad.type == LoadType.Weight)
				{
					m_load = status.Mode == PressureMode.Absolute ? cLoad.m_r : cLoad.m_a;
					if (M + m_load <= m_target)
					{
						M += m_load;
						loads.Add(cLoad);
					}
				}
			}
			return M;
		}

		/// <summary>
		/// Differs from CalcM_V only in the first stage: Bowl and Plate are tried separately, in
		/// that order, and each is added if it fits, so both may be used. A missing one is skipped
		/// by its own catch.
		/// </summary>
		public static decimal CalcM_Vmpa0205(Status status, Device device, List<Load> loads, decimal m_target)
		{
			var selectedIPS = device.ips[status.SelectedIPSindex];
			decimal M = status.Mode == PressureMode.Absolute ? selectedIPS.m_r : selectedIPS.m_a;
			var selectedLoads = device.loads.Where(x => selectedIPS.connectedLoadIDs.Contains(x.ID)).ToList();
			Load cLoad;
			decimal m_load;

			//bowl
			try
			{
				cLoad = selectedLoads.First(x => x.type == LoadType.Bowl);
				m_load = status.Mode == PressureMode.Absolute ? cLoad.m_r : cLoad.m_a;
				if (M + m_load <= m_target)
				{
					M += m_load;
					loads.Add(cLoad);
				}
			} catch { }
			try
			{
				cLoad = selectedLoads.First(x => x.type == LoadType.Plate);
				m_load = status.Mode == PressureMode.Absolute ? cLoad.m_r : cLoad.m_a;
				if (M + m_load <= m_target)
				{
					M += m_load;
					loads.Add(cLoad);
				}
			}
			catch { }

			selectedLoads.Sort((l1, l2) => l1.number.CompareTo(l2.number));
			for (int i = 0; i < selectedLoads.Count; i++)
			{
				cLoad = selectedLoads[i];
				if (cLoad.type == LoadType.Load)
				{
					m_load = status.Mode == PressureMode.Absolute ? cLoad.m_r : cLoad.m_a;
					if (M + m_load <= m_target)
					{
						M += m_load;
						loads.Add(cLoad);
					}
				}
			}

			selectedLoads.Sort((l1, l2) => l2.m_r.CompareTo(l1.m_r));
			for (int i = 0; i < selectedLoads.Count; i++)
			{
				cLoad = selectedLoads[i];
				if (cLoad.type == LoadType.Weight)
				{
					m_load = status.Mode == PressureMode.Absolute ? cLoad.m_r : cLoad.m_a;
					if (M + m_load <= m_target)
					{
						M += m_load;
						loads.Add(cLoad);
					}
				}
			}
			return M;
		}

		/// <summary>
		/// Fits T and P independently and zips the results, so A holds the T coefficients and B the
		/// P coefficients, each running from x^4 down to the constant.
		/// </summary>
		public static List<Pair> CalcCoeff(List<Pair> T, List<Pair> P)
		{
			var coeff1 = CalcCoeff(T);
			var coeff2 = CalcCoeff(P);

			var res = new List<Pair>(5);
			for (int i = 0; i < 5; i++)
			{
				res.Add(new Pair { A = coeff1[i], B = coeff2[i] });
			}
			return res;
		}

		/// <summary>
		/// Least-squares quartic fit of B over A. The sums form the normal equations, and Cramer's
		/// rule solves them: each coefficient is the determinant of a copy of A with one column
		/// replaced by sums[1], [10] to [13], divided by det A. A unique fit needs at least five
		/// distinct A values, and a zero determinant throws DivideByZeroException.
		/// </summary>
		private static decimal[] CalcCoeff(List<Pair> data)
		{
			decimal[] sums = new decimal[14];

			for (int i = 0; i < data.Count; i++)
			{
				// Here p is the x value (A) and t the y value (B); t2 to t9 are powers of x, and
				// pt to pt4 are y times x to the first through fourth power.
				decimal p = data[i].A;
				decimal t = data[i].B;
				decimal t2 = (decimal)System.Math.Pow((double)data[i].A, 2);
				decimal t3 = (decimal)System.Math.Pow((double)data[i].A, 3);
				decimal t4 = (decimal)System.Math.Pow((double)data[i].A, 4);
				decimal t5 = (decimal)System.Math.Pow((double)data[i].A, 5);
				decimal t6 = (decimal)System.Math.Pow((double)data[i].A, 6);
				decimal t7 = (decimal)System.Math.Pow((double)data[i].A, 7);
				decimal t8 = (decimal)System.Math.Pow((double)data[i].A, 8);
				decimal t9 = (decimal)System.Math.Pow((double)data[i].A, 9);
				decimal pt = p * t;
				decimal pt2 = t2 * t;
				decimal pt3 = t3 * t;
				decimal pt4 = t4 * t;

				sums[0] += p;	//SigmaT
				sums[1] += t;	//SigmaP
				sums[2] += t2;	//SigmaTsq
				sums[3] += t3;	//SigmaT^3
				sums[4] += t4;	//SigmaT^4
				sums[5] += t5;	//SigmaT^5
				sums[6] += t6;	//SigmaT^6
				sums[7] += t7;	//SigmaT^7
				sums[8] += t8;	//SigmaT^8
				sums[9] += t9;	//SigmaT^9
				sums[10] += pt;	//SigmaPT
				sums[11] += pt2;//SigmaPtSq
				sums[12] += pt3;//SigmaPT3
				sums[13] += pt4;//SigmaPT4
			}

			// Rows are the normal equations for the coefficients of x^4, x^3, x^2, x and 1,
			// multiplied through by x^0 to x^4.
			Matrix A = new Matrix(new decimal[,]
			{
				{sums[4],sums[3],sums[2],sums[0],data.Count },
				{sums[5],sums[4],sums[3],sums[2],sums[0] },
				{sums[6],sums[5],sums[4],sums[3],sums[2] },
				{sums[7],sums[6],sums[5],sums[4],sums[3] },
				{sums[8],sums[7],sums[6],sums[5],sums[4] },
			});

			// B to F each swap one column of A, in coefficient order, for the right-hand side.
			Matrix B = new Matrix(new decimal[,]
			{
				{sums[1],sums[3],sums[2],sums[0],data.Count },
				{sums[10],sums[4],sums[3],sums[2],sums[0] },
				{sums[11],sums[5],sums[4],sums[3],sums[2] },
				{sums[12],sums[6],sums[5],sums[4],sums[3] },
				{sums[13],sums[7],sums[6],sums[5],sums[4] },
			});

			Matrix C = new Matrix(new decimal[,]
			{
				{sums[4],sums[1],sums[2],sums[0],data.Count },
				{sums[5],sums[10],sums[3],sums[2],sums[0] },
				{sums[6],sums[11],sums[4],sums[3],sums[2] },
				{sums[7],sums[12],sums[5],sums[4],sums[3] },
				{sums[8],sums[13],sums[6],sums[5],sums[4] },
			});

			Matrix D = new Matrix(new decimal[,]
			{
				{sums[4],sums[3],sums[1],sums[0],data.Count },
				{sums[5],sums[4],sums[10],sums[2],sums[0] },
				{sums[6],sums[5],sums[11],sums[3],sums[2] },
				{sums[7],sums[6],sums[12],sums[4],sums[3] },
				{sums[8],sums[7],sums[13],sums[5],sums[4] },
			});

			Matrix E = new Matrix(new decimal[,]
			{
				{sums[4],sums[3],sums[2],sums[1],data.Count },
				{sums[5],sums[4],sums[3],sums[10],sums[0] },
				{sums[6],sums[5],sums[4],sums[11],sums[2] },
				{sums[7],sums[6],sums[5],sums[12],sums[3] },
				{sums[8],sums[7],sums[6],sums[13],sums[4] },
			});

			Matrix F = new Matrix(new decimal[,]
			{
				{sums[4],sums[3],sums[2],sums[0],sums[1] },
				{sums[5],sums[4],sums[3],sums[2],sums[10] },
				{sums[6],sums[5],sums[4],sums[3],sums[11] },
				{sums[7],sums[6],sums[5],sums[4],sums[12] },
				{sums[8],sums[7],sums[6],sums[5],sums[13] },
			});

			decimal dt = A.Determinant;
			return new decimal[]{
				B.Determinant / dt,
				C.Determinant / dt,
				D.Determinant / dt,
				E.Determinant / dt,
				F.Determinant / dt
			};
		}

		private static void Det(decimal[] M)
		{

		}
		public static decimal Round(decimal value, double precise_class, int add)
		{
			// Zero returns early because the logarithm below would be undefined.
			if (value == 0.0m) return value;
			// digits = ceil(log10(1000 / (|value| * precise_class))) + add, clamped to 1..26.
			// Example: value 2.5 with class 0.005 gives log10(80000) ≈ 4.90, so 5 digits, and add
			// 1 makes 6.
			double exponent = System.Math.Log10((double)(1000.0m / ((value < 0 ? -value : value) * (decimal)precise_class)));
			int digits = (int)exponent;
			if (digits < exponent) digits++;
			digits += add;
			if (digits > 26)
				digits = 26;
			else if (digits < 1)
				digits = 1;

			return Round(value, digits);
		}

		public static decimal Round(decimal value, int digits)
		{
			// Truncates toward zero rather than rounding: the value is written with 26 decimals
			// and cut after digits places, so 1.23456 at 2 digits gives 1.23 and -1.239 gives
			// -1.23. Invariant culture guarantees '.' as the separator that IndexOf looks for.
			var str = value.ToString("0.00000000000000000000000000", CultureInfo.InvariantCulture);
			str = str.Substring(0, str.IndexOf('.') + 1 + digits);
			return decimal.Parse(str, CultureInfo.InvariantCulture);
		}

		public static decimal M_r(decimal M, decimal P)
		{
			// Scales M by 0.99985 * P / (P - 1.2); P must differ from 1.2, and the factor grows as
			// P approaches it.
			return M * 0.99985m * (P / (P - 1.2m));
		}

		public static decimal M_a_abs(decimal A_t, decimal P_1, decimal beta, decimal g)
		{
			// Mass that balances P_1 on A_t, with the area corrected linearly by beta*P_1; P_abs
			// solves this for P_1.
			return A_t * P_1 * (1.0m + (beta * P_1)) / g;
		}

		public static decimal A_t(decimal A_0, decimal alfa, decimal t)
		{
			// At t = 20 the result is exactly A_0; alfa sets the linear change per unit of t away
			// from 20.
			return A_0 * (1.0m + alfa * (t - 20.0m));
		}

		public static decimal P_1(decimal P, decimal P_ost, decimal Ro_c, decimal g, decimal h, bool isAbsolutePressure)
		{
			// Both modes subtract Ro_c*g*h, which P_abs and P_sup add back; only absolute mode
			// also subtracts P_ost.
			return P - ((isAbsolutePressure) ? (P_ost) : (0.0m)) - Ro_c * g * h;
		}

		public static decimal Ro_c_abs(decimal P, decimal fi_0, decimal P_0, decimal t, decimal t_0, Gas gas)
		{
			// The default Gas uses the humidity fi_0, the ambient P_0 and t_0; any other Gas
			// scales a temperature-linear term by P / 101325.
			if (gas == default(Gas))
				return (3.4848e-3m * P - 9.024e-3m * fi_0 * (P / P_0) * (decimal)System.Math.Exp((double)(6.12e-2m * t_0))) / (273.15m + t_0);
			else
				return (1.25m - 4.55m * (decimal)System.Math.Pow(10.0, -3.0) * t_0 + 1.8m * (decimal)System.Math.Pow(10.0, -5.0) * t - 1.6m * (decimal)System.Math.Pow(10.0, -7.0) * t) * P / 101325.0m;
		}

		public static decimal M_a_sup(decimal A_t, decimal P_1, decimal beta, decimal g)
		{
			// Equals M_a_abs times 1.00015; the 3.9994 in P_sup is about 4 / 1.00015 and undoes
			// this factor.
			return A_t * P_1 * (1.0m + beta * P_1) / g * 1.00015m;
		}

		public static decimal Ro_c_sup(decimal P, decimal fi_0, decimal P_0, decimal t, decimal t_0, Gas gas)
		{
			// Differs from Ro_c_abs only in using (P + P_0) / P_0 in the humidity term.
			if (gas == default(Gas))
				return (3.4848e-3m * P - 9.024e-3m * fi_0 * (P + P_0) / P_0 * (decimal)System.Math.Exp((double)(6.12e-2m * t_0))) / (273.15m + t_0);
			else
				return (1.25m - 4.55m * (decimal)System.Math.Pow(10.0, -3.0) * t_0 + 1.8m * (decimal)System.Math.Pow(10.0, -5.0) * t - 1.6m * (decimal)System.Math.Pow(10.0, -7.0) * t) * P / 101325.0m;
		}

		public static decimal P_abs(decimal M_r, decimal g,decimal A_t, decimal beta, decimal P_ost, decimal Ro_c, decimal h)
		{
			// Inverts M_a_abs: from beta*P1^2 + P1 = M*g/A_t, the positive root is (sqrt(1 +
			// 4*beta*M*g/A_t) - 1) / (2*beta), and then P_ost and Ro_c*g*h are added back. beta
			// must be nonzero.
			decimal internalstep = M_r * g / A_t;
			return (Sqrt(1.0m + 4.0m * internalstep * beta) - 1.0m) / (2.0m * beta) + P_ost + Ro_c * g * h;
		}

		public static decimal P_sup(decimal M, decimal g, decimal A_t, decimal beta, decimal Ro_c, decimal h)
		{
			// Uses the double square root, not the decimal Sqrt, so precision is that of double.
			return ((decimal)System.Math.Sqrt((double)(1.0m + 3.9994m * (M * g) / A_t * beta)) - 1.0m) / (2.0m * beta) + Ro_c * g * h;
		}

		public static decimal Sqrt(decimal x, decimal? guess = null)
		{
			// Newton iteration in decimal that recurses until the next average equals the guess
			// exactly. x must be positive: x = 0 makes the first guess 0 and then divides by it.
			var ourGuess = guess.GetValueOrDefault(x / 2m);
			var result = x / ourGuess;
			var average = (ourGuess + result) / 2m;

			if (average == ourGuess) return average;
			return Sqrt(x, average);
		}
	}
}
