/*
 * Polls a remote CQReXchange service on its own thread, over a WCF duplex net.tcp channel, and
 * forwards its log events to the Integriti host as event data. The constructor stores the device
 * settings and starts the thread at once. The thread connects, sends the client token and
 * publishes Connected. Each poll interval it then fetches pending events, forwards them according
 * to two per-device flags and acknowledges them. Any exception ends the loop, logs the failure,
 * publishes Disconnected and raises an event. Shutdown sets a shared volatile flag and waits for
 * the thread to finish.
 */
using System;
using IR.Integriti.Integration.IntegritiInterface;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using System.Threading;
using System.ServiceModel;
using VelreLix.CQReXchange.GenericInterface.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;

namespace CQRiTPlugin
{
   public class CQRiTEventLogMonitor
   {
      #region Member Variables

      private Guid m_deviceId;
      private CQRiTGenericDeviceData m_deviceData;
      /// <summary>
      /// Volatile because Shutdown writes it on the caller's thread while the monitor loop reads
      /// it.
      /// </summary>
      private volatile bool m_shuttingDown = false;
      private Thread m_monitorThread;
      private AutoResetEvent m_signalEvent;
      private IHostInterface m_hostInterface;
      private CQRiTPluginDescription.ConnectionStatus m_status;

        #endregion

        #region Constructor/Destructor

        public CQRiTEventLogMonitor(Guid deviceId, CQRiTGenericDeviceData deviceData, IHostInterface hostInterface, CQRiTPluginDescription.ConnectionStatus status)
      {
         m_deviceId = deviceId;
         m_deviceData = deviceData;
         m_hostInterface = hostInterface;
         m_status = status;

         m_signalEvent = new AutoResetEvent(false);

         // start event log monitor thread
         m_monitorThread = new Thread(EventLogMonitorThreadProc);
         // All fields are assigned before Start, so the new thread sees a fully set-up object.
         m_monitorThread.Start();
      }

      /// <summary>
      /// Milliseconds, used as the WaitOne timeout between polls.
      /// </summary>
      private static int DefaultPollRate = 5000;

        public void EventLogMonitorThreadProc()
        {
            try
            {
                string url = $"net.tcp://{m_deviceData.IPAddress}:{m_deviceData.Port}/CQReXchange";
                
                // Create callback instance
                var callback = new CQReXchangeCallback();
                
                // Configure NetTcpBinding to match ITreX/CQRX's binding
                var binding = new NetTcpBinding
                {
                    TransactionFlow = false,
                    Security = 
                    {
                        Transport = 
                        {
                            ProtectionLevel = ProtectionLevel.EncryptAndSign,
                            ClientCredentialType = TcpClientCredentialType.Windows
                        },
                        Mode = SecurityMode.None
                    }
                };
                
                // The callback instance is passed so the service can call back over the duplex
                // channel.
                var channelFactory = new DuplexChannelFactory<ICQReXchange>(callback, binding, url);
                ICQReXchange proxy = channelFactory.CreateChannel();
                
                proxy.SetClientToken(m_deviceData.ClientToken);
                // Connected is published only after the token call succeeds; a failure there goes
                // straight to the catch.
                CQRiTPluginDescription.PublishConnectionStatus(m_status, DeviceState.Connected, "");

                while (!m_shuttingDown)
                {
                    // The wait result is not checked, so both a signal and a timeout go on to
                    // poll.
                    var signaled = m_signalEvent.WaitOne(DefaultPollRate);

                    if (proxy.HasLogEvents())
                    {
                        var eventList = proxy.GetLogEvents();

                        // Sorting by LogID makes events go to the host in ascending ID order.
                        foreach (var logEvent in eventList.OrderBy(item => item.LogID))
                        {
                            // Alarm events are forwarded only when UpdateInputsOfRoomInIntegriti
                            // is set; otherwise they are dropped.
                            if (logEvent.IsAlarm)
                            {
                                if (m_deviceData.UpdateInputsOfRoomInIntegriti)
                                {
                                    var eventData = new EventData("Input event: " + logEvent.LogData, new List<DeviceInfo>(), EventCategory.Alarm);
                                    if (logEvent.LogDateTime.HasValue)
                                    {
                                        eventData.EventTime = new DateTimeOffset(logEvent.LogDateTime.Value);
                                    }
                                    Helper.SendIntegritiEventData(m_hostInterface, eventData);
                                    continue;
                                }
                            }
                            else
                            {
                                // Non-alarm events go out with category Normal, and only when
                                // UpdateOutputsOfRoomInIntegriti is set.
                                if (m_deviceData.UpdateOutputsOfRoomInIntegriti)
                                {
                                    var eventData = new EventData("InOutput event: " + logEvent.LogData, new List<DeviceInfo>(), EventCategory.Normal);
                                    if (logEvent.LogDateTime.HasValue)
                                    {
                                        eventData.EventTime = new DateTimeOffset(logEvent.LogDateTime.Value);
                                    }
                                    Helper.SendIntegritiEventData(m_hostInterface, eventData);
                                }
                            }
                        }

                        // The LogID taken is from the last element of the list as returned, not of
                        // the sorted sequence. A null LogID makes .Value throw, which ends
                        // monitoring through the catch.
                        if (eventList.LastOrDefault() != null)
                        {
                            proxy.AcknowledgeLogEvents(eventList.LastOrDefault().LogID.Value);
                        }
                    }
                }
                // This is reached only when the loop exits because the shutdown flag was set.
                channelFactory.Close();
            }
            catch (Exception other)
            {
                Helper.SendIntegritiLogMessage(m_hostInterface, LoggingLevel.Normal, String.Format("Unable to process CQRX event monitor command. Details: Message {0} Stack {1}", other.Message, other.StackTrace));
                CQRiTPluginDescription.PublishConnectionStatus(m_status, DeviceState.Disconnected, other.Message);
                Helper.SendIntegritiEventData(m_hostInterface, new EventData("Unable to process CQRX event monitor command. Details: " + other.Message, new List<DeviceInfo>(), EventCategory.Normal));

                // Setting the flag lets a later Shutdown call still join the thread, which has
                // already ended.
                m_shuttingDown = true;
            }
        }

        /// <summary>
        /// Shutdown can block for up to one poll interval, plus any service call in progress,
        /// before the loop sees the flag.
        /// </summary>
        public void Shutdown()
        {
            m_shuttingDown = true;
            if (m_monitorThread != null)
            {
                m_monitorThread.Join();
            }
        }
    }
    #endregion
}
