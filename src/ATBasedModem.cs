using System;
using System.IO;
using System.Text;

namespace CyreZo
{
	/// <summary>
	/// Talks to a modem on a serial port with AT commands.
	/// </summary>
	public class ATBasedModem
	{
		/// <summary>
		/// The Win32 device namespace that callers put before the port.
		/// </summary>
		private const string DEVICE_PREFIX = "\\\\.\\";
		private const int TIMEOUT_VALUE = 3000;
		private static readonly string[] RESULT_CODES = {"OK", "ERROR", "NO DIALTONE", "NO CARRIER", "BUSY", "NO ANSWER", "CONNECT"};
		private FileStream port;

		/// <summary>
		/// Opens the port, the device's own path, for reading and writing.
		/// </summary>
		public void Open(string portName)
		{
			if (portName.StartsWith(DEVICE_PREFIX))
				portName = portName.Substring(DEVICE_PREFIX.Length);
			port = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite);
		}

		/// <summary>
		/// Sends a command and returns the modem's final result code.
		/// </summary>
		/// <exception cref="TimeoutException">Thrown if no result code came in time.</exception>
		public string Write(string command)
		{
			byte[] data = Encoding.ASCII.GetBytes(command + "\r");
			port.Write(data, 0, data.Length);
			port.Flush();
			byte[] buffer = new byte[256];
			string answer = "";
			DateTime deadline = DateTime.Now.AddMilliseconds(TIMEOUT_VALUE);
			while (true)
			{
				string[] lines = answer.Split('\r', '\n');
				// The last piece may be a line that is still coming.
				for (int i = 0; i < lines.Length - 1; i++)
				{
					foreach (string code in RESULT_CODES)
					{
						if (lines[i].Trim().StartsWith(code))
							return lines[i].Trim();
					}
				}
				IAsyncResult read = port.BeginRead(buffer, 0, buffer.Length, null, null);
				int wait = (int)(deadline - DateTime.Now).TotalMilliseconds;
				if (wait <= 0 || !read.AsyncWaitHandle.WaitOne(wait, false))
					throw new TimeoutException("No answer to " + command);
				int count = port.EndRead(read);
				if (count == 0)
					throw new TimeoutException("No answer to " + command);
				answer += Encoding.ASCII.GetString(buffer, 0, count);
			}
		}

		/// <summary>
		/// Closes the port, if it was opened.
		/// </summary>
		public void Close()
		{
			if (port != null)
				port.Close();
			port = null;
		}
	}
}
