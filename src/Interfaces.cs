using System;

namespace CyreZo
{
	#region Delegates
	public delegate void StateChangedDelegate(NetworkType networkType, int code, string message);
	public delegate void NetworkStateChangedDelegate(NetworkType networkType, int code, string message, NetworkStateType newState);
	public delegate void TrafficOccurredDelegate(NetworkType networkType, int sentBytes, int receivedBytes);
	public delegate void DialupConStateChangedDelegate(DialupConnectionState newState, uint error);
	#endregion

	#region Interfaces
	/// <summary>
	/// A plug-in whose network is connected or disconnected.
	/// </summary>
	public interface INetworkState
	{
		event NetworkStateChangedDelegate NetworkStateChanged;
		NetworkStateType ActiveState {get; set;}
	}

	/// <summary>
	/// A plug-in that connects a profile.
	/// </summary>
	public interface IConnection
	{
		event StateChangedDelegate ConnectionStateChanged;
		event TrafficOccurredDelegate TrafficOccurred;
		bool Connect(Profile profile);
		bool Disconnect();
		bool AbortConnection();
		CurrentConnectionInfo ConnectInfo {get;}
	}

	/// <summary>
	/// A plug-in whose device media (the phone line) may be available or not.
	/// </summary>
	public interface IMediaState
	{
		event StateChangedDelegate MediaStateChanged;
		bool Available {get;}
	}

	/// <summary>
	/// A plug-in that adopts an existing RAS connection.
	/// </summary>
	public interface IRas
	{
		void RasInstance(IntPtr hRasConn);
	}
	#endregion

	#region Enums
	public enum NetworkType
	{
		Dialup
	}

	public enum NetworkStateType
	{
		Disconnected,
		Connected
	}

	public enum DialupConnectionState
	{
		DialupStateDisconnected
	}

	public enum ExceptionCodes_Melsatia
	{
		CODE_DATA_DEINIT_EXCEP = 50301
	}
	#endregion
}
