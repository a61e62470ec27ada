using System.ComponentModel;

namespace GaldaTro.Settings
{
	/// <summary>
	/// Verbindungsmodus
	/// </summary>
	public enum ConnectionMode
	{
		[Description("LIN-Mode")]
		NormalLIN,
		[Description("Fast-LIN-Mode")]
		FastLIN,
		[Description("Fast-LIN-Mode (erzwungen)")]
		FastLINOnly,
		[Description("UART")]
		UART
	};

	/// <summary>
	/// Löschmethode
	/// </summary>
	public enum EraseMode
	{
		[Description("Löschen Komplettflash")]
		full,
		[Description("Löschen benutzten Flash")]
		used,
		[Description("Löschen spezifizierten Bereich")]
		range
	};

	/// <summary>
	/// Power/VSUP Reset on/off
	/// </summary>
	public enum PnVsFunction
	{
		/// <summary>
		/// Values are set explicitly, so reordering members keeps Off, On and Reset at 0, 1 and 2.
		/// </summary>
		Off = 0,
		On = 1,
		Reset = 2
	}

	/// <summary>
	/// Welche Protokoll Version für die RENRIZA Kommandosytnax verwendet wird
	/// </summary>
	public enum RenrizaProtocol
	{
		/// <summary>
		/// V1 is stored as 0 and V2 as 1, not as their version numbers.
		/// </summary>
		V1 = 0,
		V2 = 1
	};

}
