using System;
using System.Collections.Concurrent;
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
	private static readonly ModemStandIn modem = new ModemStandIn();
	private readonly BlockingCollection<string> events = new BlockingCollection<string>();
	private readonly Dialup dialup = new Dialup();

	public DialupTests()
	{
		modem.Plugged = true;
		Environment.SetEnvironmentVariable("DIALUP_LINK", null);
		PCCardModem device = new PCCardModem();
		device.Name = "Test modem";
		device.Port = modem.Port;
		dialup.SelectedDevice = device;
		dialup.MediaStateChanged += (type, code, message) => events.Add("Media " + code + " " + message);
		dialup.ConnectionStateChanged += (type, code, message) => events.Add("Connection " + code);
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

	// Waits for an event that starts with the text, passing over the others.
	private void Expect(string text)
	{
		string next;
		while (events.TryTake(out next, 10000))
			if (next.StartsWith(text))
				return;
		Assert.Fail("No event " + text);
	}

	private static void Ip(string arguments)
	{
		Process ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false });
		ip.WaitForExit();
		Assert.Equal(0, ip.ExitCode);
	}

	[Fact]
	public void OpenDevice_ReportsMedia()
	{
		Assert.True(dialup.OpenDevice());
		Expect("Media 1140");
	}

	[Fact]
	public void Connect_ReportsConnected()
	{
		dialup.OpenDevice();
		Assert.True(Connection.Connect(Profile("5551234")));
		Expect("Connection 10202");
		Assert.Equal(NetworkStateType.Connected, dialup.ActiveState);
	}

	[Fact]
	public void Connect_WithoutPhoneNumber_ThrowsConnectionException()
	{
		dialup.OpenDevice();
		ConnectionException e = Assert.Throws<ConnectionException>(() => Connection.Connect(Profile("")));
		Assert.Equal(50203, e.Code);
		Assert.IsType<ZMException>(e.InnerException);
	}

	[Fact]
	public void Traffic_IsReportedWithTheIPAddress()
	{
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Expect("Traffic Dialup");
		Assert.Equal("127.0.0.1", Connection.ConnectInfo.IPAddress);
	}

	[Fact]
	public void LineDrop_ReportsDisconnected()
	{
		Ip("link add dialup0 type veth peer name dialup1");
		Ip("link set dialup0 up");
		Ip("link set dialup1 up");
		Environment.SetEnvironmentVariable("DIALUP_LINK", "dialup0");
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Ip("link del dialup0");
		Expect("Connection 10204");
		Assert.Equal(NetworkStateType.Disconnected, dialup.ActiveState);
	}

	[Fact]
	public void Disconnect_ReportsDisconnected()
	{
		dialup.OpenDevice();
		Connection.Connect(Profile("5551234"));
		Assert.True(Connection.Disconnect());
		Expect("Connection 10204");
		Assert.Equal(NetworkStateType.Disconnected, dialup.ActiveState);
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
		dialup.RasInstance(new IntPtr(int.Parse(File.ReadAllText("/sys/class/net/lo/ifindex"))));
		Expect("Traffic Dialup");
	}

	[Fact]
	public void CloseDevice_EndsTheThread()
	{
		dialup.OpenDevice();
		Assert.True(dialup.CloseDevice());
		Thread thread = (Thread)typeof(Dialup).GetField("thrdDialup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialup);
		Assert.False(thread.IsAlive);
		ConnectionException e = Assert.Throws<ConnectionException>(() => Connection.Disconnect());
		Assert.Equal(50205, e.Code);
	}
}
