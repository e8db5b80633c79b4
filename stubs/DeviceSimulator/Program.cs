/*
 * The controller stand-in's command line:
 *   DeviceSimulator --tcp PORT [name=value ...]
 *   DeviceSimulator --serial PORTNAME [name=value ...]
 * It serves until it is stopped (Ctrl+C). See Controller for the names of the state.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace DeviceSimulator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "--tcp" && args[0] != "--serial"))
            {
                Console.Error.WriteLine("usage: DeviceSimulator --tcp PORT | --serial PORTNAME [temp=21.5 press=3.2 vacuum=0.5 ips1=1 ... vacuum_reset=0 manual=1 auto=0]");
                return 2;
            }
            Controller controller = new Controller();
            controller.Set(args.Skip(2));

            if (args[0] == "--tcp")
            {
                TcpServer server = new TcpServer(controller, int.Parse(args[1]));
                Console.WriteLine("Serving on 127.0.0.1:" + server.Port);
                server.Join();
            }
            else
            {
                using (SerialPort port = new SerialPort(args[1], 115200))
                {
                    port.Open();
                    Console.WriteLine("Serving on " + args[1]);
                    controller.Serve(port.BaseStream);
                }
            }
            return 0;
        }
    }
}
