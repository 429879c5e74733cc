// Stand-in for the CQRiT server: hosts the CQReXchange service in memory; each line typed in becomes a CQRiT log event.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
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

            // Mono's net.tcp listener loses a connection that comes while it takes another, so it listens on
            // a port of its own and is handed the connections one at a time.
            var inner = new TcpListener(IPAddress.Loopback, 0);
            inner.Start();
            var innerPort = ((IPEndPoint)inner.LocalEndpoint).Port;
            inner.Stop();

            var host = new ServiceHost(typeof(CQReXchangeService));
            var endpoint = host.AddServiceEndpoint(typeof(ICQReXchange), binding, new Uri(address), new Uri($"net.tcp://127.0.0.1:{innerPort}/CQRexchange/"));
            foreach (var operation in endpoint.Contract.Operations)
                operation.Behaviors.Add(new OneAtATimeFormatter());
            host.Open();
            var front = new TcpListener(IPAddress.Loopback, port);
            front.Start();
            new Thread(() => HandOn(front, innerPort)) { IsBackground = true }.Start();
            // Mono's message encoding can fail when the first two calls come at once: one call comes first.
            var warmUp = new DuplexChannelFactory<ICQReXchange>(new CQReXchangeCallback(), binding, address);
            warmUp.CreateChannel().HasLogEvents();
            warmUp.Close();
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

        // Each connection is relayed to the service once the service has answered the client's preamble; the next is
        // taken after that. Mono's listener also drops a new connection while another closes, or now and then leaves it
        // unaccepted: one dropped, or not answered within two seconds, is made again.
        private static void HandOn(TcpListener front, int innerPort)
        {
            while (true)
            {
                var outer = front.AcceptTcpClient();
                try
                {
                    var preamble = ReadPreamble(outer.GetStream());
                    var answer = -1;
                    while (answer < 0)
                    {
                        var inner = new TcpClient("127.0.0.1", innerPort) { ReceiveTimeout = 2000 };
                        try
                        {
                            inner.GetStream().Write(preamble, 0, preamble.Length);
                            answer = inner.GetStream().ReadByte();
                            inner.ReceiveTimeout = 0;
                        }
                        catch (IOException)
                        {
                        }
                        if (answer < 0)
                            inner.Close();
                        else
                        {
                            outer.GetStream().WriteByte((byte)answer);
                            Relay(outer, inner);
                            Relay(inner, outer);
                        }
                    }
                }
                catch (IOException)
                {
                    outer.Close();
                }
            }
        }

        // The client's preamble (.NET message framing) ends with the record 0x0C; then the client waits for the answer.
        private static byte[] ReadPreamble(NetworkStream stream)
        {
            var preamble = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != 0x0C)
            {
                if (b < 0)
                    throw new IOException("The client left before its preamble ended.");
                preamble.WriteByte((byte)b);
            }
            preamble.WriteByte(0x0C);
            return preamble.ToArray();
        }

        private static async void Relay(TcpClient from, TcpClient to)
        {
            var buffer = new byte[65536];
            try
            {
                int count;
                while ((count = await from.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                    await to.GetStream().WriteAsync(buffer, 0, count);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            from.Close();
            to.Close();
        }
    }

    // Mono's message formatters fill their serializer caches on first use without a lock, and drop a
    // request when two calls first come at once; this reads and writes one message at a time.
    public class OneAtATimeFormatter : IOperationBehavior, IDispatchMessageFormatter
    {
        private static readonly object Lock = new object();
        private IDispatchMessageFormatter _inner;

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            _inner = dispatchOperation.Formatter;
            dispatchOperation.Formatter = this;
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            lock (Lock)
                _inner.DeserializeRequest(message, parameters);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            lock (Lock)
                return _inner.SerializeReply(messageVersion, parameters, result);
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
        public void Validate(OperationDescription operationDescription) { }
    }
}
