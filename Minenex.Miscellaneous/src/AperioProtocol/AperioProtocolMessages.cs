/*
 * Names the product identifiers and vendor codes; None is 0xFFFF.
 */
namespace Minenex.Miscellaneous.AperioProtocol
{	public enum TAperioProductId : ushort
	{	None = 0xFFFF,
		E100S = 0x0000,
		DBL352A = 0x0200
	}

	public enum TAperioVendor : byte
	{	AssaAbloyAb = 0x00,
		AssaAB = 0x02
	}
}
