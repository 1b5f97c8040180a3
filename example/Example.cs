/*
 * Runs one dial-up session from the command line. It builds a Dialup plug-in on a PCCardModem at
 * the given port and subscribes console printers to its five events. It then opens the device,
 * waits, and connects a profile made from the phone number, user and password. It prints the
 * connect result, IP address and active state, then disconnects and closes. The handlers print as
 * the plug-in raises its events, so their lines can interleave with the main thread's output.
 */
using System;
using System.Threading;

namespace CyreZo.Example
{
	/// <summary>
	/// Does the connection manager's part: opens the modem, connects a dial-up profile,
	/// shows what the plug-in reports, then hangs up and closes.
	/// </summary>
	public class Example
	{
		public static int Main(string[] args)
		{
			// Exactly four arguments are needed, in the order PORT PHONE USER PASSWORD; any other
			// count prints the usage and exits with 2.
			if (args.Length != 4)
			{
				Console.WriteLine("Usage: Example.exe PORT PHONE USER PASSWORD");
				return 2;
			}
			Dialup dialup = new Dialup();
			PCCardModem modem = new PCCardModem();
			modem.Name = "Modem on " + args[0];
			modem.Port = args[0];
			dialup.SelectedDevice = modem;
			// The handlers are attached before OpenDevice, so events raised while the device opens
			// are printed too.
			dialup.DeviceInitialized += new StateChangedDelegate(DeviceInitialized);
			dialup.MediaStateChanged += new StateChangedDelegate(MediaStateChanged);
			dialup.ConnectionStateChanged += new StateChangedDelegate(ConnectionStateChanged);
			dialup.NetworkStateChanged += new NetworkStateChangedDelegate(NetworkStateChanged);
			dialup.TrafficOccurred += new TrafficOccurredDelegate(TrafficOccurred);

			dialup.OpenDevice();
			// The plug-in first checks the media about five seconds after it opens.
			Thread.Sleep(7000);
			DialupProfile profile = new DialupProfile();
			profile.Name = "Example";
			profile.DialupInformation = new DialupInformation();
			profile.DialupInformation.PhoneNumber = args[1];
			profile.UserCredentials = new UserCredentials();
			profile.UserCredentials.UserName = args[2];
			profile.UserCredentials.Password = args[3];
			IConnection connection = dialup;
			try
			{
				Console.WriteLine("Connect: " + connection.Connect(profile));
				Thread.Sleep(4000);
				Console.WriteLine("IP address: " + connection.ConnectInfo.IPAddress);
				Console.WriteLine("Active state: " + dialup.ActiveState);
				Console.WriteLine("Disconnect: " + connection.Disconnect());
			}
			catch (ConnectionException e)
			{
				// A ConnectionException from connect or disconnect is printed with its code and
				// its inner exception's message, and the program still goes on to close the
				// device.
				Console.WriteLine("ConnectionException " + e.Code + ": " + e.Message + " (" + e.InnerException.Message + ")");
			}
			// Close comes after the try, so it runs both after a finished session and after a
			// caught ConnectionException; the exit code is 0 either way.
			Console.WriteLine("Close: " + dialup.CloseDevice());
			return 0;
		}

		private static void DeviceInitialized(NetworkType networkType, int code, string message)
		{
			Console.WriteLine("DeviceInitialized " + code + " " + message);
		}

		private static void MediaStateChanged(NetworkType networkType, int code, string message)
		{
			Console.WriteLine("MediaStateChanged " + code + " " + message);
		}

		private static void ConnectionStateChanged(NetworkType networkType, int code, string message)
		{
			Console.WriteLine("ConnectionStateChanged " + code + " " + message);
		}

		private static void NetworkStateChanged(NetworkType networkType, int code, string message, NetworkStateType newState)
		{
			Console.WriteLine("NetworkStateChanged " + code + " " + message + " " + newState);
		}

		private static void TrafficOccurred(NetworkType networkType, int sentBytes, int receivedBytes)
		{
			Console.WriteLine("TrafficOccurred " + networkType + " sent " + sentBytes + " received " + receivedBytes);
		}
	}
}
