/*
 * Polls a device service over a duplex net.tcp channel on a background thread and forwards its log
 * events to the logging oracle. The constructor starts the thread at once. The thread opens the
 * channel, sends the client token, marks the event log online, then loops until the shared
 * shutdown flag is set. Each pass logs pending events in LogID order and acknowledges them. Any
 * exception aborts the channel, marks the log offline and ends the thread.
 */
using CardTemplates;
using VelreLix.CQReXchange.GenericInterface.Contracts;
using IR.Integration.Util;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.ORM;
using System;
using System.Linq;
using System.Net.Security;
using System.ServiceModel;
using System.Threading;

namespace CQRiTPlugin
{
	//------------------------------------------------------------------------------
	//
	public class CQRiTEventLogMonitor
	{
		//------------------------------------------------------------------------------
		//
		private DeviceInfo m_deviceInfo;
		private CQRiTGenericDeviceData m_deviceData;

		/// <summary>
		/// Volatile because Shutdown writes it from another thread while the loop reads it on each
		/// pass.
		/// </summary>
		private volatile bool m_shuttingDown = false;
		private Thread m_monitorThread = null;
		private AutoResetEvent m_noWorkYetAvailable_ResetEvent;

		private IHostInterface m_hostInterface = null;
		private CQRiTPluginDescription.ConnectionStatus m_connectionStatus;
		private LoggingOracle m_loggingOracle;
		static private Int32 THREAD_WAIT_TIME_MS = 5000;

		//------------------------------------------------------------------------------
		//
		public CQRiTEventLogMonitor(
			DeviceInfo deviceInfo,
			CQRiTGenericDeviceData deviceData,
			IHostInterface hostInterface,
			CQRiTPluginDescription.ConnectionStatus status,
			LoggingOracle loggingOracle)
		{
			m_deviceInfo = deviceInfo;
			m_deviceData = deviceData;
			m_hostInterface = hostInterface;
			m_connectionStatus = status;
			m_loggingOracle = loggingOracle;
			m_noWorkYetAvailable_ResetEvent = new AutoResetEvent(false);

			// Started in the constructor, so monitoring begins as soon as the object exists, and
			// Shutdown must be called to stop it.
			m_monitorThread = new Thread(EventLogMonitorThreadProc);
			m_monitorThread.Start();
		}

		//------------------------------------------------------------------------------
		//
		public void EventLogMonitorThreadProc()
		{
			DuplexChannelFactory<ICQReXchange> channelFactory = null;
			try
			{
				// Address and Port come from the device data unchecked, so a bad value surfaces as
				// an exception in the catch below.
				var webServiceAddress = $@"net.tcp://{m_deviceData.Address}:{m_deviceData.Port}/CQRexchange/";

				CQReXchangeCallback iTCallback = new CQReXchangeCallback();
				NetTcpBinding binding = new NetTcpBinding();
				binding.TransactionFlow = false;
				binding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
				binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
				binding.Security.Mode = SecurityMode.None;
				channelFactory = new DuplexChannelFactory<ICQReXchange>(iTCallback, binding, webServiceAddress);
				ICQReXchange iTProxy = channelFactory.CreateChannel();
				iTProxy.SetClientToken(m_deviceData.SecurityToken);

				m_connectionStatus.SetEventLogState(DeviceState.Online, "");

				while (m_shuttingDown == false)
				{
					// Waits up to five seconds per pass before polling the service.
					m_noWorkYetAvailable_ResetEvent.WaitOne(THREAD_WAIT_TIME_MS);

					if (iTProxy.HasLogEvents() == true)
					{
						var events = iTProxy.GetLogEvents();

						// Sorting by LogID logs events in ascending ID order, whatever order the
						// service returned them in.
						foreach (var ev in events.OrderBy(x => x.LogID))
						{
							if (ev.IsAlarm == true)
							{
								// When MonitorAlarms is off, alarms are dropped rather than sent
								// to the event log.
								if (m_deviceData.MonitorAlarms)
									m_loggingOracle.LogVisibleMessage(m_deviceInfo, m_deviceInfo, string.Empty, ev.LogData, Transitions.DeviceExternalInput_CoincidencyHappened, ev.LogDateTime.HasValue ? new DateTimeOffset(ev.LogDateTime.Value) : DateTimeOffset.Now);
							}
							else if (m_deviceData.MonitorEventLog)
							{
								m_loggingOracle.LogDevEvent(m_deviceInfo, m_deviceInfo, string.Empty, ev.LogData, Transitions.DeviceExternalInput_AlarmNormalised, ev.LogDateTime.HasValue ? new DateTimeOffset(ev.LogDateTime.Value) : DateTimeOffset.Now);
							}
						}

						// Acknowledges with the LogID of the last element in the order the service
						// returned the list. An empty list sends no acknowledgement.
						var lastEvent = events.LastOrDefault();
						if (lastEvent != null)
						{
							iTProxy.AcknowledgeLogEvents(lastEvent.LogID.Value);
						}
					}
				}

				channelFactory.Close();
			}
			catch (Exception ex)
			{
				channelFactory?.Abort();
				m_loggingOracle.LogMessage(LogSeverity.Error, Resources.ERROR_Failed_to_start, ex);
				m_connectionStatus.SetEventLogState(DeviceState.OfflineBadAddress, ex.Message);
				m_loggingOracle.LogVisibleMessage(m_deviceInfo, m_deviceInfo, EventCategory.DedicatedDevice.ToString(), Resources.INFO_ServiceWorkerFailed + ex.Message, Transitions.DeviceExternalInput_AlarmNormalised, DateTimeOffset.Now);
				m_shuttingDown = true;
			}
		}

		//------------------------------------------------------------------------------
		//
		public void Shutdown()
		{
			m_shuttingDown = true;
			if (m_monitorThread != null)
			{
				// Blocks until the current wait and polling pass finish: about five seconds, or
				// longer if a service call stalls.
				m_monitorThread.Join();
			}
		}
	}
}
