using System;

namespace CyreZo
{
	/// <summary>
	/// Base class of the device plug-ins that the connection manager loads.
	/// </summary>
	public abstract class DevicePlugin
	{
		protected string pluginId;
		protected bool isReady;
		protected bool enabled;
		/// <summary>
		/// Set while open, close, connect or disconnect runs.
		/// </summary>
		protected bool isCriticalActRunning;
		protected object device;
		protected string profileName;
		protected Profile zmProfile;

		public abstract event StateChangedDelegate DeviceInitialized;

		/// <summary>
		/// The device that the host selected for this plug-in.
		/// </summary>
		public object SelectedDevice
		{
			get {return device;}
			set {device = value;}
		}

		public abstract void RefreshDeviceData();
		public abstract bool OpenDevice();
		public abstract bool CloseDevice();
		public abstract bool PauseProcess();
		public abstract bool ResumeProcess();
	}
}
