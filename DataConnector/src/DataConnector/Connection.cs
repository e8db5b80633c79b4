/*
 * Holds the link settings a Worker uses: serial parameters, a TCP address, the mode flag that
 * picks one of them, the poll interval, the retry budget and the channel numbers given to the
 * outgoing packet builder.
 */
using System.IO.Ports;

namespace DataConnector
{
	/// <summary>
	/// Channel numbers passed to Packets.Out when a Worker is built; temp, ips1 and vacuum_reset
	/// default to 0, and several fields share a number.
	/// </summary>
	public class DeviceChannelMap
	{
		public int press = 1;
		public int temp;
		public int vacuum = 2;
		public int ips1;
		public int ips2 = 1;
		public int ips3 = 2;
		public int ips4 = 3;
		public int vacuum_reset;
		public int auto_start = 4;
		public int manual_start = 6;
	}

	public class Connection
	{
		private int baudRate = 115200;
		private string port;
		private Parity parity;
		private int dataBits = 8;
		private Handshake handshake;
		private StopBits stopbits = StopBits.One;
		/// <summary>
		/// Defaults to 0, so FetchThread sleeps 0 ms between cycles unless this is set.
		/// </summary>
		private int fetchInterval;
		private string tcp_ip = "127.0.0.1";
		private int tcp_port = 502;
		private bool isTcpMode;
		/// <summary>
		/// With 0, TestConnect reports false without trying to connect.
		/// </summary>
		private int retryCnt = 5;
		public DeviceChannelMap deviceChannelMap = new DeviceChannelMap();

		public string Port
		{
			get { return port; }
			set { port = value; }
		}
		public int BaudRate
		{
			get { return baudRate; }
			set { baudRate = value; }
		}
		public Parity Parity
		{
			get { return parity; }
			set { parity = value; }
		}
		public int DataBits
		{
			get { return dataBits; }
			set { dataBits = value; }
		}
		public Handshake Handshake
		{
			get { return handshake; }
			set { handshake = value; }
		}
		public System.IO.Ports.StopBits Stopbits
		{
			get { return stopbits; }
			set { stopbits = value; }
		}
		public int FetchInterval
		{
			get { return fetchInterval; }
			set { fetchInterval = value; }
		}
		public bool IsTcpMode
		{
			get { return isTcpMode; }
			set { isTcpMode = value; }
		}
		public string Tcp_ip
		{
			get { return tcp_ip; }
			set { tcp_ip = value; }
		}
		public int Tcp_port
		{
			get { return tcp_port; }
			set { tcp_port = value; }
		}
		public int RetryCount
		{
			get { return retryCnt; }
			set { retryCnt = value; }
		}
		/// <summary>
		/// deviceChannelMap is copied as a reference, so the clone and the original share one
		/// channel map and a change through either shows in both.
		/// </summary>
		public Connection Clone()
		{
			return new Connection
			{
				baudRate = baudRate,
				dataBits = dataBits,
				fetchInterval = fetchInterval,
				handshake = handshake,
				isTcpMode = isTcpMode,
				parity = parity,
				port = port,
				retryCnt = retryCnt,
				stopbits = stopbits,
				tcp_ip = tcp_ip,
				tcp_port = tcp_port,
				deviceChannelMap = deviceChannelMap
			};
		}
	}
}
