using System;

namespace CyreZo
{
	/// <summary>
	/// An error of the connection manager, with its code.
	/// </summary>
	public class ZMException : Exception
	{
		private int code;

		public ZMException(int code, string message) : base(message)
		{
			this.code = code;
		}

		public ZMException(int code, string message, Exception inner) : base(message, inner)
		{
			this.code = code;
		}

		public int Code
		{
			get {return code;}
		}
	}

	/// <summary>
	/// An error while connecting or disconnecting a profile.
	/// </summary>
	public class ConnectionException : ZMException
	{
		public ConnectionException(int code, string message, Exception inner) : base(code, message, inner)
		{
		}
	}
}
