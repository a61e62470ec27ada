/*
 * Builds ordered lists of LIN or UART frames for a target and turns the status codes the target
 * returns into readable messages. A caller adds frames to a LinFrameGenerator in order. It then
 * reads out one descriptor byte per frame, the positions of the subscriber frames, and the
 * publisher payloads packed into 7-byte blocks. Answer bytes are later written back into the
 * subscriber frames' Data arrays, after which CheckSubscribers or CheckSubscribers2 derive a
 * single status from them. The static GetAnswer overloads map a status byte or a signed error code
 * to text; the signed version picks its table from the configured target name. The frame
 * collection held by the generator is the shared state, and Reset empties it between sequences.
 */
namespace GaldaTro.FrameGenerator
{
	using System.Diagnostics;
	using System.Linq;
	using System;

	/// <summary>
	/// Common base for LIN and UART frames. The interface type and frame type are fixed at
	/// construction, while Delay, CheckAck and Data can be changed afterwards. The constructor is
	/// protected, so instances come only from subclasses such as LinFrame and UartFrame.
	/// </summary>
	public class BasicFrame
	{
		// LIN answer
		public const byte LinHeader = 0x00;
		public const byte LinData = 0x01;
		public const byte LinEot = 0x02;
		public const byte LinAck = 0x55;

		/// <summary>
		/// Status bytes that GetAnswer(byte) and GetAnswer(ushort) spell out, along with further
		/// unnamed codes in the same switches. LinProtectionError and LinProtectionError2 both
		/// produce "protection error".
		/// </summary>
		public const byte LinBlockTypeError = 0xff;
		public const byte LinChecksumError = 0xfe;
		public const byte LinProtectionError = 0xfd;
		public const byte LinProtectionError2 = 0xf8;
		public const byte LinTimeout = 0xf7;
		public const byte LinGenericError = 0xef;
		public const byte LinVerifyError = 0xc0;

		/// <summary>
		/// The values 0 to 7 fit in the low three bits of the descriptor byte that
		/// GetFrameDescriptors builds, so they never collide with its flag bits, which start at
		/// 0x10.
		/// </summary>
		public enum DelayTime
		{
			NoDelay = 0,
			Max1Ms = 1,
			Max10Ms = 2,
			Max20Ms = 3,
			Max30Ms = 4,
			Max50Ms = 5,
			Max200Ms = 6,
			Max300Ms = 7
		}

		/// <summary>
		/// Only subscriber frames with this flag set are inspected by CheckSubscribers and
		/// CheckSubscribers2; other subscribers are ignored when the answer is judged.
		/// </summary>
		public bool CheckAck { get; set; }

		public enum InterfaceType
		{
			Lin = 0,
			Uart = 1
		}

		/// <summary>
		/// GetFrameDescriptors sets one flag bit each for Subscriber, FastLinSwitch, PublisherOnly
		/// and Reset. Publisher and RepeatControl add no bit, so their descriptor is the delay
		/// value alone.
		/// </summary>
		public enum FrameType
		{
			Publisher = 0,
			Subscriber = 1,
			FastLinSwitch = 2,
			PublisherOnly = 3,
			Reset = 4,
			RepeatControl = 5
		}

		protected readonly InterfaceType Typ;
		protected readonly FrameType FrameTypeFlag;

		protected DelayTime DelayFlag;

		/// <summary>
		/// This holds an array reference. LinFrameGenerator.AddFrame stores the caller's array
		/// itself, so LoadGetFrameAnswer overwrites that same array in place. The field is null
		/// until it is assigned.
		/// </summary>
		public byte[] Data;        // LIN and UART frames

		/// <summary>
		/// GetFrameData reserves this many bytes per frame in its output. It also uses the value as
		/// the upper bound for how many frames one call may pack.
		/// </summary>
		public const byte LinFrameSize = 7;    // LIN and BASE frame size
		public const byte PlaceHolder = 0xff;  // place holder for unused elements in databuffer

		public InterfaceType Type
		{
			get
			{
				return Typ;
			}

		}

		public FrameType FType
		{
			get
			{
				return FrameTypeFlag;
			}
		}

		public DelayTime Delay
		{
			get
			{
				return DelayFlag;
			}
			set
			{
				DelayFlag = value;
			}
		}

		/// <summary>
		/// Starts with no payload, no delay and acknowledge checking off. Callers such as
		/// LinFrameGenerator.AddFrame set these through an object initializer.
		/// </summary>
		protected BasicFrame(InterfaceType typ, FrameType dir)
		{
			Typ = typ;
			FrameTypeFlag = dir;
			Data = null;
			DelayFlag = DelayTime.NoDelay;
			CheckAck = false;
		}

		/// <summary>
		/// Maps a single status byte to text; LinAck (0x55) is the only value that reads as
		/// success. Any byte not listed falls to the default branch and is shown as two uppercase
		/// hex digits, e.g. 0x12 gives "unknown error (0x12)".
		/// </summary>
		public static string GetAnswer(byte ans) {
			switch(ans) {
				case LinAck:
					return "success";
				case LinBlockTypeError:
					return "Block Type Error";
				case LinChecksumError:
					return "checksum error";
				case LinProtectionError:
					return "protection error";
				case 0xfc:
					return "address error";
				case 0xfb:
					return "erase error";
				case 0xfa:
					return "programming error";
				case 0xf9:
					return "verification error";
				case LinProtectionError2:
					return "protection error";
				case 0xf6:
					return "data block error";
				case 0xf5:
					return "CRC error";
				case LinGenericError:
					return "generic fault";
				case LinTimeout:
					return "missing target answer";
				case 0xcc:
					return "timeout";
				case LinVerifyError:
					return "hex file verify error";
				default:
					return "unknown error (0x" + ans.ToString("X2") + ")";
			}
		}

		/// <summary>
		/// Table used for targets whose name contains "985". The message always starts with the
		/// signed code, e.g. -16 gives "Error -16: Invalid NVM unlock password received". A code
		/// without a case gives "Error &lt;code&gt;: unknown error".
		/// </summary>
		public static string GetAnswer5x(short ans)
		{
			string m = "Error " + ans.ToString() + ": ";
			switch (ans)
			{
				case -1:
					return m + "Standard Error";
				case -2:
					return m + "Mismatch in configured RENRIZA protocol media type and received media type in media driver";
				case -3:
					return m + "Trying to read from a NVM segment that is read protected";
				case -4:
					return m + "Invalid parameters to RAM/NVM/NVM_CS read/write command";
				case -5:
					return m + "Mismatch in received number of bytes for the RENRIZA message";
				case -6:
					return m + "RENRIZA message is not allowed access when NVM is read protected on any region";
				case -7:
					return m + "Invalid RENRIZA parameters to RAM / NVM / NVM_CS read / write command and/ or NVM write protection is enabled";
				case -8:
					return m + "Specified customer configured CBSL size is invalid";
				case -9:
					return m + "Customer configured CBSL size already programmed or read error";
				case -10:
					return m + "Customer configured CBSL size can't be changed when code is present in NVM";
				case -11:
					return m + "RENRIZA: Calculated NVM checksum does not match";
				case -12:
					return m + "Invalid FastLIN baudrate parameter or current RENRIZA interface is not FASTLIN";
				case -13:
					return m + "Patch ID exceeded. Not allowed to execute bootROM patch in user mode";
				case -14:
					return m + "Max number of patch IDs exceeded";
				case -15:
					return m + "Invalid SFR write parameters";
				case -16:
					return m + "Invalid NVM unlock password received";
				case -17:
					return m + "RENRIZA message validity failed";
				case -18:
					return m + "Patch execution: Patch address is not within NVM CS, NVM or RAM range or not programmed";
				case -19:
					return m + "Factory test HTOL functional burn-in math test failed";
				case -20:
					return m + "Factory test HTOL functional burn-in MDU test failed";
				case -21:
					return m + "Factory test HTOL functional burn-in XRAM verification failed";
				case -22:
					return m + "Factory test BootROM signature read error";
				case -23:
					return m + "Factory test power module test, P0.1 was not low";
				case -24:
					return m + "Factory test power module test, P0.1 was not high";
				case -25:
					return m + "Memory address range is invalid";
				case -26:
					return m + "ECC2READ error generated when reading NVM data";
				case -27:
					return m + "NVM is not in fast write mode";
				case -28:
					return m + "2 or more bit errors detected in NVM page when verifying NVM data during fast write retry and mapRAM update failed";
				case -29:
					return m + "2 or more bit errors detected in NVM page when verifying NVM data during fast write retry";
				case -30:
					return m + "NVM semaphore already reserved";
				case -31:
					return m + "ECC1READ error happened";
				case -32:
					return m + "NVM erase page/sector verify: Page is mapped / not erased";
				case -33:
					return m + "NVM erase page verify: Spare page is not mapped";
				case -34:
					return m + "Fast programming option not allowed for used NVM page";
				case -35:
					return m + "2 or more bit errors detected in NVM page when verifying NVM data";
				case -36:
					return m + "NVM mapRAM update failed after mapped page programming or after execution of DH";
				case -37:
					return m + "NVM programming and mapRAM init update failed after mapped page programming";
				case -38:
					return m + "ECC2 mapBlock error generated while reading from a NVM page";
				case -39:
					return m + "MAPRAM physical page number for a given logical sector/page is larger than the number of physical pages in a sector";
				case -40:
					return m + "ECC2 mapRAM error generated while reading mapRAM";
				case -41:
					return m + "NVM page is not mapped";
				case -42:
					return m + "Mapped page has double mapping or ECC2 error when trying to init mapRAM";
				case -43:
					return m + "NVM manual spare page selection failed as part of mapRAM update";
				case -44:
					return m + "Error when setting the assembly buffer to mode 1 or 2";
				case -45:
					return m + "ECC2 data error generated while reading from a NVM page";
				case -46:
					return m + "Attempt to access NVM address range which is crossing NVM page boundary";
				case -47:
					return m + "NVM 100TP page write count was exceeded";
				case -48:
					return m + "Attempt to access NVM 100TP page address outside of the valid range";
				case -49:
					return m + "NVM 100TP page write counter contains ECC2 error.";
				case -50:
					return m + "NVM config sector checksum calculation failed";
				case -51:
					return m + "NVM config sector checksum calculation failure based on NVM ECC2 error";
				case -52:
					return m + "Analog trimming address check failed";
				case -53:
					return m + "Analog trimming data block contains wrong magic field";
				case -54:
					return m + "Analog trimming data block is not 32-bit aligned";
				case -55:
					return m + "First phase internal analog module trimming failed";
				case -56:
					return m + "Second phase internal analog module trimming failed";
				case -57:
					return m + "Customer analog module trimming phase failed";
				case -58:
					return m + "Analog module trimming data validity check failed";
				case -59:
					return m + "ARM hard fault exception was triggered";
				case -60:
					return m + "Applying of NVM protection from NVM CS failed during bootup";
				case -61:
					return m + "Device is detected as virgin during startup";
				case -62:
					return m + "NVM HW is not available during startup";
				case -63:
					return m + "MBIST test detected an error";
				case -64:
					return m + "MBIST test failed due to timeout";
				case -65:
					return m + "Invalid NVM page number";
				case -66:
					return m + "user_vbg_temperature_get(): Wrong selection of vbg temperature";
				case -67:
					return m + "NAC value out of range in user_nac_set()";
				case -68:
					return m + "user_ram_mbist() RAM range for MBIST is invalid";
				case -69:
					return m + "user_version_read() the provided length parameter is to small to store the information.";
				case -70:
					return m + "user_execute_patch() The patch ID is out of range";
				case -71:
					return m + "NVM has no configured mapped sectors";
				case -72:
					return m + "Provided NVM segment is invalid";
				case -73:
					return m + "user_ecc_events_get()/user_ecc_get() single ECC event has occurred";
				case -74:
					return m + "user_ecc_events_get()/user_ecc_get() double ECC event has occurred";
				case -75:
					return m + "user_ecc_events_get()/user_ecc_get() single and double ECC events have occurred";
				case -76:
					return m + "user_nvm_write/branch(): data parameter is invalid";
				case -77:
					return m + "Operation not allowed when NVM is write protected";
				case -78:
					return m + "Provided pointer doesn't point to a valid RAM range";
				case -79:
					return m + "NVM segment does not match the current configured NVM region type";
				case -80:
					return m + "NVM is busy doing another operation";
				case -81:
					return m + "user_protect_password_set() provided password not valid";
				case -82:
					return m + "nvm_protect_password_set() segment password already exists when trying to set a new one in";
				case -83:
					return m + "Password clear: No password installed when trying to clear password";
				case -84:
					return m + "user_nvm_protect_set(), user_nvm_protect_clear(): wrong password given";
				case -85:
					return m + "Not allowed to change values in write protected config sector";
				case -86:
					return m + "User_nvm_switch_key_set() NVM switch key ID is invalid";
				case -87:
					return m + "User_nvm_switch_key_set() NVM switch key value is invalid, API usage not allowed or selected key invalid";
				default:
					return m + "unknown error";
			}
		}

		/// <summary>
		/// Table used for targets whose name contains "984". Its cases are sparse, and the same
		/// number often means something different than in the other two tables (-21 here is an
		/// invalid NVM address range). That is why GetAnswer(short) must pick the table by target.
		/// </summary>
		public static string GetAnswer4x(short ans) {
			string m = "Error " + ans.ToString() + ": ";
			switch (ans)
			{
				case -1:
					return m + "Standard Error";
				case -7:
					return m + "Invalid RENRIZA parameters to RAM / NVM / NVM_CS read / write command and/ or NVM write protection is enabled";
				case -8:
					return m + "No RENRIZA messages are allowed access when NVM is read protected";
				case -9:
					return m + "Invalid RENRIZA parameter to NVM/RAM EXECUTE command";
				case -10:
					return m + "Invalid RENRIZA parameters to NVM erase command";
				case -11:
					return m + "Invalid FastLIN baudrate parameter or current RENRIZA interface is not FASTLIN";
				case -21:
					return m + "NVM address range is invalid";
				case -22:
					return m + "ECC2READ error generated when reading NVM data";
				case -24:
					return m + "NVM semaphore already reserved";
				case -27:
					return m + "NVM page erase invalid sector";
				case -28:
					return m + "NVM sector erase address range is invalid";
				case -30:
					return m + "2 or more bit errors detected in NVM page when verifying NVM data after linear/ mappped page programming";
				case -31:
					return m + "NVM mapRAM update failed after mapped page programming or after execution of DH";
				case -32:
					return m + "NVM programming and mapRAM init update failed after mapped page programming";
				case -33:
					return m + "MAPRAM physical page number for a given logical sector/ page is larger than the number of physical pages in a sector";
				case -34:
					return m + "NVM page is not mapped";
				case -35:
					return m + "Mapped page has double mapping or ECC2 error when trying to init mapRAM";
				case -37:
					return m + "Error when setting the assembly buffer mode";
				case -39:
					return m + "Removing region password(s) failed when trying to remove all region passwords";
				case -43:
					return m + "Attempt to read NVM 100TP address outside of the valid range";
				case -44:
					return m + "NVM 100TP page write count was exceeded";
				case -45:
					return m + "Attempt to write NVM 100TP address outside of the valid range";
				case -46:
					return m + "NVM config sector checksum calculation failed";
				case -47:
					return m + "NVM config sector checksum calculation failure based on NVM ECC2 error";
				case -62:
					return m + "MBIST test detected an error";
				case -63:
					return m + "MBIST test failed due to timeout";
				case -64:
					return m + "Not allowed to change values in write protected config sector";
				case -65:
					return m + "Invalid parameters given to user_renriza_config_set";
				case -66:
					return m + "Invalid NAD value given in user_nad_set()";
				case -67:
					return m + "user_nvm_100tp_read/write(): Bad data parameter";
				case -68:
					return m + "Data for user_nvm_config_get() is not available";
				case -69:
					return m + "user_nvm_write/branch(): data parameter is invalid";
				case -70:
					return m + "ser_nvm_write/branch cross\u0002page programming is not supported";
				case -71:
					return m + "user_nvm_write/branch operation not allowed when NVM is write protected";
				case -72:
					return m + "user_ram_mbist() RAM range for MBIST is invalid";
				case -74:
					return m + "user_nvm_password_clear() no password installed when trying to clear password";
				case -75:
					return m + "user_nvm_password_clear() wrong password given, all NVM sections + NVM passwords are erased";
				case -76:
					return m + "user_nvm_password_clear() clear password for CBSL not supported";
				case -77:
					return m + "user_protect_password_set() provided password not valid";
				case -78:
					return m + "nvm_protect_password_set() segment password already exists when trying to set a new one in";
				case -79:
					return m + "Provided segment to change protection is invalid";
				case -80:
					return m + "user_ecc_events_get()/user_ecc_get() single ECC event has occurred";
				case -81:
					return m + "user_ecc_events_get()/user_ecc_get() double ECC event has occurred";
				case -82:
					return m + "user_ecc_events_get()/user_ecc_get() single and double ECC events have occurred";
				case -83:
					return m + "Provided pointer doesn't point to a valid RAM range";
				case -84:
					return m + "Provided callback branch address is not within a valid RAM range";
				default:
					return m + "unknown error";
			}
		}

		/// <summary>
		/// Chooses the table by substring of the configured target name. "984" is tested first, so
		/// a name containing both substrings uses the 4x table, and only names matching neither
		/// reach the generic table below.
		/// </summary>
		public static string GetAnswer(short ans) {

			if (AppComponents.RenrizaConfiguration.TargetName.Contains("984"))
				return GetAnswer4x(ans);
			if (AppComponents.RenrizaConfiguration.TargetName.Contains("985"))
				return GetAnswer5x(ans);
			
			// Generic table for all other targets, with the same "Error <code>: " prefix and the
			// same unknown-code fallback as the per-target tables.
			string m = "Error " + ans.ToString() + ": ";
			switch (ans)
			{
				case -1:
					return m + "Standard Error";
				case -2:
					return m + "invalid RENRIZA protocol layer parameters";
				case -3:
					return m + "RENRIZA response data was requested but there was nothing in the response buffer or it was already sent ";
				case -4:
					return m + "mismatch in configured RENRIZA protocol media type and received media type in media driver";
				case -5:
					return m + "could not get RENRIZA protocol media info during initialization";
				case -6:
					return m + "invalid input configuration structure to RENRIZA protocol layer";
				case -7:
					return m + "Invalid RENRIZA parameters to RAM/NVM/NVM_CS read/write command and/or NVM write protection is enabled";
				case -8:
					return m + "No RENRIZA messages are allowed access when NVM is read protected";
				case -9:
					return m + "Invalid RENRIZA parameter to NVM/RAM EXECUTE command";
				case -10:
					return m + "Invalid RENRIZA parameters to NVM erase command";
				case -11:
					return m + "Invalid FastLIN baudrate parameter or current RENRIZA interface is not FASTLIN";
				case -12:
					return m + "Not allowed to execute BootROM patch in user mode";
				case -13:
					return m + "Max number of patch IDs exceeded";
				case -14:
					return m + "Invalid SFR write parameters";
				case -15:
					return m + "Invalid NVM unlock password received";
				case -16:
					return m + "RENRIZA message validity and access failed";
				case -17:
					return m + "Factory test HTOL functional burn-in math test failed";
				case -18:
					return m + "Factory test HTOL functional burn-in XRAM verification failed";
				case -19:
					return m + "Factory test BootROM signature read error";
				case -20:
					return m + "NVM address range is invalid";
				case -21:
					return m + "ECC2READ error while accessing the Assembly Buffer";
				case -22:
					return m + "NVM write address range is invalid";
				case -23:
					return m + "NVM semaphore already reserved";
				case -24:
					return m + "ECC1RAED error happened";
				case -25:
					return m + "No erase operation happened";
				case -26:
					return m + "NVM erase address range is invalid";
				case -27:
					return m + "NVM sector erase address range is invalid";
				case -28:
					return m + "Error occurred during NVM DH";
				case -29:
					return m + "Error opening assembly buffer during NVM DH";
				case -30:
					return m + "Assembly Buffer access error for linear page";
				case -31:
					return m + "Address outside of the NVM linear range";
				case -32:
					return m + "Double bit errors detected in NVM page";
				case -33:
					return m + "Stopped due to NVM emergency programming";
				case -34:
					return m;
				case -35:
					return m + "maprap usage type is unknown";
				case -36:
					return m + "Assembly buffer mode2 is not properly set";
				case -37:
					return m + "Assembly buffer mode1 is not properly set";
				case -38:
					return m + "NVM page is not mapped";
				case -39:
					return m + "error at accessing the AB while erasing sector";
				case -40:
					return m + "error in accessing the AB in mode 2";
				case -41:
					return m + "error in accessing the AB in mode 1";
				case -42:
					return m + "Removing region password(s) failed when trying to remove all region passwords";
				case -43:
					return m + "Device is detected as virgin";
				case -44:
					return m + "Attempt to access address range which is crossing page boundary";
				case -45:
					return m + "Attempt to access address outside of CS address range";
				case -46:
					return m + "Attempt to read 100TP address outside of the valid range";
				case -47:
					return m + "100TP page write count was exceeded";
				case -48:
					return m + "Attempt to write 100TP address outside of the valid range";
				case -49:
					return m + "NVM config sector checksum calculation failed";
				case -50:
					return m + "NVM config sector checksum calculation failure base on NVM ECC2 error";
				case -51:
					return m + "analog trimming address check failed";
				case -52:
					return m + "Analog trimming data block contains wrong magic field";
				case -53:
					return m + "Analog trimming data block is not 32-bit aligned";
				case -54:
					return m + "First phase internal analog module trimming failed";
				case -55:
					return m + "Second phase internal analog module trimming failed";
				case -56:
					return m + "customer analog module trimming phase failed";
				case -57:
					return m + "ARM NMI exception was triggered";
				case -58:
					return m + "ARM hard fault exception was triggered";
				case -59:
					return m + "ARM SVcall exception was triggered";
				case -60:
					return m + "ARM PendSV exception was triggered";
				case -61:
					return m + "ARM SysTick exception was triggered";
				case -62:
					return m + "Initialization of NVM failed during reset";
				case -63:
					return m + "NVM is not available";
				case -64:
					return m + "MBIST test detected an error";
				case -65:
					return m + "MBIST test failed due to timeout";
				case -66:
					return m + "Not allowed to change values in write protected config sector";
				case -67:
					return m + "Invalid parameters given to user_renriza_config_set";
				case -68:
					return m + "Invalid NAD value given";
				case -69:
					return m + "user_nvm_100tp_read/write(): Bad data parameter";
				case -70:
					return m + "Invalid parameters for user_nvm_config_get()";
				case -71:
					return m + "Data for user_nvm_config_get() is not available";
				case -72:
					return m + "user_nvm_write/branch(): data parameter is invalid";
				case -73:
					return m + "User API: NVM cross-page programming is not supported";
				case -74:
					return m + "User API: Operation not allowed when NVM is write protected";
				case -75:
					return m + "user_ram_mbist: RAM range for MBIST is invalid";
				case -76:
					return m + "The provided length parameter is to small to store the information.";
				case -77:
					return m + "No password installed when trying to clear password in user_protect_password_clear()";
				case -78:
					return m + "user API protection: Wrong password given, all NVM sections + NVM passwords are erased";
				case -79:
					return m + "Clear password for CBSL not supported";
				case -80:
					return m + "Provided password not valid in user_protect_password_set()";
				case -81:
					return m + "Segment password already exists when trying to set a new one in nvm_protect_password_set()";
				case -82:
					return m + "Provided protection segment is invalid";
				case -83:
					return m + "Single ECC event has occurred";
				case -84:
					return m + "Double ECC event has occurred";
				case -85:
					return m + "Single and double ECC events have occurred";
				case -86:
					return m + "Provided pointer doesn't point to valid RAM area";
				case -87:
					return m + "Provided callback branch address is not within valid NVM or RAM range";
				case -88:
					return m + "User/Debug patch forever loop after ECC2 fail";
				default:
					return m + "unknown error";
			}
		}

		/// <summary>
		/// Same mapping as GetAnswer(byte), for a ushort value. In the default branch "X2" sets a
		/// minimum of two digits, so larger values print in full, e.g. 0x1234 gives "unknown error
		/// (0x1234)".
		/// </summary>
		public static string GetAnswer(ushort ans)
		{
			switch (ans)
			{
				case LinAck:
					return "success";
				case LinBlockTypeError:
					return "Block Type Error";
				case LinChecksumError:
					return "checksum error";
				case LinProtectionError:
					return "protection error";
				case 0xfc:
					return "address error";
				case 0xfb:
					return "erase error";
				case 0xfa:
					return "programming error";
				case 0xf9:
					return "verification error";
				case LinProtectionError2:
					return "protection error";
				case 0xf6:
					return "data block error";
				case 0xf5:
					return "CRC error";
				case LinGenericError:
					return "generic fault";
				case LinTimeout:
					return "missing target answer";
				case 0xCC:
					return "timeout";
				case LinVerifyError:
					return "hex file verify error";
				default:
					return "unknown error (0x" + ans.ToString("X2") + ")";
			}
		}
	}

	/// <summary>
	/// Base generator holding one frame collection per interface type; _type decides which one
	/// FrameCount reads. AddFrame and CheckSubscribers are virtual, with neutral results here, so
	/// callers can work through this type while a subclass supplies the real list.
	/// </summary>
	public class FrameGenerator
	{
		protected System.Collections.ObjectModel.ObservableCollection<LinFrame> LinFrames;
		protected System.Collections.ObjectModel.ObservableCollection<UartFrame> UartFrames;
		private BasicFrame.InterfaceType _type;

		/// <summary>
		/// Both collections start out null. A subclass must create the collection that matches the
		/// interface type, as LinFrameGenerator does for LIN. Otherwise FrameCount throws
		/// NullReferenceException.
		/// </summary>
		public FrameGenerator(BasicFrame.InterfaceType type)
	    {
			_type = type;
			LinFrames = null;
			UartFrames = null;
	    }

		/// <summary>
		/// Reads LinFrames for a LIN generator and UartFrames for any other type, with no null
		/// check on either.
		/// </summary>
		public int FrameCount {
			get {
				if (_type == BasicFrame.InterfaceType.Lin)
					return LinFrames.Count;
				return UartFrames.Count;
			}
		}
		/// <summary>
		/// Empties whichever collections exist, keeping the instances, so the same generator can
		/// build the next frame sequence. A null collection is skipped.
		/// </summary>
		public void Reset() {
			if (LinFrames != null)
				LinFrames.Clear();
			if (UartFrames != null)
				UartFrames.Clear();
		}
		/// <summary>
		/// Base version adds nothing and returns 0. Subclasses return the new frame count instead.
		/// </summary>
		public virtual int AddFrame(BasicFrame.FrameType dir, byte[] data, BasicFrame.DelayTime delay, bool check = false)
		{
			return 0;
		}

		/// <summary>
		/// Base version returns 255, the same value as LinBlockTypeError. The LIN override returns
		/// LinAck or a subscriber's status byte.
		/// </summary>
		public virtual byte CheckSubscribers() {
			return 255;
		}
	  
	}

	/// <summary>
	/// A BasicFrame whose interface type is fixed to LIN; the direction or role is passed through
	/// unchanged.
	/// </summary>
	public class LinFrame: BasicFrame
	{
		public LinFrame(FrameType dir): base(InterfaceType.Lin, dir)
		{
		}
	}

	/// <summary>
	/// LIN implementation. Frames are kept in the order they were added, and that order defines the
	/// descriptor positions, the subscriber indices and the layout of answer data.
	/// </summary>
	public class LinFrameGenerator : FrameGenerator
	{
		public const byte MaxLinFrames = 8;

		public LinFrameGenerator() : base(BasicFrame.InterfaceType.Lin) {
			LinFrames = new System.Collections.ObjectModel.ObservableCollection<LinFrame>();
		}
		public override int AddFrame(BasicFrame.FrameType dir, byte[] data, BasicFrame.DelayTime delay, bool check = false)
		{
			// The data array is stored by reference, not copied. The return value is the count
			// after adding, which is the 1-based position of the new frame.
			LinFrame f = new LinFrame(dir) { Data = data, Delay = delay, CheckAck = check };
			LinFrames.Add(f);
			return LinFrames.Count;
		}

		/// <summary>
		/// Builds one byte per frame, in collection order: the delay code sits in the low bits and
		/// the frame type's flag bit is ORed above it.
		/// </summary>
		public byte[] GetFrameDescriptors()
		{
			byte[] descs = new byte[LinFrames.Count];
			int i = 0;
			foreach (LinFrame linFrame in LinFrames)
			{
				descs[i] = (byte)linFrame.Delay;

				// Example: a Subscriber with Max10Ms gives 2 | 0x80 = 0x82, a Reset with NoDelay
				// gives 0x10, and a Publisher with Max300Ms gives 0x07.
				switch (linFrame.FType) {
					case BasicFrame.FrameType.Subscriber:
						descs[i] |= 0x80;
						break;
					case BasicFrame.FrameType.FastLinSwitch:
						descs[i] |= 0x20;
						break;
					case BasicFrame.FrameType.PublisherOnly:
						descs[i] |= 0x40;
						break;
					case BasicFrame.FrameType.Reset:
						descs[i] |= 0x10;
						break;
					default:
					break;
				}
				i++;
			}
			return descs;
		}

		/// <summary>
		/// Returns the collection indices of all Subscriber frames as bytes, in ascending order.
		/// For example, frames [Publisher, Subscriber, Publisher, Subscriber] give {1, 3}, and a
		/// list with no subscribers gives an empty array.
		/// </summary>
		public byte[] GetSubscribers()
		{
			// The array is sized from a LINQ count first, so the loop below fills it exactly and j
			// never passes its end.
			byte[] subscribers =  new byte[LinFrames.Count(linFrame => linFrame.FType == BasicFrame.FrameType.Subscriber)];
			int j = 0;
			for (int i = 0; i < LinFrames.Count; i++)
			{
				if (LinFrames[i].FType == BasicFrame.FrameType.Subscriber)
					subscribers[j++] = (byte)i;
			}
			return subscribers;
		}

		/// <summary>
		/// Packs the Data of count consecutive frames, starting at index start, into one buffer
		/// with each frame at a 7-byte stride. For example, start 2 and count 3 give 21 bytes,
		/// taken from frames 2, 3 and 4.
		/// </summary>
		public byte[] GetFrameData(int start, int count)
		{
			// Throws ArgumentException when count is above LinFrameSize or the range runs past the
			// last frame. A count of 0 passes and returns an empty array.
			if (count > LinFrame.LinFrameSize || (start + count > LinFrames.Count))
				throw new ArgumentException();
			byte[] data = new byte[count * LinFrame.LinFrameSize];

			for (int i = 0; i < count; i++)
				LinFrames[start + i].Data.CopyTo(data, i * LinFrame.LinFrameSize);
			return data;
		}

		/// <summary>
		/// Distributes an answer buffer over the subscriber frames in collection order. The first
		/// start subscribers are skipped, and each later subscriber has its whole Data array
		/// overwritten from consecutive answer bytes. For example, frames [Publisher, Subscriber,
		/// Subscriber, Subscriber] with start 1 and 14 answer bytes (7-byte Data each) skip the
		/// first subscriber and fill the other two from bytes 0–6 and 7–13. The loop then ends
		/// because j reaches 14.
		/// </summary>
		public void LoadGetFrameAnswer(int start, byte[] answer)
		{
			int i = 0; // start with first LIN frame
			int j = 0;
			int frameCount = 0;
			// look for subscribers and skip already loaded
			while (j < answer.Length)
			{
				// Ran out of frames before the answer was used up. The trace shows answer[2], or 0
				// for a shorter answer.
				if (i == LinFrames.Count)
				{
					Trace.WriteLine("LoadGetFrameAnswer()  " + j.ToString() + " frames loaded (" + answer.ElementAtOrDefault(2) + ")");
					break;
				}
				if (LinFrames[i].FType == BasicFrame.FrameType.Subscriber)
				{
					// frameCount grows only in this branch. Once start subscribers have been
					// skipped it stops changing, and every subscriber after that is filled.
					if (frameCount < start)
					{
						frameCount++;                       // already loaded, go to next frame
					}
					else
					{
						// The copy length comes from the frame's own Data array, not from the
						// answer, so the Data arrays must already exist and set how many bytes
						// each subscriber takes.
						for (int k = 0; k < LinFrames[i].Data.Length; k++)
						{
							// copy data
							LinFrames[i].Data[k] = answer[j];
							j++;
						}
					}
				}
				i++;
			}
		}

		/// <summary>
		/// Scans subscribers with CheckAck set, in collection order, and returns the first Data[0]
		/// that is not LinAck. If every checked subscriber holds LinAck, or none is checked, it
		/// returns LinAck. The result is a byte suited to GetAnswer(byte).
		/// </summary>
		public override byte CheckSubscribers() {
			foreach (LinFrame linFrame in LinFrames)
			{
				if (linFrame.FType == BasicFrame.FrameType.Subscriber && linFrame.CheckAck)
				{
					if (linFrame.Data[0] != BasicFrame.LinAck)
					return linFrame.Data[0];		// error answer of lowest subscriber
				}
			}
			// all OK
			return BasicFrame.LinAck;
		}

		/// <summary>
		/// Signed variant of CheckSubscribers. Each checked subscriber must begin with 0x03 0x81,
		/// or the result is -1. Otherwise bytes 2 and 3 form a big-endian code, and the first
		/// nonzero code is returned; 0 means every checked subscriber reported no error.
		/// </summary>
		public short CheckSubscribers2() {
			foreach (LinFrame linFrame in LinFrames)
			{
				if (linFrame.FType == BasicFrame.FrameType.Subscriber && linFrame.CheckAck)
				{
					if (linFrame.Data == null || linFrame.Data[0] != 0x03 || linFrame.Data[1] != 0x81)
						return -1; // answer is not LIN response with synchron break

					// Example: Data[2] = 0xFF and Data[3] = 0xF9 give 65529, which the cast wraps
					// to -7 in the default unchecked context. Negative codes like this are the
					// ones the GetAnswer(short) tables describe.
					short err = (short)(linFrame.Data[2] * 256 + linFrame.Data[3]);
					if (err != 0)
						return err;
				}
			}
			// all OK
			return 0;
		}
	}

	/// <summary>
	/// A BasicFrame fixed to UART, with an extra ResponseLength that starts at 0 and can be set
	/// afterwards.
	/// </summary>
	public class UartFrame : BasicFrame
	{
		public UInt32 ResponseLength { get; set; }
	
		public UartFrame(FrameType dir): base(InterfaceType.Uart, dir)
		{
			ResponseLength = 0;
		}
	}
}
