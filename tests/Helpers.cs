/*
 * Shared test helpers. CQRiTServer launches the server executable from the test output folder as a
 * child process on a chosen or free port, feeds it lines through standard input, and opens one WCF
 * duplex channel for direct queries. Plugin loads the plug-in's single description into an
 * InMemoryHost, turns settings into device attributes, copies host lists under their lock and
 * polls until a condition holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using CQRiTPlugin;
using IR.Integriti;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using VelreLix.CQReXchange.GenericInterface.Contracts;
using Xunit;

// The plug-in keeps its host and connections in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CQRiTPlugin.Tests
{
    /// <summary>The stand-in CQRiT server, run as its own process on a free port.</summary>
    public sealed class CQRiTServer : IDisposable
    {
        /// <summary>
        /// Launched by Start; Dispose kills it if it is still running.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Both are created lazily by Client and reused; Dispose aborts the factory.
        /// </summary>
        private DuplexChannelFactory<ICQReXchange> _factory;
        private ICQReXchange _client;

        public int Port { get; }

        public CQRiTServer(int port = 0)
        {
            // Port 0 picks a free port at construction, so Port is known before Start; passing a
            // fixed port lets a server appear where a connection already failed.
            Port = port == 0 ? FreePort() : port;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS assign a free loopback port; after Stop the port is free again,
            // though another process could take it before it is used.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public CQRiTServer Start()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CQReXchangeServer.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Port}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            // Blocks until the server prints that it is listening, so no test connects too early;
            // any other first line fails the test.
            Assert.StartsWith("CQReXchange stand-in listening", _process.StandardOutput.ReadLine());
            // Drains the rest of the output in the background so the child never blocks on a full
            // pipe; the task is never awaited.
            _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return this;
        }

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        // One channel for all of a test's own calls.
        public ICQReXchange Client()
        {
            if (_client == null)
            {
                var binding = new NetTcpBinding();
                // Security is off and the endpoint is the /CQRexchange/ path on loopback; the
                // callback object receives the server's duplex calls.
                binding.Security.Mode = SecurityMode.None;
                _factory = new DuplexChannelFactory<ICQReXchange>(new CQReXchangeCallback(), binding, $"net.tcp://127.0.0.1:{Port}/CQRexchange/");
                _client = _factory.CreateChannel();
            }
            return _client;
        }

        public void Dispose()
        {
            // Abort rather than Close, so disposal never waits on the channel.
            _factory?.Abort();
            if (_process != null && !_process.HasExited)
                _process.Kill();
        }
    }

    public static class Plugin
    {
        public static CQRiTPluginDescription Load(InMemoryHost host)
        {
            // Single asserts discovery yields exactly one description; Initialize hands it the
            // test host.
            var description = (CQRiTPluginDescription)new CQRiTPluginHost().GetPluginDescriptors().Single();
            description.Initialize(host);
            return description;
        }

        public static DeviceInfo Device(CQRiTPluginDescription description, CQRiTGenericDeviceData settings)
        {
            // A new Guid per call, so separate devices never share an id.
            var device = new DeviceInfo { Id = Guid.NewGuid() };
            device.Attributes = description.SerializeDeviceAttributes(device, settings);
            return device;
        }

        public static CQRiTGenericDeviceData Settings(int port) => new CQRiTGenericDeviceData { Port = port, SecurityToken = "token" };

        /// <summary>
        /// Turns on user sync and names the three custom fields the sync reads and writes back, the
        /// names UserSyncTests sets on users.
        /// </summary>
        public static CQRiTGenericDeviceData SyncSettings(int port)
        {
            var settings = Settings(port);
            settings.SyncUsers = true;
            settings.CustomFieldIsCQRiTUser = "IsCQRiTUser";
            settings.CustomFieldCQRiTUserID = "CQRiTUserID";
            settings.CustomFieldCQRiTUserGroup = "CQRiTUserGroup";
            return settings;
        }

        // A copy of a host list that the plug-in may still be adding to, taken under the lock it adds with.
        public static List<T> Copy<T>(this List<T> list)
        {
            lock (list)
                return list.ToList();
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms and fails with "timed out" once the deadline passes; a condition
            // already true returns without sleeping.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
