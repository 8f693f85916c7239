/*
 * Connects to a SAM-BA device and flashes a file into it, turning each Device call's Result into
 * an ErrCode and stopping at the first failure. Connect picks the first detected port and accepts
 * only two chip IDs. SendFile then runs enable flash access, unlock, write, read back and compare,
 * relock, set boot from flash and reset, in that order. DeviceReset runs only the reset step.
 * InitTrace sets one trace level for this class and for the Device, Applet and AT91Boot traces.
 */
using System;
using System.IO;
using System.Linq;

namespace DorreTor
{
	public static class FlashLoader
	{
		#region ENUMS

		/// <summary>
		/// SUCCESS is 0 and the others take the values 1, 2, 3 and so on in the order they are
		/// declared, so reordering them changes the numbers callers receive.
		/// </summary>
		public enum ErrCode
		{
			SUCCESS = 0,
			CONNECTION_FAILED,
			FILE_ACCESS_FAILED,
			FLASH_ACCESS_FAILED,
			UNLOCK_FAILED,
			WRITE_FAILED,
			READ_FAILED,
			VERIFICATION_FAILED,
			LOCK_FAILED,
			FULL_ERASE_FAILED,
			SECURITY_BIT_FAILED,
			BOOT_FLAG_FAILED,
			DEVICE_RESET_FAILED,
		}

		#endregion
		#region VARIABLES

		/// <summary>
		/// Connect accepts only these two chip IDs and disconnects from any other chip.
		/// </summary>
		private const uint CHIP_ID_REV_A					= 0xA1120C00;
		private const uint CHIP_ID_REV_B					= 0xA1120C01;

		private const int PAGE_SIZE 						= 512;
		/// <summary>
		/// 512 * 256 = 131072 bytes per sector, the unit the unlock and lock counts are rounded to.
		/// </summary>
		private const int SECTOR_SIZE						= PAGE_SIZE * 256; //128 kByte
		
		/* Version of the FlashLoader applets */
		public static  string AppletsVersion					{ get { return Applet.APPLETS_VERSION; } }

		/* Defining a Trace instance & Format */
		private static Trace	Trace;

		#endregion

		#region CTOR

		/// <summary>
		/// Runs before any member is used, so Trace is set for every method, and every message gets
		/// the prefix.
		/// </summary>
		static FlashLoader() 
		{
			Trace 				= new Trace();
			Trace.Format 		= (s) => "[FlashLoader] " + s;
		}

		#endregion
		#region METHOD

		/// <summary>
		/// Each layer is indented one step deeper than the one above it, so nested calls show up as
		/// nested output.
		/// </summary>
		public static void InitTrace(  TraceLevel traceLevel,
									   int traceIndent  )
		{
			Trace.Level					= traceLevel;
			Trace.IndentLevel			= traceIndent;

			Device.Trace.Level			= traceLevel;
			Device.Trace.IndentLevel	= traceIndent + 1;

			Applet.Trace.Level			= traceLevel;
			Applet.Trace.IndentLevel	= traceIndent + 2;

			AT91Boot.Trace.Level		= traceLevel;
			AT91Boot.Trace.IndentLevel	= traceIndent + 3;
		}

		public static ErrCode Connect()
		{
			#region [Debugging]

			Trace.Info( "CONNECT" );

			#endregion
			#region Device.Detect()

			Trace.Debug( "Device.Detect()" );
			// Only ports[0] is used; any further detected devices are ignored.
			string[] ports = Device.Detect();

			if ( ports.Count() == 0 )
			{
				/* No SAM-BA devices connected
				 * */
				Trace.Info( "No device detected" );
				return ErrCode.CONNECTION_FAILED;
			}

			#endregion

			#region [Debugging]

			Trace.Info( "Device detected on '" + ports[0] + "'" );

			#endregion
			#region Device.Connect()

			Trace.Debug( "Device.Connect(" + ports[0] + ")" );

			if ( Device.Connect( ports[0] ) == Result.DEVICE_SUCCESS )
			{
				/* Connection established
				 * 
				 * Check ChipID
				 * */
				if ( 	Device.ChipID == CHIP_ID_REV_A
					||	Device.ChipID == CHIP_ID_REV_B )
				{
					Trace.Info( "Connecting successful" );
					return ErrCode.SUCCESS;
				}
				else
				{
					Trace.Error("Wrong ChipID");
					Trace.Debug("Device.Disconnect()");
					// Drops the connection so a rejected chip is not left connected.
					Device.Disconnect();
					Trace.Info("Connection failed");
					return ErrCode.CONNECTION_FAILED;
				}
			}
			else
			{
				/* Couldn't establish connection
				 * */
				Trace.Info( "Connection failed" );
				return ErrCode.CONNECTION_FAILED;
			}

			#endregion
		}

		public static ErrCode SendFile(byte[] file)
		{
			#region [Debugging]

			Trace.Info("SEND FILE");

			#endregion

			#region [Validation]

			if (file == null)
			{
				Trace.Fatal("Failed to acces file");
				return ErrCode.FILE_ACCESS_FAILED;
			}

			#endregion
			#region Device.EnableFlashAccess()

			Trace.Debug( "Device.EnableFlashAccess()" );
			if ( Device.EnableFlashAccess() != Result.DEVICE_SUCCESS )
			{
				Trace.Fatal( "Failed to enable flash access" );
				return ErrCode.FLASH_ACCESS_FAILED;
			}

			#endregion
			#region Device.Unlock(regions)

			// number of lock regions covering the file, rounded up to whole sectors
			int LockRegionCount = ( SECTOR_SIZE / Device.MemoryInfo.LockRegionSize ) * (int)Math.Ceiling((double)file.Length / SECTOR_SIZE );
			// For example, with a 16384-byte lock region and a 200000-byte file: 131072 / 16384 =
			// 8 regions per sector and ceil(200000 / 131072) = 2 sectors, so 16 regions. An empty
			// file gives 0.
			Trace.Debug( "Device.UnlockRegions(" + LockRegionCount.ToString() + ")" );

			if ( Device.Unlock( LockRegionCount ) != Result.DEVICE_SUCCESS )
			{
				Trace.Fatal( "Failed to unlock" );
				return ErrCode.UNLOCK_FAILED;
			}

			#endregion
			#region Device.Write()

			Trace.Debug( "Device.Write(file)" );

			if ( Device.Write( file ) != Result.DEVICE_SUCCESS )
			{
				Trace.Fatal( "Failed to write file" );
				return ErrCode.WRITE_FAILED;
			}

			#endregion
			#region Device.Read()

			// The buffer has the file's length, so the comparison below runs over equal lengths.
			var memory = new byte[file.Length];
			Trace.Debug( "Device.Read(memory)" );

			if ( Device.Read( memory ) != Result.DEVICE_SUCCESS )
			{
				Trace.Fatal( "Failed to read memory" );
				return ErrCode.READ_FAILED;
			}

			#endregion
			#region Check Sequence

			// SequenceEqual is false on any differing byte; the address in the message is
			// IFLASH_ADDR.
			if ( !memory.SequenceEqual<byte>(file) )
			{
				Trace.Info( 
				    "Sent file & memory area " + 
					"(address: 0x" + Device.IFLASH_ADDR.ToString("X") + ", " +
					"size: " + file.Length.ToString() + " Bytes) do not match!" );
				Trace.Fatal( "Failed to verify" );
				return ErrCode.VERIFICATION_FAILED;
			}

			Trace.Info(
				"Sent file & memory area " + 
				"(address: 0x" + Device.IFLASH_ADDR.ToString("X") + ", " +
				"size: " + file.Length.ToString() + " Bytes) match exactly!" );

			#endregion
			#region Device.Lock(regions)

			Trace.Debug( "Device.LockRegions(" + LockRegionCount.ToString() + ")" );

			// If locking fails, all lock bits are unlocked and the flash is fully erased, so the
			// written image is not left behind. The results of these two cleanup calls are not
			// checked, and LOCK_FAILED is returned either way.
			if ( Device.Lock( LockRegionCount ) != Result.DEVICE_SUCCESS )
			{
				Trace.Debug( "Device.Unlock(" + Device.MemoryInfo.NumbersLockBits.ToString() + ")" );
				Device.Unlock( Device.MemoryInfo.NumbersLockBits );

				Trace.Debug( "Device.FullErase()" );
				Device.FullErase();

				Trace.Fatal( "Failed to lock" );
				return ErrCode.LOCK_FAILED;
			}

			#endregion
			#region Device.BootFrom()

			Trace.Debug( "Device.BootFrom(" + Device.BootMode.FLASH.ToString() + ")" );

			// This step is reached only after the image has been written, verified and locked; any
			// earlier failure returns before the boot flag changes.
			if ( Device.SetBootFrom( Device.BootMode.FLASH ) != Result.DEVICE_SUCCESS )
			{
				Trace.Fatal( "Failed to set boot flag" );
				return ErrCode.BOOT_FLAG_FAILED;
			}

			#endregion
			#region Device.Reset()

			Trace.Debug( "Device.Reset(" + Device.ResetType.PROCRST.ToString() + ")" );
			// A failure here returns DEVICE_RESET_FAILED even though the image is already written,
			// verified, locked and set to boot.
			if ( Device.Reset( Device.ResetType.PROCRST ) != Result.DEVICE_SUCCESS )
			{
				Trace.Fatal( "Failed to reset device" );
				return ErrCode.DEVICE_RESET_FAILED;
			}

			#endregion

			#region [Debugging]

			Trace.Info( "File succesfully sent" );

			#endregion

			return ErrCode.SUCCESS;
		}


		/// <summary>
		/// Needs an existing connection. It repeats SendFile's last step on its own, but logs a
		/// failure at Info rather than Fatal.
		/// </summary>
		public static ErrCode DeviceReset()
		{
			#region [Debugging]

			Trace.Info("DEVICE RESET");

			#endregion

			#region Device.Reset()

			Trace.Debug("Device.Reset(" + Device.ResetType.PROCRST.ToString() + ")");
			if (Device.Reset(Device.ResetType.PROCRST) != Result.DEVICE_SUCCESS)
			{
				Trace.Info("Failed to reset device");
				return ErrCode.DEVICE_RESET_FAILED;
			}

			#endregion

			#region [Debugging]

			Trace.Info("Deveice reset successful");

			#endregion

			return ErrCode.SUCCESS;
		}

		#endregion
	}
}
