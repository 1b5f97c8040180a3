/*
 * Watches a PC-card modem for a dial tone on a background thread and wraps a RAS dial-up
 * connection, raising media, connection, network-state and traffic events tagged as Dialup.
 * OpenDevice starts runDialupProcesses, which probes the modem through getDialTone when the device
 * is ready and enabled and is either connected or on its first pass, and reports changes in
 * availability. Connect, Disconnect and AbortConnection work through refToRASCon, whose handlers
 * report traffic and dropped lines back into this class. isCriticalActRunning is set around open,
 * close, connect and disconnect, and the polling pass skips the modem probe while it is set.
 * CloseDevice disconnects, stops the thread and disposes the RAS connection, and a later
 * OpenDevice rebuilds all three.
 */
using System;
using System.Runtime.CompilerServices;
using CyreZo;
using System.Threading;
using BugsHandler;

namespace CyreZo
{
	/// <summary>
	/// Summary description for Dialup.
	/// </summary>
	public class Dialup:DevicePlugin,INetworkState,IConnection,IMediaState,IRas
	{
		private const int MAX_RES_LEN = 16384;
        /// <summary>
        /// Milliseconds. It is the wait on shutdownDevice between outer polling passes and the Join
        /// timeout used in CloseDevice.
        /// </summary>
        private const int TIMEOUT_VALUE = 5000;
        /// <summary>
        /// Makes the first polling pass probe the modem even when not connected. It is cleared only
        /// after a probe has actually run, and OpenDevice sets it again on reopen.
        /// </summary>
        private bool isFirstTime = true;
		/// <summary>
		/// Replaced by a new instance on every getDialTone call.
		/// </summary>
		private ATBasedModem modem;
		private Thread thrdDialup;
		/// <summary>
		/// The inner polling loop runs only while this is true. It is written under the lock on
		/// this by startThread and stopThread.
		/// </summary>
		private bool continueThread;
		/// <summary>
		/// Last reported dial-tone result, returned by Available. While not connected after the
		/// first pass it is forced to false without raising an event.
		/// </summary>
		private bool mediaAvailable;
        private bool mediafirstCheck;
        /// <summary>
        /// Signalled by CloseDevice to end the outer polling loop. It is closed on close and
        /// recreated when the device is opened again.
        /// </summary>
        private ManualResetEvent shutdownDevice;

        BugsHandler.BugsHandler objHandler;

        /// <summary>
		/// ************** INetworkState Members****************
		/// </summary>
		private NetworkStateType m_netState;
		private NetworkType m_NetworkType;
		/// <summary>
		/// The RAS connection used for connect, disconnect and traffic. It is null after
		/// CloseDevice until OpenDevice or RasInstance builds a new one.
		/// </summary>
		private RASConnection refToRASCon;
		/// <summary>
		/// IPAddress is cleared on network codes 10203, 10204 and 10205 and refilled lazily by the
		/// traffic handler.
		/// </summary>
		private CurrentConnectionInfo curConInfo;

		/// <summary>
		/// Whether the Open method has been already called.
		/// </summary>
		private bool openCalled;
		/// <summary>
		/// Whether profile is connected.
		/// </summary>
		private bool connected;
        #region Delegates

        public override event StateChangedDelegate DeviceInitialized;
		/// <summary>
		/// Subscribers to NetworkStateChanged, TrafficOccurred and ConnectionStateChanged are
		/// started one by one with BeginInvoke and are not awaited. MediaStateChanged and
		/// DeviceInitialized subscribers run synchronously on the raising thread.
		/// </summary>
		public event NetworkStateChangedDelegate NetworkStateChanged;
		public event TrafficOccurredDelegate TrafficOccurred;
		public event StateChangedDelegate ConnectionStateChanged;
		public event StateChangedDelegate MediaStateChanged;

        #endregion

        #region Public Methods
		/// <summary>
		/// Each outer pass first waits up to 5000 ms on shutdownDevice and returns once it is
		/// signalled. The inner loop then polls while continueThread holds, sleeping 500 ms and
		/// then 2000 ms per pass, and checks the flag around each sleep so stopThread ends it
		/// within one sleep interval. When the flag is false the outer loop just keeps waiting in
		/// 5000 ms steps.
		/// </summary>
		public void runDialupProcesses()
		{
			while(!shutdownDevice.WaitOne(TIMEOUT_VALUE,false))
			{
				bool localMediaAvailable=false;
                
                //Loop till stop is set
                try
                {

                    while (continueThread)
                    {
                        if (!continueThread)
                            break;

                        // isReady and enabled are set by OpenDevice, so nothing is probed before
                        // the device has opened successfully.
                        if (isReady && enabled)
                        {
                            if (m_netState == NetworkStateType.Connected || isFirstTime)
                            {
                                if (!isCriticalActRunning)
                                {
                                    localMediaAvailable = getDialTone();
                                    // On the first pass the current status is reported with code
                                    // 11402 when available, 11403 when not.
                                    if (isFirstTime)
                                        this.onMediaStateChanged(mediaAvailable ? 11402 : 11403, "Media availability changed. New status: " + mediaAvailable.ToString());
                                    // A change is reported only when the new probe differs from
                                    // the stored value. For example, stored false and a modem
                                    // reply of "OK" gives true: after 500 ms the value is stored
                                    // and 11402 is raised. A reply of "NO CARRIER" against stored
                                    // true raises 11403.
                                    if (mediaAvailable != localMediaAvailable)
                                    {
                                        mediafirstCheck = false;
                                        Thread.Sleep(500);
                                        mediaAvailable = localMediaAvailable;
                                        if (mediaAvailable)
                                            this.onMediaStateChanged(11402, "Media availability changed. New status: " + mediaAvailable.ToString());
                                        else
                                            this.onMediaStateChanged(11403, "Media availability changed. New status: " + mediaAvailable.ToString());
                                    }
                                    // This is reached only when the probe ran. If a critical
                                    // action blocked the first pass, the next pass still counts as
                                    // the first.
                                    isFirstTime = false;
                                }
                                if (!continueThread)
                                    break;
                                Thread.Sleep(500);
                                if (!continueThread)
                                    break;
                            }
                            else
                                mediaAvailable = localMediaAvailable = false;
                        }
                        if (!continueThread)
                            break;
                        Thread.Sleep(2000);
                        if (!continueThread)
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The exception ends the inner loop. The outer loop then waits 5000 ms and
                    // re-enters the inner loop if continueThread is still true.
                    objHandler.Log(e, "CyreZo");
                }
			}
		}

		/// <summary>
		/// Stops the Dialup Thread
		/// </summary>
		public void stopThread()
		{
            try
            {
                // Uses the same monitor as the lock(this) blocks elsewhere. Only the flag is
                // cleared; the thread notices it at its next check.
                Monitor.Enter(this);
                continueThread = false;
            }
            catch(Exception e)
            {
                objHandler.Log(e, "CyreZo");
            }
            finally
            {
                Monitor.Exit(this);
            }
		}

		/// <summary>
		/// Starts the Dialup monitoring thread.
		/// </summary>
		public void startThread()
		{
            try
            {
                Monitor.Enter(this);
                // OpenDevice calls this before Thread.Start, so the inner loop runs on the very
                // first pass.
                continueThread = true;
            }
            catch(Exception e)
            {
                objHandler.Log(e, "CyreZo");
            }
            finally
            {
                Monitor.Exit(this);
            }
		}

		public void onMediaStateChanged(int code, string message)
		{
            try
            {
                if (MediaStateChanged != null)
                {
                    // Subscribers are called synchronously on the polling thread. An exception
                    // from one stops the remaining ones and is logged.
                    Delegate[] delarr = MediaStateChanged.GetInvocationList();
                    foreach (StateChangedDelegate del in delarr)
                    {
                        del(NetworkType.Dialup, code, message);
                    }
                }
            }
            catch (Exception e)
            {
                objHandler.Log(e, "CyreZo");
            }
		}

		private void onNetworkStateChanged(int code, string message, NetworkStateType newState)
		{
            try
            {
                // These disconnect-type codes clear the cached IP, so the next traffic event asks
                // RAS for it again.
                if (code == 10203 || code == 10205 || code == 10204)
                {
                    curConInfo.IPAddress = "";
                }
                if (NetworkStateChanged != null)
                {
                    Delegate[] delarr = NetworkStateChanged.GetInvocationList();
                    foreach (NetworkStateChangedDelegate del in delarr)
                    {
                        del.BeginInvoke(NetworkType.Dialup, code, message, newState, null, null);
                    }
                }
            }
            catch (Exception e)
            {
                objHandler.Log(e, "CyreZo");
            }
		}

		/// <summary>
		/// Returns true for a reply of OK, BUSY or anything starting with CONNECT. It returns false
		/// for NO DIALTONE, ERROR, NO CARRIER or any other reply. Any failure while opening or
		/// writing is rethrown as a generic exception, logged by the outer catch, and gives false.
		/// The modem is closed in every case.
		/// </summary>
		private bool getDialTone()
		{
			bool retVal=false;
            try
            {
                modem = new ATBasedModem();
                try
                {
                    lock (modem)
                    {
                        // The port name is prefixed with the Win32 device-namespace form. The
                        // selected device must be a PCCardModem, or the cast fails and the probe
                        // returns false.
                        modem.Open("\\\\.\\" + ((PCCardModem)device).Port);
                        string str = modem.Write("ATDT");
                        if (str == "NO DIALTONE")
                            retVal = false;
                        else if (str == "ERROR")
                            retVal = false;
                        else if (str == "NO CARRIER")
                            retVal = false;
                        else if (str == "OK")
                            retVal = true;
                        else if (str == "BUSY")
                            retVal = true;
                        else if (str.StartsWith("CONNECT"))
                            retVal = true;
                        else
                            retVal = false;
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Problem in port opening...");
                }
                finally
                {
                    modem.Close();
                }
            }
            catch (Exception e)
            {
                objHandler.Log(e, "CyreZo");
            }
			return retVal;
		}
		#endregion

		#region DevicePlugin members
		public Dialup():base()
		{
            pluginId = "DialupPlugin";
			// Thread.Start may be called only once per Thread object, so OpenDevice makes a new
			// thread after a CloseDevice. It is a background thread, so it does not keep the
			// process alive.
			thrdDialup = new Thread(new ThreadStart(this.runDialupProcesses));
			thrdDialup.IsBackground = true;
			continueThread = false;
			m_NetworkType = NetworkType.Dialup;
            objHandler = BugsHandler.BugsHandler.Instance;

            // This connection is replaced when RasInstance supplies an existing RAS handle.
            refToRASCon = new RASConnection("ZMDialup Connection");
			// These handlers stay attached until CloseDevice or RasInstance detaches them.
			refToRASCon.TrafficOccurred += new TrafficOccurredDelegate(refToRASCon_TrafficOccurred);
			refToRASCon.ConnectionStateChanged += new DialupConStateChangedDelegate(refToRASCon_ConnectionStateChanged);
			mediaAvailable = false;
			// Created unsignalled, so the outer polling loop keeps running until CloseDevice sets
			// it.
			shutdownDevice = new ManualResetEvent(false);
			curConInfo = new CurrentConnectionInfo();
			curConInfo.IPAddress = "";
			openCalled = false;
            mediafirstCheck = true;
        }

		public override void RefreshDeviceData()
		{
		}

		/// <summary>
		/// Opens the device and begins interaction with it.
		/// </summary>
		public override bool OpenDevice()
		{
			bool ret = false;
            try
            {
                // A repeated open while already open only reports success. It does not restart or
                // recreate the thread.
                if (openCalled)
                {
                    isReady = ret = true;
                    return true;
                }
                lock (this)
                {
                    // Set under the lock together with openCalled, so the polling thread skips
                    // modem probes while opening.
                    isCriticalActRunning = true;
                    openCalled = true;
                }
                objHandler.Log(LogInfoLevel.TRACE, "Previous connections disassociated.", "CyreZo");

                enabled = true;
                objHandler.Log(LogInfoLevel.TRACE, "Initializing thread...", "CyreZo");
                // After CloseDevice the thread has ended, the shutdown event is closed and the
                // RAS connection is gone, so this open makes new ones and checks media afresh.
                if (thrdDialup.ThreadState != ThreadState.Unstarted)
                {
                    thrdDialup = new Thread(new ThreadStart(this.runDialupProcesses));
                    thrdDialup.IsBackground = true;
                    shutdownDevice = new ManualResetEvent(false);
                    refToRASCon = new RASConnection("ZMDialup Connection");
                    refToRASCon.TrafficOccurred += new TrafficOccurredDelegate(refToRASCon_TrafficOccurred);
                    refToRASCon.ConnectionStateChanged += new DialupConStateChangedDelegate(refToRASCon_ConnectionStateChanged);
                    isFirstTime = true;
                }
                // The flag must be true before Start, or the new thread would only spin in its
                // outer wait.
                startThread();
                objHandler.Log(LogInfoLevel.TRACE, "Beginning thread...", "CyreZo");
                thrdDialup.Start();
                isReady = ret = true;
                objHandler.Log(LogInfoLevel.INFO, "Device opened...", "CyreZo");
                // Raises code 11401 synchronously on the caller's thread.
                onDeviceInitialized(11401, "Device opened...");
            }
            catch (Exception e)
            {
                objHandler.Log(e, "CyreZo");
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                    // If anything above threw, ret is still false, so isReady ends false and the
                    // polling thread stays idle.
                    isReady = ret;
                }
            }
			return ret;
		}

		/// <summary>
		/// Closes the device and de-initializes the device.
		/// </summary>
		/// <exception cref="ZMException">Thrown if a problem occurred during shutdown.</exception>
		public override bool CloseDevice()
		{
			bool ret = false;
            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }
                try
                {
                    // Disconnecting first lets subscribers receive 10204 before the RAS connection
                    // is disposed.
                    if (connected)
                        InternalDisconnect();

                    objHandler.Log(LogInfoLevel.TRACE, "Dialup Thread State : " + thrdDialup.ThreadState.ToString(), "CyreZo");
                    // The flag is cleared only while the thread is waiting or sleeping. Setting
                    // the event then ends the outer loop once the inner loop has returned. If the
                    // thread has not ended within 5000 ms it is aborted and given another 5000 ms.
                    if ((thrdDialup.ThreadState & ThreadState.WaitSleepJoin) == ThreadState.WaitSleepJoin)
                        stopThread();
                    if ((thrdDialup.ThreadState & ThreadState.Stopped) != ThreadState.Stopped)
                    {
                        shutdownDevice.Set();
                        if (!thrdDialup.Join(TIMEOUT_VALUE))
                        {
                            objHandler.Log(LogInfoLevel.TRACE, "Aborting thread...", "CyreZo");
                            thrdDialup.Abort();
                            thrdDialup.Join(TIMEOUT_VALUE);
                        }
                        else
                            objHandler.Log(LogInfoLevel.TRACE, "Thread terminated normally.", "CyreZo");
                    }
                }
                catch (Exception e)
                {
                    objHandler.Log(e, "CyreZo");
                }
                finally
                {
                    // These clean-up steps run even if stopping the thread failed. Afterwards
                    // refToRASCon is null, so the connect and disconnect paths have no connection
                    // to use until OpenDevice makes a new one.
                    if (shutdownDevice != null)
                        shutdownDevice.Close();
                    refToRASCon.TrafficOccurred -= new TrafficOccurredDelegate(refToRASCon_TrafficOccurred);
                    refToRASCon.Dispose();
                    refToRASCon = null;
                }
                ret = true;
            }
            catch (Exception e)
            {
                objHandler.Log(e, "CyreZo");
                // Errors that escape the inner handling, such as from the clean-up steps, are
                // logged and rethrown as ZMException with the de-initialisation code.
                throw new ZMException((int)ExceptionCodes_Melsatia.CODE_DATA_DEINIT_EXCEP, "De-Initialization Error Occured", e);
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                    // Cleared so the next OpenDevice performs a full open instead of returning
                    // early.
                    openCalled = false;
                }
            }
			return ret;
		}

		public override bool PauseProcess()
		{
			// Pausing and resuming do nothing and always report success.
			return true;
		}

		public override bool ResumeProcess()
		{
			return true;
		}
		#endregion

		#region INetworkState Members
		/// <summary>
		/// Settable from outside as well as by the connect and disconnect paths.
		/// </summary>
		public NetworkStateType ActiveState
		{
			get {return m_netState;}
			set {m_netState = value;}
		}
		#endregion

		#region IConnection Members
		/// <summary>
		/// Connects to the specified profile.
		/// </summary>
		/// <param name="profile">The profile to connect to.</param>
		/// <exception cref="ZMException">Thrown if a problem occurred while connecting to the specified mobile profile.</exception>
		bool IConnection.Connect(CyreZo.Profile profile)
		{
			bool retVal = false;
            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }
                // The profile is cached before dialling. If the connect throws, it stays cached.
                profileName = profile.Name;
                zmProfile = profile;
                // The selected device must be a PCCardModem and the profile a DialupProfile. A
                // failed cast is not a ZMException, so it propagates unwrapped, and the finally
                // block still clears isCriticalActRunning.
                refToRASCon.ConnectSyncDlg(((PCCardModem)(this.SelectedDevice)).Name, ((DialupProfile)profile).DialupInformation, ((DialupProfile)profile).UserCredentials);
                retVal = true;
                // State and events are updated only after ConnectSyncDlg returns without throwing.
                m_netState = NetworkStateType.Connected;
                connected = true;
                if (ConnectionStateChanged != null)
                {
                    Delegate[] delarr = ConnectionStateChanged.GetInvocationList();
                    // BeginInvoke on a delegate with more than one target throws
                    // ArgumentException, so each subscriber is invoked on its own. Code 10202
                    // means a successful connect.
                    foreach (StateChangedDelegate del in delarr)
                        del.BeginInvoke(NetworkType.Dialup, 10202, "Dialup network connection successful.", null, null);
                }
                // The network-state event with code 10202 follows the connection event; both are
                // asynchronous.
                onNetworkStateChanged(10202, "Dialup network connection successful.", NetworkStateType.Connected);
            }
            catch (ZMException e)
            {
                retVal = false;
                // A ZMException from the RAS layer becomes a ConnectionException with code 50203.
                throw new ConnectionException(50203, "Cannot make connection.", e);
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                }
            }
			return retVal;
		}

		/// <summary>
		/// Disconnects the active mobile profile.
		/// </summary>
		/// <exception cref="ZMException">Thrown if a problem occurred while disconnecting.</exception>
		bool IConnection.Disconnect()
		{
			bool retVal = false;
            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }
                // InternalDisconnect raises the events and clears connected. The profile cache is
                // cleared afterwards, and only on success.
                retVal = InternalDisconnect();
                m_netState = NetworkStateType.Disconnected;
                profileName = "";
                zmProfile = null;
            }
            catch (Exception e)
            {
                // The state is forced to Disconnected even on failure. The error is rethrown as
                // code 50205 with the profile still cached.
                m_netState = NetworkStateType.Disconnected;
                throw new ConnectionException(50205, "Cannot disconnect.", e);
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                }
            }
			return retVal;
		}

		/// <summary>
		/// Aborts currently in-progress connect/disconnect process.
		/// </summary>
		/// <exception cref="ZMException">Thrown if a problem occurred while disconnecting.</exception>
		bool IConnection.AbortConnection()
		{
			bool retVal = false;
            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }
                // Same disconnect as Disconnect, but m_netState and the cached profile are left
                // untouched.
                retVal = InternalDisconnect();
            }
            catch (Exception e)
            {
                throw new ConnectionException(50205, "Cannot disconnect.", e);
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                }
            }
			return retVal;
		}

		/// <summary>
		/// Gets the current conection information.
		/// </summary>
		public CurrentConnectionInfo ConnectInfo
		{
			get {return curConInfo;}
		}
		#endregion

		#region IMediaState Members
		/// <summary>
		/// Whether the device media is available.
		/// </summary>
		public bool Available
		{
			get {return mediaAvailable;}
		}
		#endregion

		#region IRas Members

		/// <summary>
		/// Attaches to an already-open RAS connection handle and resets the cached connection info.
		/// Any exception is discarded without logging.
		/// </summary>
		public void RasInstance(IntPtr hRasConn)
		{
            try
            {
                // The handlers are detached and the old connection disposed, so it no longer
                // reports into this instance.
                if (refToRASCon != null)
                {
                    refToRASCon.TrafficOccurred -= new TrafficOccurredDelegate(refToRASCon_TrafficOccurred);
                    refToRASCon.ConnectionStateChanged -= new DialupConStateChangedDelegate(refToRASCon_ConnectionStateChanged);
                    refToRASCon.Dispose();
                    refToRASCon = null;
                }
                // The new connection gets the same handler pair that CloseDevice and this method
                // detach.
                refToRASCon = new RASConnection("ZMDialup Connection", hRasConn);
                refToRASCon.TrafficOccurred += new TrafficOccurredDelegate(refToRASCon_TrafficOccurred);
                refToRASCon.ConnectionStateChanged += new DialupConStateChangedDelegate(refToRASCon_ConnectionStateChanged);
                curConInfo = new CurrentConnectionInfo();
                curConInfo.IPAddress = "";
            }
            catch
            {
            }
		}
        #endregion
		#region Internal Methods
        /// <summary>
        /// Set-only. It replaces the cached profile without raising any event.
        /// </summary>
        public Profile ConnectedProfile
        {
            set
            {
                zmProfile = value;
            }
        }

		private void onDeviceInitialized(int code, string message)
		{
			// Called synchronously, once per successful OpenDevice.
			if (DeviceInitialized != null)
				DeviceInitialized(NetworkType.Dialup, code, message);
		}

        /// <summary>
		/// Actual disconnection handling process.
		/// </summary>
		/// <returns></returns>
		private bool InternalDisconnect()
		{
            bool retVal = false;
            if (refToRASCon != null)
            {
                refToRASCon.Disconnect(false);
                retVal = true;
                if (ConnectionStateChanged != null)
                {
                    Delegate[] delarr = ConnectionStateChanged.GetInvocationList();
                    // Each subscriber is invoked on its own, as in Connect. Code 10204 reports the
                    // disconnect.
                    foreach (StateChangedDelegate del in delarr)
                        del.BeginInvoke(NetworkType.Dialup, 10204, "Dialup network disconnection successful.", null, null);
                }
                // Cleared here so the RAS disconnect handler does not report this same disconnect
                // a second time.
                connected = false;
                onNetworkStateChanged(10204, "Dialup network disconnection successful.", NetworkStateType.Disconnected);
            }
            else
                throw new ZMException(50203, "Invalid connection reference.");
			return retVal;
		}

		/// <summary>
		/// Handles traffic DataOccurance event of RAS Manager. 
		/// </summary>
		private void refToRASCon_TrafficOccurred(NetworkType networkType, int sentbytes, int recdbytes)
		{
            if (TrafficOccurred != null)
            {
                if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
                    refToRASCon.GetConnectionInfo(ref curConInfo.IPAddress);
                // Traffic is forwarded only when someone subscribes; otherwise the IP lookup is
                // skipped too.
                Delegate[] delarr = TrafficOccurred.GetInvocationList();
                foreach (TrafficOccurredDelegate del in delarr)
                    del.BeginInvoke(NetworkType.Dialup, sentbytes, recdbytes, null, null);
            }
		}

		/// <summary>
		/// Handles connection state changes of the RAS connection.
		/// </summary>
		private void refToRASCon_ConnectionStateChanged(DialupConnectionState newState, uint error)
		{
            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }
                // Reacts only to a disconnect while connected is true, which covers drops not
                // started through InternalDisconnect. The same events are raised, and the profile
                // cache is cleared as Disconnect does.
                if (newState == DialupConnectionState.DialupStateDisconnected && connected)
                {
                    if (ConnectionStateChanged != null)
                    {
                        Delegate[] delarr = ConnectionStateChanged.GetInvocationList();
                        foreach (StateChangedDelegate del in delarr)
                            del.BeginInvoke(NetworkType.Dialup, 10204, "Dialup network disconnection successful.", null, null);
                    }
                    connected = false;
                    onNetworkStateChanged(10204, "Dialup network disconnection successful.", NetworkStateType.Disconnected);

                    //Clear all cached values of the current profile.
                    m_netState = NetworkStateType.Disconnected;
                    profileName = "";
                    zmProfile = null;
                }
            }
            catch (Exception e)
            {
                m_netState = NetworkStateType.Disconnected;
                // The error surfaces as a ConnectionException with code 50205 on whichever thread
                // the RAS connection raised the event.
                throw new ConnectionException(50205, "Cannot disconnect.", e);
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                }
            }
		}
		#endregion
	}
}
