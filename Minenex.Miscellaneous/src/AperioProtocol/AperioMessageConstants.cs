namespace Minenex.Miscellaneous.AperioProtocol
{	public static class AperioMessageConstants
	{	public const byte REQUIRED_PROTOCOL_VERSION = 0x02;
		public const byte REQUIRED_PROTOCOL_REVISION = 0x01;
		//Bus protocol basics
		public const byte STX = 0x02;
		/// <summary>
		/// STX and ETX frame a message. ESCAPE and MASK mark bytes in the body that
		/// would clash with the framing bytes.
		/// </summary>
		public const byte ETX = 0x03;
		public const byte ESCAPE = 0x1B;
		public const byte MASK = 0x80;
		//Timeouts
		public const int INITIAL_COM_ERROR_TIMEOUT = 10;
		public const int DEFAULT_TIMEOUT = 250;
		public const int PROBE_TIMEOUT = 20;
		/// <summary>
		/// The timeout units are not shown here.
		/// </summary>
		public const int MAX_COM_CREDITS = 12;
	}
}
