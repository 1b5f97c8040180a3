using System;

namespace CyreZo
{
	/// <summary>
	/// A connection profile.
	/// </summary>
	public class Profile
	{
		private string name;

		public string Name
		{
			get {return name;}
			set {name = value;}
		}
	}

	/// <summary>
	/// The number that a dial-up profile dials.
	/// </summary>
	public class DialupInformation
	{
		private string phoneNumber;

		public string PhoneNumber
		{
			get {return phoneNumber;}
			set {phoneNumber = value;}
		}
	}

	/// <summary>
	/// The user name and password of a dial-up profile.
	/// </summary>
	public class UserCredentials
	{
		private string userName;
		private string password;

		public string UserName
		{
			get {return userName;}
			set {userName = value;}
		}

		public string Password
		{
			get {return password;}
			set {password = value;}
		}
	}

	/// <summary>
	/// A profile that is connected through a modem and RAS.
	/// </summary>
	public class DialupProfile : Profile
	{
		private DialupInformation dialupInformation;
		private UserCredentials userCredentials;

		public DialupInformation DialupInformation
		{
			get {return dialupInformation;}
			set {dialupInformation = value;}
		}

		public UserCredentials UserCredentials
		{
			get {return userCredentials;}
			set {userCredentials = value;}
		}
	}

	/// <summary>
	/// What is known of the active connection.
	/// </summary>
	public class CurrentConnectionInfo
	{
		public string IPAddress;
	}

	/// <summary>
	/// A modem device.
	/// </summary>
	public class PCCardModem
	{
		private string name;
		private string port;

		/// <summary>
		/// The modem's RAS device name.
		/// </summary>
		public string Name
		{
			get {return name;}
			set {name = value;}
		}

		/// <summary>
		/// The modem's serial port.
		/// </summary>
		public string Port
		{
			get {return port;}
			set {port = value;}
		}
	}
}
