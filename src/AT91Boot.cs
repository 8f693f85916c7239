/*
 * Drives a board's serial boot monitor with short ASCII commands and raw data transfers over one
 * shared SerialPort. Scan finds candidate ports through WMI, and Open configures the port and
 * confirms the target with an "N#" handshake. The read and write helpers, GetVersion and Go each
 * build a command string and pass it to Execute, which writes it and, when a reply buffer is
 * given, reads into it. Close sends "T#" and then releases the port. A command only works after
 * Open has succeeded, and a failure comes back as an ErrCode rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace DorreTor
{
	public static class AT91Boot
	{
		// Error codes
		public enum ErrCode
		{
			AT91C_BOOT_OK = 0,
			AT91C_BOOT_BAD_HANDLE = 0xF001,
			AT91C_BOOT_BAD_ADDRESS,
			AT91C_BOOT_BAD_SIZE,
			AT91C_BOOT_COMM_NOT_OPEN,
			AT91C_BOOT_TARGET_NOT_RESPONDING
		}

		// Variables
		const int VENDOR_ID = 0x03eb;
		const int PRODUCT_ID = 0x6124;
		/// <summary>
		/// The one port that every command uses, so only one target can be connected at a time, and
		/// Open reconfigures this same instance.
		/// </summary>
		private static SerialPort comm = new SerialPort();

		/// <summary>
		/// Passes straight through to the port's ReadTimeout. Open resets it to 1000 ms, so any
		/// value set before Open is lost.
		/// </summary>
		public static int ResponseTimeout
		{
			get{ return comm.ReadTimeout; }
			set{ comm.ReadTimeout = value; }
		}

		// Trace Define
		public static Trace Trace;
		/// <summary>
		/// Gives this class its own Trace and prefixes every message with "[AT91Boot]".
		/// </summary>
		static AT91Boot()
		{
			Trace = new Trace();
			Trace.Format = (s) => "[AT91Boot] " + s;
		}

		// Support functions
		// Execute quick command
		private static ErrCode Execute(byte[] command, byte[] response, bool unknownLength = false )
		{
			// A null response means the command is written and no reply is awaited. Only
			// IOException and TimeoutException are caught, so any other exception reaches the
			// caller.
			if( ! comm.IsOpen )
			{
				Trace.Error( "Port not open" );
				return ErrCode.AT91C_BOOT_COMM_NOT_OPEN;
			}

			try
			{
				/*************************************       WRITE         ***************************************/
				//Send command
				comm.Write( command, 0, command.Length );
				/*************************************       READ         ***************************************/
				//Wait response
				if( response != null )
				{
					int offset = 0;
					// A single Read can return fewer bytes than asked for, so the loop keeps
					// reading until the whole buffer is filled. If no byte arrives within
					// ReadTimeout, a TimeoutException leaves the loop.
					if( !unknownLength )
					{
						do
						{
							offset += comm.Read( response, offset, response.Length - offset );
						}
						while( offset != response.Length );
					}
					else //When the response length is unknown we need to read in an alternate way
					{
						// Whatever has arrived after 100 ms is taken in one Read, and the rest of
						// the buffer stays zero.
						Thread.Sleep( 100 );
						comm.Read( response, 0, response.Length ); //read all the received data from the serial port
					}
				}
				return ErrCode.AT91C_BOOT_OK;
			}
			catch( System.IO.IOException e )
			{
				Trace.Error(e.Message);
				// An I/O failure on the port is reported as a bad handle.
				return ErrCode.AT91C_BOOT_BAD_HANDLE;
			}
			catch( TimeoutException e )
			{
				Trace.Error(e.Message);
				// A timeout is reported as the target not responding. When the buffer is only
				// partly filled, those bytes stay in it.
				return ErrCode.AT91C_BOOT_TARGET_NOT_RESPONDING;
			}
		}

		// Public functions
		public static string[] Scan()
		{
			List<string> names = new List<string>();

			try
			{
				// Lists every serial port Windows knows about and keeps only those whose
				// PNPDeviceID carries both the vendor and the product tag.
				using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
				{
					foreach( ManagementBaseObject device in searcher.Get().Cast<ManagementBaseObject>() )
					{
						var PNPDeviceID = device["PNPDeviceID"].ToString();
						// X4 pads to four uppercase hex digits, so VENDOR_ID becomes "VID_03EB"
						// and PRODUCT_ID becomes "PID_6124" before the substring test.
						if(PNPDeviceID.Contains(string.Format("VID_{0}", VENDOR_ID.ToString("X4"))) &&
						   PNPDeviceID.Contains(string.Format("PID_{0}", PRODUCT_ID.ToString("X4"))))
						{
							names.Add(device["DeviceID"].ToString());
							Trace.Debug(string.Format(
												  "{0} ({1}) {{{2}}}",
												  device["Description"],
												  device["DeviceID"],
												  device["PNPDeviceID"]));
                        }
					}
				}
			}
			catch { }
			// An exception, such as WMI being unavailable or a device without one of the read
			// properties, ends the scan quietly and returns the names collected so far.
			return names.ToArray();
		}

		public static ErrCode Open(string portName)
		{
			if( portName == null )
			{
				return ErrCode.AT91C_BOOT_BAD_HANDLE;
			}
			try
			{
				// A port that is already open is closed first, with a 100 ms pause after it,
				// because PortName and the buffer sizes cannot be changed while the port is open.
				if( comm.IsOpen )
				{
					comm.Close();
					Thread.Sleep(100);
                }
				//Configure serial port
				comm.PortName = portName;
				comm.DataBits = 8;
				comm.Parity = Parity.None;
				comm.StopBits = StopBits.One;
				comm.BaudRate = 921600;
				comm.ReadTimeout = 1000;
				comm.WriteTimeout = 1000;
				// 0x8000 is 32768 bytes. GetVersion sizes its buffer to this, as the reply length is
				// unknown.
				comm.WriteBufferSize = 0x8000;
				comm.ReadBufferSize = 0x8000;
				//Open com
				comm.Open();
				Trace.Info("Port '" + portName + "' open");
			}
			catch(Exception e )
			{
				Trace.Error( e.Message );
				return ErrCode.AT91C_BOOT_COMM_NOT_OPEN;
			}

			// Stale bytes in either buffer would otherwise be taken as part of the two-byte
			// handshake reply.
			comm.DiscardOutBuffer();
			comm.DiscardInBuffer();
	
			// Send N#
			byte[] N = Encoding.ASCII.GetBytes( "N#" );
			byte[] Nresponse = new byte[2];
			// "N#" is written and exactly two reply bytes are awaited, so a silent target ends in
			// a timeout after ReadTimeout.
			ErrCode ret = Execute( N, Nresponse );
			if( ret == ErrCode.AT91C_BOOT_OK )
			{
				// The expected reply is 0x0A then 0x0D. The port is closed when either byte
				// differs.
				if( Nresponse[0] != 0x0A || 
					Nresponse[1] != 0x0D )
				{
					Trace.Error("No response");
					try {
						comm.Close();
						Thread.Sleep(100);
						Trace.Info("Port closed");
					}
					catch (Exception e) {
						Trace.Error(e.Message);
					}

					return ErrCode.AT91C_BOOT_TARGET_NOT_RESPONDING;
				}
			}
			else if (ret != ErrCode.AT91C_BOOT_COMM_NOT_OPEN)
            {
				// A write or read failure closes the port again. COMM_NOT_OPEN skips this step
				// because there is no open port to close.
				try {
					comm.Close();
					Thread.Sleep(100);
					Trace.Info("Port closed");
				}
				catch (Exception e)
				{
					Trace.Error(e.Message);
				}
			}

			return ret;
		}

		public static ErrCode GetVersion(out string version )
		{
			version = "";
			// Send V#
			byte[] V = Encoding.ASCII.GetBytes( "V#" );
			// The buffer is as large as the read buffer, 32768 after Open, so any reply that fits
			// in one Read is caught whole.
			byte[] Vresponse = new byte[comm.ReadBufferSize];
			ErrCode ret = Execute( V, Vresponse, true );
			if(ret == ErrCode.AT91C_BOOT_OK )
			{
				// The bytes past the reply are still zero. Trimming removes them together with
				// trailing CR and LF characters.
				version = Encoding.ASCII.GetString( Vresponse ).TrimEnd( '\r', '\n', '\0' );
			}
			return ret;
		}

		public static ErrCode WriteInt(uint address, uint value)
		{
			// The address and value are written as eight uppercase hex digits each, so
			// WriteInt(0x400E1800, 0xA5000001) sends "W400E1800,A5000001#". No reply is read.
			byte[] W = Encoding.ASCII.GetBytes( 'W' + address.ToString("X8") + ',' + value.ToString("X8") + '#' );
			return Execute( W, null );
		}

		public static ErrCode ReadInt(uint address, out uint value)
		{
			value = 0;
			byte[] w = Encoding.ASCII.GetBytes( 'w' + address.ToString("X8") + ",4#" );
			byte[] response = new byte[4];
			ErrCode ret = Execute( w, response );
			if( ret == ErrCode.AT91C_BOOT_OK )
			{
				// The four reply bytes are assembled in the host's byte order by BitConverter.
				value = BitConverter.ToUInt32( response, 0 );
			}
			return ret;
		}

		public static ErrCode WriteShort( uint address, ushort value)
		{
			// The same pattern for 16 bits, with the value in four hex digits, for example
			// "H20000000,00FF#".
			byte[] H = Encoding.ASCII.GetBytes( 'H' + address.ToString("X8") + ',' + value.ToString("X4") + '#' );
			return Execute( H, null );
		}

		public static ErrCode ReadShort( uint address, out ushort value)
		{
			value = 0;
			byte[] h = Encoding.ASCII.GetBytes( 'h' + address.ToString("X8") + ",2#" );
			byte[] response = new byte[2];
			ErrCode ret = Execute( h, response );
			if( ret == ErrCode.AT91C_BOOT_OK )
			{
				value = BitConverter.ToUInt16( response, 0 );
			}
			return ret;
		}

		public static ErrCode WriteByte( uint address, byte value)
		{
			// The same pattern for one byte, with the value in two hex digits.
			byte[] O = Encoding.ASCII.GetBytes( 'O' + address.ToString("X8") + ',' + value.ToString("X2") + '#' );
			return Execute(O, null);
		}

		public static ErrCode ReadByte( uint address, out byte value)
		{
			value = 0;
			byte[] o = Encoding.ASCII.GetBytes( 'o' + address.ToString("X8") + ",1#" );
			byte[] response = new byte[1];
			ErrCode ret = Execute( o, response );
			if( ret == ErrCode.AT91C_BOOT_OK )
			{
				value = response[0];
			}
			return ret;
		}

		public static ErrCode WriteData(uint address, byte[] data)
		{
			if( data == null )
			{
				return ErrCode.AT91C_BOOT_BAD_HANDLE;
			}

			// The header names the address and the payload length in eight hex digits. A 300-byte
			// array gives ",0000012C#".
			byte[] S = Encoding.ASCII.GetBytes( 'S' + address.ToString("X8") + ',' + data.Length.ToString("X8") + '#' );
			ErrCode ret = Execute( S, null );
			if(ret == ErrCode.AT91C_BOOT_OK )
			{
				// The raw bytes follow as a second write only when the header went out. Neither
				// write waits for a reply.
				ret = Execute(data, null);
			}
			return ret;
		}

		public static ErrCode ReadData(uint address, byte[] data)
		{
			if( data == null )
			{
				return ErrCode.AT91C_BOOT_BAD_HANDLE;
			}

			// The reply fills data exactly.
			byte[] R = Encoding.ASCII.GetBytes( 'R' + address.ToString("X8") + ',' + data.Length.ToString("X8") + '#' );
			// Because data is used as the response buffer, Execute reads until it holds
			// data.Length bytes.
			return Execute( R, data );
		}

		public static ErrCode Go(uint address )
		{
			// Only the address is sent, for example "G20000000#", and no reply is awaited.
			byte[] G = Encoding.ASCII.GetBytes( 'G' + address.ToString("X8") + '#' );
			return Execute( G, null );
		}

		public static ErrCode Close( )
		{
			byte[] T = Encoding.ASCII.GetBytes( "T#" );
			byte[] Tresponse = new byte[3];

			// The expected reply is "\n\r>"; any wrong byte is no response. The port is closed
			// whatever the result.
			ErrCode ret = Execute( T, Tresponse );

			if(ret == ErrCode.AT91C_BOOT_OK )
			{
				if( Tresponse[0] != 0x0A || 
					Tresponse[1] != 0x0D ||
					Tresponse[2] != '>' )
				{
					Trace.Error("No response");
					ret = ErrCode.AT91C_BOOT_TARGET_NOT_RESPONDING;
				}
			}

			// This runs after both a good reply and a failed one, so the port is always released.
			// A close error is only traced.
			try {
				comm.Close();
				Thread.Sleep(100);
				Trace.Info("Port closed");
			}
			catch (Exception e) {
				Trace.Error(e.Message);
			}

			return ret;
		}
	}
}
