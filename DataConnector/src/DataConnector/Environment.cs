/*
 * Ambient conditions for Calculate, which reads Press as kPa and divides Ips_gap by 1000. Clone
 * copies all five fields. Temperature, pressure and humidity default to 20, 101 and 60.
 */
namespace DataConnector
{
	public class Environment
	{
		private double temp = 20;
		private double press = 101;
		private double humidity = 60;
		private double ips_gap;
		private Gas gas;

		public Environment Clone()
		{
			return new Environment()
			{
				temp = temp,
				press = press,
				humidity = humidity,
				ips_gap = ips_gap,
				gas = gas
			};
		}

		public double Temp
		{
			get { return temp; }
			set { temp = value; }
		}
		public double Press
		{
			get { return press; }
			set { press = value; }
		}
		public double Humidity
		{
			get { return humidity; }
			set { humidity = value; }
		}
		public double Ips_gap
		{
			get { return ips_gap; }
			set { ips_gap = value; }
		}
		public Gas Gas
		{
			get { return gas; }
			set { gas = value; }
		}
	}
}
