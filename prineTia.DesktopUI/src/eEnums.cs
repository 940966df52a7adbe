using prineTia.Framework;
using SQLite;

namespace prineTia.DesktopUI
{
	/// <summary>
	/// Valid connectors
	/// </summary>
	public class eConnectorType
	{
		/// <summary>
		/// Connector type = serial port
		/// </summary>
		public const string	eSerial		= "serial";
		/// <summary>
		/// Connector type = socket port
		/// </summary>
		public const string	eSocket		= "socket";
		/// <summary>
		/// Connector type = file
		/// </summary>
		public const string	eFileIO		= "file";
		/// <summary>
		/// Connector type = dialup modem
		/// </summary>
		public const string	eModem		= "modem";
		/// <summary>
		/// Connector type = printer
		/// </summary>
		public const string	ePrinter	= "printer";
	}

	/// <summary>
	/// Defines instrument table
	/// </summary>
	[TableAttribute("Instruments")]
	public class	iInstruments
	{
		/// <summary>
		/// Part number
		/// </summary>
		public string	pn
		{
			get;
			set;
		}
		/// <summary>
		/// Instrument name
		/// </summary>
		public string	name
		{
			get;
			set;
		}
		/// <summary>
		/// Description
		/// </summary>
		public string	descr
		{
			get;
			set;
		}
		/// <summary>
		/// Acceptable connection type
		/// </summary>
		public string	connector_type
		{
			get;
			set;
		}
		/// <summary>
		/// How to take data from instrument
		/// </summary>
		public string	download_type
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Host table
	/// </summary>
	[TableAttribute("hosts")]
	public class	iHosts
	{
		/// <summary>
		/// Part number
		/// </summary>
		public string	pn
		{
			get;
			set;
		}
		/// <summary>
		/// Device name
		/// </summary>
		public string	name
		{
			get;
			set;
		}
		/// <summary>
		/// Description
		/// </summary>
		public string	descr
		{
			get;
			set;
		}
		/// <summary>
		/// Host type
		/// </summary>
		public string	type
		{
			get;
			set;
		}
		/// <summary>
		/// Connector type
		/// </summary>
		public string	connector_type
		{
			get;
			set;
		}
	}
	/// <summary>
	/// Defines the device table
	/// </summary>
	[TableAttribute("devices")]
	public class	iDevices
	{
		/// <summary>
		/// Part number
		/// </summary>
		public string	pn
		{
			get;
			set;
		}
		/// <summary>
		/// Device name
		/// </summary>
		public string	name
		{
			get;
			set;
		}
		/// <summary>
		/// Description
		/// </summary>
		public string	descr
		{
			get;
			set;
		}
		/// <summary>
		/// Device type
		/// </summary>
		public string	type
		{
			get;
			set;
		}
		/// <summary>
		/// Connection type
		/// </summary>
		public string	connector_type
		{
			get;
			set;
		}
	}
	/// <summary>
	/// Defines the connector table
	/// </summary>
	[TableAttribute("connectors")]
	public class	iConnectors
	{
		/// <summary>
		/// Instrument name
		/// </summary>
		public string	name
		{
			get;
			set;
		}
		/// <summary>
		/// Connector type
		/// </summary>
		public string	connType
		{
			get;
			set;
		}
	}
}
