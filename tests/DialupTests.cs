/*
 * Drives the Dialup plug-in end to end through the host's calls and checks the events it raises.
 * Each test gets a new Dialup on a ModemStandIn port that all tests share. Each test calls
 * OpenDevice, Connect, Disconnect, AbortConnection, RasInstance or CloseDevice. Every handler
 * turns an event into a short string in a BlockingCollection. Expect waits for the first string
 * with a given prefix, so tests check codes and order without tripping over unrelated events.
 * Dispose closes the device after each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using CyreZo;
using CyreZo.Stubs;
using Xunit;

// Dialup through the host's calls, with the modem stand-in on a pseudo-terminal and the RAS
// stand-in on this machine's interfaces. The tests of one class run one at a time.
public class DialupTests : IDisposable
{
	/// <summary>
	/// Static, so one pseudo-terminal serves every test; xUnit builds a new DialupTests for each
	/// test, which is why the constructor resets the shared line to plugged.
	/// </summary>
	private static readonly ModemStandIn modem = new ModemStandIn();
	private readonly BlockingCollection<string> events = new BlockingCollection<string>();
	/// <summary>
	/// Events already taken from the collection that no Expect has matched yet, kept in arrival
	/// order.
	/// </summary>
	private readonly List<string> pending = new List<string>();
	private readonly Dialup dialup = new Dialup();

	public DialupTests()
	{
		modem.Plugged = true;
		// LineDrop_ReportsDisconnected sets DIALUP_LINK to dialup0; clearing it here makes the
		// link default to lo for every other test.
		Environment.SetEnvironmentVariable("DIALUP_LINK", null);
		PCCardModem device = new PCCardModem();
		device.Name = "Test modem";
		device.Port = modem.Port;
		dialup.SelectedDevice = device;
		dialup.DeviceInitialized += (type, code, message) => events.Add("Device " + code + " " + message);
		dialup.MediaStateChanged += (type, code, message) => events.Add("Media " + code + " " + message);
		dialup.ConnectionStateChanged += (type, code, message) => events.Add("Connection " + code);
		dialup.NetworkStateChanged += (type, code, message, state) => events.Add("Network " + code + " " + state);
		dialup.TrafficOccurred += (type, sent, received) => events.Add("Traffic " + type);
	}

	public void Dispose()
	{
		try
		{
			dialup.CloseDevice();
		}
		catch (ZMException)
		{
			// A second close fails: the close test has closed it already.
		}
	}

	private IConnection Connection
	{
		get { return dialup; }
	}

	private static DialupProfile Profile(string phoneNumber)
	{
		DialupProfile profile = new DialupProfile();
		profile.Name = "Test";
		profile.DialupInformation = new DialupInformation();
		profile.DialupInformation.PhoneNumber = phoneNumber;
		profile.UserCredentials = new UserCredentials();
		profile.UserCredentials.UserName = "user";
		profile.UserCredentials.Password = "secret";
		return profile;
	}

	// Waits up to ten seconds for an event that starts with the text and takes it; the others
	// stay for later calls.
	private void Expect(string text)
	{
		DateTime deadline = DateTime.Now.AddSeconds(10);
		string next;
		// For example, with Device and Traffic events pending, Expect("Media") keeps moving events
		// into pending until one starts with Media, then removes only that one and leaves the
		// other two.
		while (pending.FindIndex(e => e.StartsWith(text)) < 0)
		{
			// Math.Max holds the wait at 0 once the deadline has passed, since -1 would wait
			// without end and any other negative value would throw.
			if (!events.TryTake(out next, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
				Assert.Fail("No event " + text);
			pending.Add(next);
		}
		pending.RemoveAt(pending.FindIndex(e => e.StartsWith(text)));
	}

	private static void Ip(string arguments)
	{
		Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
		ip.WaitForExit();
		Assert.Equal(0, ip.ExitCode);
	}

	[Fact]
	public void OpenDevice_ReportsDeviceAndDialTone()
	{
		Assert.True(dialup.OpenDevice());
		Expect("Device 11401 Device opened...");
		Expect("Media 11402 Media availability changed. New status: True");
		Assert.True(dialup.Available);
	}

	[Fact]
	public void OpenDevice_WithLineUnplugged_ReportsOnlyNoMedia()
	{
		modem.Plugged = false;
		dialup.OpenDevice();
		Expect("Media 11403 Media availability changed. New status: False");
		Thread.Sleep(2000);
		// Two more seconds pass after the first report with no further Media event, so an
		// unplugged line that stays unplugged is reported once.
		Assert.DoesNotContain(events, e => e.StartsWith("Media"));
	}

	[Fact]
	public void LineUnplugged_WhileConnected_ReportsNoMedia()
	{
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		// Connect must report the media as unavailable and then available again before the unplug
		// is seen.
		Expect("Media 11403");
		Expect("Media 11402");
		modem.Plugged = false;
		Expect("Media 11403 Media availability changed. New status: False");
		Assert.False(dialup.Available);
	}

	[Fact]
	public void Connect_ReportsConnectedToEverySubscriber()
	{
		// The constructor already subscribed one handler, so each connection event now adds two
		// Connection strings, and both must arrive.
		dialup.ConnectionStateChanged += (type, code, message) => events.Add("Connection " + code);
		dialup.OpenDevice();
		Assert.True(Connection.Connect(Profile("5551234")));
		Expect("Connection 10202");
		Expect("Connection 10202");
		Expect("Network 10202 Connected");
		Assert.Equal(NetworkStateType.Connected, dialup.ActiveState);
	}

	[Fact]
	public void Connect_WithoutSubscribers_MarksConnected()
	{
		Dialup bare = new Dialup();
		bare.SelectedDevice = dialup.SelectedDevice;
		bare.OpenDevice();
		Assert.True(((IConnection)bare).Connect(Profile("5551234")));
		Assert.Equal(NetworkStateType.Connected, bare.ActiveState);
		// Subscribed only after Connect, so this handler sees just the disconnection that closing
		// a connected device must report.
		bare.NetworkStateChanged += (type, code, message, state) => events.Add("Network " + code);
		bare.CloseDevice();
		Expect("Network 10204");
	}

	[Fact]
	public void Connect_WithoutPhoneNumber_ThrowsConnectionException()
	{
		dialup.OpenDevice();
		ConnectionException e = Assert.Throws<ConnectionException>(() => Connection.Connect(Profile("")));
		// The failure must come as code 50203, with a ZMException as its inner exception.
		Assert.Equal(50203, e.Code);
		Assert.IsType<ZMException>(e.InnerException);
	}

	[Fact]
	public void Traffic_IsReportedWithTheIPAddress()
	{
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Expect("Traffic Dialup");
		// With DIALUP_LINK cleared the link is lo, whose IPv4 address is 127.0.0.1.
		Assert.Equal("127.0.0.1", Connection.ConnectInfo.IPAddress);
	}

	[Fact]
	public void LineDrop_ReportsDisconnected()
	{
		// A veth pair with both ends up is not down. Deleting dialup0 removes the pair, so the
		// link disappears while connected and the plug-in must report the disconnection.
		Ip("link add dialup0 type veth peer name dialup1");
		Ip("link set dialup0 up");
		Ip("link set dialup1 up");
		Environment.SetEnvironmentVariable("DIALUP_LINK", "dialup0");
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Ip("link del dialup0");
		Expect("Connection 10204");
		Expect("Network 10204 Disconnected");
		Assert.Equal(NetworkStateType.Disconnected, dialup.ActiveState);
	}

	[Fact]
	public void Disconnect_ReportsDisconnectedAndClearsTheIPAddress()
	{
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Expect("Traffic Dialup");
		Assert.True(Connection.Disconnect());
		Expect("Connection 10204");
		Expect("Network 10204 Disconnected");
		Assert.Equal(NetworkStateType.Disconnected, dialup.ActiveState);
		Assert.Equal("", Connection.ConnectInfo.IPAddress);
	}

	[Fact]
	public void AbortConnection_HangsUp()
	{
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Assert.True(Connection.AbortConnection());
		Expect("Connection 10204");
	}

	[Fact]
	public void RasInstance_ReportsTrafficOfTheAdoptedConnection()
	{
		dialup.OpenDevice();
		// The handle is lo's interface index, which the RASConnection handle constructor matches
		// against each interface's IPv4 index.
		dialup.RasInstance(new IntPtr(int.Parse(File.ReadAllText("/sys/class/net/lo/ifindex"))));
		Expect("Traffic Dialup");
	}

	[Fact]
	public void CloseDevice_EndsTheThread_AndTheDeviceOpensAgain()
	{
		dialup.OpenDevice();
		Assert.True(dialup.CloseDevice());
		// Reflection reads the private thrdDialup field; after CloseDevice that thread must have
		// ended.
		Thread thread = (Thread)typeof(Dialup).GetField("thrdDialup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialup);
		Assert.False(thread.IsAlive);
		// Disconnecting a closed device fails with code 50205, yet the device must open and
		// connect again afterwards.
		ConnectionException e = Assert.Throws<ConnectionException>(() => Connection.Disconnect());
		Assert.Equal(50205, e.Code);
		Assert.True(dialup.OpenDevice());
		Expect("Media 11402");
		Assert.True(Connection.Connect(Profile("5551234")));
	}
}
