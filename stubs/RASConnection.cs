// Stand-in for the Windows Remote Access Service connection (rasapi32), which is not on this
// machine. Its link is a network interface of this machine, named by the environment variable
// DIALUP_LINK (default lo): connecting attaches to it, and its byte counters are the traffic.
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace CyreZo
{
	/// <summary>
	/// A RAS connection whose link is a network interface of this machine.
	/// </summary>
	public class RASConnection
	{
		// Windows error codes that RAS gives for these cases.
		private const int ERROR_INVALID_PARAMETER = 87;
		private const int ERROR_PORT_ALREADY_OPEN = 602;
		private const int ERROR_REMOTE_DISCONNECTION = 629;
		private const int ERROR_PORT_NOT_AVAILABLE = 633;
		private const int ERROR_AUTHENTICATION_FAILURE = 691;

		private string entryName;
		private string linkName;
		private long startSent;
		private long startReceived;
		private Timer poll;

		public event TrafficOccurredDelegate TrafficOccurred;
		public event DialupConStateChangedDelegate ConnectionStateChanged;

		public RASConnection(string entryName)
		{
			this.entryName = entryName;
		}

		/// <summary>
		/// Attaches, as connected, to the live interface whose index is the handle.
		/// </summary>
		public RASConnection(string entryName, IntPtr hRasConn) : this(entryName)
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.GetIPProperties().GetIPv4Properties().Index == hRasConn.ToInt32())
					Attach(nic);
			}
			if (poll == null)
				throw new ZMException(ERROR_PORT_NOT_AVAILABLE, "No link with the handle " + hRasConn + ".");
		}

		/// <summary>
		/// Dials the entry: attaches to the link and starts reporting its traffic.
		/// </summary>
		public void ConnectSyncDlg(string deviceName, DialupInformation dialupInformation, UserCredentials userCredentials)
		{
			if (dialupInformation == null || String.IsNullOrEmpty(dialupInformation.PhoneNumber))
				throw new ZMException(ERROR_INVALID_PARAMETER, "No phone number for " + entryName + ".");
			if (userCredentials == null || String.IsNullOrEmpty(userCredentials.UserName) || String.IsNullOrEmpty(userCredentials.Password))
				throw new ZMException(ERROR_AUTHENTICATION_FAILURE, "No user name or password for " + entryName + ".");
			if (poll != null)
				throw new ZMException(ERROR_PORT_ALREADY_OPEN, entryName + " is already connected.");
			string name = Environment.GetEnvironmentVariable("DIALUP_LINK");
			if (String.IsNullOrEmpty(name))
				name = "lo";
			NetworkInterface nic = FindLink(name);
			if (nic == null)
				throw new ZMException(ERROR_PORT_NOT_AVAILABLE, "The link " + name + " is missing or down.");
			Attach(nic);
		}

		public void Disconnect(bool wait)
		{
			Dispose();
		}

		/// <summary>
		/// Gives the link's IPv4 address, or 0.0.0.0 when it has none.
		/// </summary>
		public void GetConnectionInfo(ref string ipAddress)
		{
			ipAddress = "0.0.0.0";
			NetworkInterface nic = FindLink(linkName);
			if (nic == null)
				return;
			foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
			{
				if (address.Address.AddressFamily == AddressFamily.InterNetwork)
					ipAddress = address.Address.ToString();
			}
		}

		/// <summary>
		/// Stops reporting.
		/// </summary>
		public void Dispose()
		{
			Timer current = poll;
			poll = null;
			if (current != null)
				current.Dispose();
		}

		/// <summary>
		/// Finds the interface with this name that is not down.
		/// </summary>
		private static NetworkInterface FindLink(string name)
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.Name == name && nic.OperationalStatus != OperationalStatus.Down)
					return nic;
			}
			return null;
		}

		private void Attach(NetworkInterface nic)
		{
			linkName = nic.Name;
			IPv4InterfaceStatistics statistics = nic.GetIPv4Statistics();
			startSent = statistics.BytesSent;
			startReceived = statistics.BytesReceived;
			poll = new Timer(new TimerCallback(Poll), null, 1000, 1000);
		}

		private void Poll(object state)
		{
			NetworkInterface nic = FindLink(linkName);
			if (poll == null)
				return;
			if (nic == null)
			{
				Dispose();
				if (ConnectionStateChanged != null)
					ConnectionStateChanged(DialupConnectionState.DialupStateDisconnected, ERROR_REMOTE_DISCONNECTION);
				return;
			}
			IPv4InterfaceStatistics statistics = nic.GetIPv4Statistics();
			if (TrafficOccurred != null)
				TrafficOccurred(NetworkType.Dialup, (int)(statistics.BytesSent - startSent), (int)(statistics.BytesReceived - startReceived));
		}
	}
}
