// Stand-in for the CQRiT server: hosts the CQReXchange service in memory; each line typed in becomes a CQRiT log event.
using System;
using System.ServiceModel;
using System.Threading;
using VelreLix.CQReXchange.GenericInterface.Contracts;

namespace CQReXchangeServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5001;
            var address = $"net.tcp://127.0.0.1:{port}/CQRexchange/";
            var binding = new NetTcpBinding();
            binding.TransactionFlow = false;
            binding.Security.Mode = SecurityMode.None;

            var host = new ServiceHost(typeof(CQReXchangeService));
            host.AddServiceEndpoint(typeof(ICQReXchange), binding, address);
            host.Open();
            Console.WriteLine("CQReXchange stand-in listening on " + address);

            // A line starting with "alarm" is an alarm. At the end of input the server keeps serving until it is stopped.
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    CQReXchangeService.AddLogEvent(line, line.StartsWith("alarm"));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
