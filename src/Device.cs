/*
 * Offers board-level operations, from connecting and flash programming to boot settings and reset,
 * by combining AT91Boot commands with calls into the LowLevelInit and Flash applets. The order of
 * calls is Connect, then EnableFlashAccess, then the flash operations, and Disconnect at the end.
 * EnableFlashAccess fills the private buffer address, buffer size and memory fields, and Write,
 * Read and ReadUniqueID depend on them to stage data in target RAM. Every operation traces its
 * progress and reports only DEVICE_SUCCESS or DEVICE_FAIL.
 */
using System;

namespace DorreTor
{
	public static class Device
	{
		// Constants
		public const uint IFLASH_ADDR = 0x00400000;
		/// <summary>
		/// Connect reads the chip id as a 32-bit word from this address.
		/// </summary>
		public const uint CHIP_ID_ADDR = 0x400E0940;
		public const uint RSTC_CR_ADDR = 0x400E1800;
		/// <summary>
		/// Reset ORs this key with a ResetType before writing to RSTC_CR_ADDR.
		/// </summary>
		public const uint RST_KEY = 0xA5000000;

		// Enumerators
		public enum BootMode
		{
			ROM,
			FLASH
		}

		public enum NVMBits
		{
			SECURITY,
			BOOT_MODE
		}

		public enum ResetType
		{
			PROCRST = 0x01,
			EXTRST = 0x08,
			PROCRST_EXTRST = 0x09
		}


		// Variables
		private static Flash.MemoryInfo memoryInfo;
		private static uint memorySize;
		private static uint appletBufferAddress;
		private static int appletBufferSize;
		public static uint ChipID { get; private set; }
		public static string Version { get; private set; }
		/// <summary>
		/// Set by Connect and EnableFlashAccess. Nothing else in the class sets either one to
		/// false.
		/// </summary>
		public static bool IsConnected { get; private set; }
		public static bool IsFlashEnabled { get; private set; }

		// Trace Define
		public static Trace Trace;
		static Device()
		{
			Trace = new Trace();
			Trace.Format = (s) => "[Device] " + s;
		}

		// Support function
		public static string[] Detect()
		{
			Trace.Info("DETECT");
			Trace.Debug("AT91Boot.Scan()");
			return AT91Boot.Scan();
		}

		// Support property
		public static Flash.MemoryInfo MemoryInfo { get { return memoryInfo; } }

		public static Result Connect(string port)
		{
			Trace.Info("CONNECT");
			
			string version;
			uint chipid;

			// Connection result
			Trace.Debug("AT91Boot.Open(" + port + ")");
			// The && chain stops at the first failure, so the chip id is read only after Open
			// succeeds and the version only after the chip id is read.
			if( AT91Boot.Open(port) == AT91Boot.ErrCode.AT91C_BOOT_OK &&
				AT91Boot.ReadInt(CHIP_ID_ADDR, out chipid) == AT91Boot.ErrCode.AT91C_BOOT_OK &&
				AT91Boot.GetVersion(out version) == AT91Boot.ErrCode.AT91C_BOOT_OK )
			{
				ChipID = chipid;
				Version = version;
				IsConnected = true;
				IsFlashEnabled = false;
				Trace.Info("Connected");
				Trace.Info("ChipID: " + ChipID.ToString("X8"));
				Trace.Info("Version: " + Version);
				return Result.DEVICE_SUCCESS;
			}
			else
			{
				IsConnected = false;
				IsFlashEnabled = false;
				Trace.Info("Not connected");
				return Result.DEVICE_FAIL;
			}
		}

		public static Result EnableFlashAccess()
		{
			Trace.Info("ENABLE FLASH ACCESS");

			// Cannot enable Flash access if not connected
			if( !IsConnected )
			{
				Trace.Error("Not connected");
				Trace.Info("Flash access not enabled");
				return Result.DEVICE_FAIL;
			}

			// Low level init
			Trace.Debug("LowLevelInit.Applet.Load()");
			// The low-level applet is loaded and started first. The Flash applet is tried only
			// when its Init returns APPLET_SUCCESS.
			LowLevelInit.Applet.Load();
			Trace.Debug("LowLevelInit.Applet.Init()");
			if( LowLevelInit.Applet.Init(Applet.ComType.USB_COM_TYPE, Applet.TraceLevel.TRACE_LEVEL_INFO, LowLevelInit.InitMode.EK_MODE, 0, 0) == Applet.Status.APPLET_SUCCESS )
			{
				// Flash
				Trace.Debug("Flash.Applet.Load()");
				Flash.Applet.Load();
				Trace.Debug("Flash.Applet.Init()");
				// On success, Init reports the flash size, the target RAM buffer used for staging,
				// its size and the lock layout. All later chunked transfers rely on these values.
				if( Flash.Applet.Init(Applet.ComType.USB_COM_TYPE, Applet.TraceLevel.TRACE_LEVEL_INFO, 0, out memorySize, out appletBufferAddress, out appletBufferSize, out memoryInfo) == Applet.Status.APPLET_SUCCESS )
				{
					Trace.Info("Flash Access Enabled");
					Trace.Info("- Flash.Applet.BufferAddress: 0x" + appletBufferAddress.ToString("X8"));
					Trace.Info("- Flash.Applet.BufferSize: " + appletBufferSize.ToString());
					Trace.Info("- Flash.MemorySize: " + memorySize.ToString());
					Trace.Info("- Flash.LockRegionSize: " + memoryInfo.LockRegionSize.ToString());
					Trace.Info("- Flash.NumbersLockBits: " + memoryInfo.NumbersLockBits.ToString());
					IsFlashEnabled = true;
					return Result.DEVICE_SUCCESS;
				}
			}

			IsFlashEnabled = false;
			Trace.Info("Flash access not enabled");
			return Result.DEVICE_FAIL;
		}

		public static Result Unlock(int regions)
		{
			Trace.Info("UNLOCK");

			// Regions 0 through regions-1 are unlocked in order, stopping at the first failure.
			// Regions 0 succeeds without calling the applet.
			for( int i = 0; i != regions; ++i )
			{
				Trace.Debug("Flash.Applet.Unlock(" + i.ToString() + ")");
				if( Flash.Applet.Unlock(i) != Applet.Status.APPLET_SUCCESS )
				{
					Trace.Info("Unlock failed");
					return Result.DEVICE_FAIL;
				}
			}

			Trace.Info("Unlock successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result Lock(int regions)
		{
			Trace.Info("LOCK");

			// Mirrors Unlock: locks regions in order and stops at the first region that fails.
			for( int i = 0; i != regions; ++i )
			{
				Trace.Debug("Flash.Applet.Lock(" + i.ToString() + ")");
				if( Flash.Applet.Lock(i) != Applet.Status.APPLET_SUCCESS )
				{
					Trace.Info("Lock failed");
					return Result.DEVICE_FAIL;
				}
			}

			Trace.Info("Lock successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result Write(byte[] file)
		{
			Trace.Info("WRITE FILE");

			if( file == null )
			{
				Trace.Error("Can't access file");
				Trace.Info("Write failed");
				return Result.DEVICE_FAIL;
			}

			int totalBytesWritten = 0;
			// Each pass stages at most appletBufferSize bytes. With a 10000-byte file and a
			// 4096-byte buffer, the chunks are 4096, 4096 and 1808, as long as the applet reports
			// each chunk as fully written.
			while( totalBytesWritten != file.Length )
			{
				// Compute chunk size
				int remainingBytes = file.Length - totalBytesWritten;
				int chunkSize = ( remainingBytes > appletBufferSize ) ? appletBufferSize : remainingBytes;

				// Copy chunk in Target SRAM
				byte[] chunk = new byte[chunkSize];
				Trace.Debug("AT91Boot.WriteData(0x" + chunkSize.ToString("X") + ")");
				Array.Copy( file, totalBytesWritten, chunk, 0, chunkSize );

				// Download chunk into Flash
				if( AT91Boot.WriteData( appletBufferAddress, chunk ) != AT91Boot.ErrCode.AT91C_BOOT_OK )
				{
					Trace.Info("Write file failed");
					return Result.DEVICE_FAIL;
				}

				// Program chunk
				int bytesWritten; //Actually written bytes
				Trace.Debug("Flash.Applet.Write(0x" + chunkSize.ToString("X") + ")");
				// The running total goes in as the third argument. The loop advances by the count
				// the applet reports, not by chunkSize.
				if( Flash.Applet.Write( appletBufferAddress, chunkSize, totalBytesWritten, out bytesWritten ) != Applet.Status.APPLET_SUCCESS )
				{
					Trace.Info("Write file failed");
					return Result.DEVICE_FAIL;
				}

				totalBytesWritten += bytesWritten;
			}

			Trace.Info("Write file successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result Read(byte[] file)
		{
			Trace.Info("READ FILE");
			if( file == null )
			{
				Trace.Error("Can't access file");
				Trace.Info("Read file failed");
				return Result.DEVICE_FAIL;
			}
			
			int totalBytesRead = 0;
			// Each pass reverses Write: the applet copies flash into its RAM buffer, and ReadData
			// then pulls chunkSize bytes over serial.
			while( totalBytesRead != file.Length )
            {
				// Compute chunk size
				int remainingBytes = file.Length - totalBytesRead;	
				int chunkSize = (remainingBytes > appletBufferSize) ? appletBufferSize : remainingBytes;
				
				byte[] chunk = new byte[chunkSize];

				int bytesRead; //Actually read bytes
				Trace.Debug("Flash.Applet.Read(0x" + chunkSize.ToString("X") + ")");
				if( Flash.Applet.Read( appletBufferAddress, chunkSize, totalBytesRead, out bytesRead ) != Applet.Status.APPLET_SUCCESS)
				{
					Trace.Info("Read file failed");
					return Result.DEVICE_FAIL;
				}

				Trace.Debug("AT91Boot.ReadData(0x" + chunkSize.ToString("X") + ")");
				if( AT91Boot.ReadData(appletBufferAddress, chunk) != AT91Boot.ErrCode.AT91C_BOOT_OK )
                {
					Trace.Info("Read file failed");
					return Result.DEVICE_FAIL;
				}

				// Only bytesRead bytes are copied, at the current offset, and the loop advances by
				// the same amount.
				Array.Copy(chunk, 0, file, totalBytesRead, bytesRead);

				totalBytesRead += bytesRead;
			}

			Trace.Info("Read file successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result FullErase()
		{
			Trace.Info("FULL ERASE");
			Trace.Debug("Flash.Applet.FullErase()");
			if( Flash.Applet.FullErase() != Applet.Status.APPLET_SUCCESS )
			{
				Trace.Info("Erase failed");
				return Result.DEVICE_FAIL;
			}
			Trace.Info("Erase successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result SetBootFrom(BootMode bootMode)
		{
			Trace.Info("SET BOOT FROM " + bootMode.ToString());
			// The cast passes the BootMode number (ROM 0, FLASH 1) as a GPNVMAction, and BOOT_MODE
			// passes as bit number 1.
			if( Flash.Applet.GPNVM((Flash.GPNVMAction)bootMode, (uint)NVMBits.BOOT_MODE) != Applet.Status.APPLET_SUCCESS )
			{
				Trace.Info("Set boot from " + bootMode.ToString() + " failed");
				return Result.DEVICE_FAIL;
			}
			Trace.Info("Set boot from " + bootMode.ToString() + " successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result EnableSecurityBit()
		{
			Trace.Info("ENABLE SECURITY BIT");
			// Activates bit 0, the SECURITY member of NVMBits.
			if( Flash.Applet.GPNVM(Flash.GPNVMAction.ACTIVATE, (uint)NVMBits.SECURITY) != Applet.Status.APPLET_SUCCESS )
			{
				Trace.Info("Enable security bit failed");
				return Result.DEVICE_FAIL;
			}
			Trace.Info("Enable security bit successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result Reset(ResetType type)
		{
			Trace.Info("RESET");
			// The key and the type are ORed, so PROCRST_EXTRST writes 0xA5000009 and PROCRST
			// writes 0xA5000001.
			if( AT91Boot.WriteInt( RSTC_CR_ADDR, RST_KEY | (uint)type ) != AT91Boot.ErrCode.AT91C_BOOT_OK )
			{
				Trace.Info("Rerset failed");
				return Result.DEVICE_FAIL;
			}
			Trace.Info("Reset successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result ReadUniqueID(uint[] uniqueId)
		{
			Trace.Info("READ UNIQUE ID");
			Trace.Debug("Flash.Applet.ReadUniqueID(0x" + appletBufferAddress.ToString("X8") + ")");
			// The applet leaves the id in its RAM buffer. It is then read back one 32-bit word at
			// a time.
			if( Flash.Applet.ReadUniqueID(appletBufferAddress) != Applet.Status.APPLET_SUCCESS )
			{
				Trace.Info("Read Unique ID failed");
				return Result.DEVICE_FAIL;
			}

			if( uniqueId != null )
			{
				// The word count is capped at what the buffer holds. A 4-word array reads the
				// buffer address plus 0, 4, 8 and 12. A null array runs the applet and reads
				// nothing back.
				int size = (uniqueId.Length > appletBufferSize / 4) ? appletBufferSize / 4 : uniqueId.Length;
				for( int i = 0; i != size; ++i )
				{
					if( AT91Boot.ReadInt(appletBufferAddress + (uint)(4 * i), out uniqueId[i]) != AT91Boot.ErrCode.AT91C_BOOT_OK )
					{
						Trace.Info("Read Unique ID failed");
						return Result.DEVICE_FAIL;
					}
				}
			}
			Trace.Info("Read Unique ID successful");
			return Result.DEVICE_SUCCESS;
		}

		public static Result Disconnect()
		{
			Trace.Info("DISCONNECT");
			Trace.Debug("AT91Boot.Close()");
			// AT91Boot.Close releases the port even when the "T#" reply is wrong, so DEVICE_FAIL
			// here does not mean the port is still open.
			if( AT91Boot.Close() != AT91Boot.ErrCode.AT91C_BOOT_OK )
            {
				Trace.Info("Disconnecting failed");
				return Result.DEVICE_FAIL;
			}
			Trace.Info("Disconnected");
			return Result.DEVICE_SUCCESS;
		}

	}
}
