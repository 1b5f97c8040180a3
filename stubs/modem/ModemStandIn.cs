// Stand-in for the dial-up modem device, which is not on this machine. It opens a
// pseudo-terminal, prints the slave's path (the port to give PCCardModem) and answers AT
// commands there. Each Enter on standard input plugs or unplugs the phone line.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CyreZo.Stubs
{
	/// <summary>
	/// A modem on a pseudo-terminal: ATDT gives OK while the line has a dial tone and
	/// NO DIALTONE while it is unplugged; other AT commands give OK.
	/// </summary>
	public class ModemStandIn
	{
		[DllImport("libc")]
		private static extern int grantpt(int fd);
		[DllImport("libc")]
		private static extern int unlockpt(int fd);
		[DllImport("libc")]
		private static extern IntPtr ptsname(int fd);

		private FileStream master;
		private string port;
		private volatile bool plugged = true;

		public ModemStandIn()
		{
			master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite);
			int fd = master.SafeFileHandle.DangerousGetHandle().ToInt32();
			if (grantpt(fd) != 0 || unlockpt(fd) != 0)
				throw new IOException("Cannot unlock the pseudo-terminal.");
			port = Marshal.PtrToStringAnsi(ptsname(fd));
			Thread answer = new Thread(new ThreadStart(Answer));
			answer.IsBackground = true;
			answer.Start();
		}

		/// <summary>
		/// The slave's path.
		/// </summary>
		public string Port
		{
			get {return port;}
		}

		/// <summary>
		/// Whether the phone line is plugged in and gives a dial tone.
		/// </summary>
		public bool Plugged
		{
			get {return plugged;}
			set {plugged = value;}
		}

		private void Answer()
		{
			byte[] buffer = new byte[256];
			string line = "";
			while (true)
			{
				try
				{
					int count = master.Read(buffer, 0, buffer.Length);
					foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
					{
						if (c != '\r')
							line += c;
						else
						{
							Reply(line.Trim().ToUpperInvariant());
							line = "";
						}
					}
				}
				catch (IOException)
				{
					// EIO while no one has the port open.
					Thread.Sleep(100);
				}
			}
		}

		private void Reply(string command)
		{
			// Lines that are no AT command, such as the port's echo of a reply, are ignored.
			if (!command.StartsWith("AT"))
				return;
			string result = "OK";
			if (command.StartsWith("ATDT") && !plugged)
				result = "NO DIALTONE";
			byte[] reply = Encoding.ASCII.GetBytes("\r\n" + result + "\r\n");
			master.Write(reply, 0, reply.Length);
			master.Flush();
		}

		public static void Main()
		{
			ModemStandIn modem = new ModemStandIn();
			Console.WriteLine(modem.Port);
			while (Console.ReadLine() != null)
			{
				modem.Plugged = !modem.Plugged;
				Console.WriteLine(modem.Plugged ? "Line plugged" : "Line unplugged");
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
