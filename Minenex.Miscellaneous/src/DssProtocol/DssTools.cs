/*
 * Provides an extension method that turns a DSS hardware type into a display label. Several
 * hardware variants share one label, Unknown maps to an empty string, and any value not listed
 * falls back to the enum's own name.
 */
using System;

namespace Minenex.Miscellaneous.DssProtocol
{
	public static class DssTools
	{

		/// <summary>
		/// Returns text value corresponding to the HW type.
		/// </summary>
		/// <param name="eType">HW type</param>
		/// <returns>Text assigned to a particular value</returns>
		public static string GetPresentationText(this TDssHwType eType)
		{
			switch (eType)
			{
				// Both variants deliberately show the same label, as do the mk2 pair and the two
				// door variants below.
				case TDssHwType.DSS19IOCrystal:
				case TDssHwType.DSS19IO:
					return "DSS 19";
				case TDssHwType.DSS19_mk2:
				case TDssHwType.DSS19_mk2_Test:
					return "DSS 19 (mk2)";
				case TDssHwType.DSS19IO_24k:
					return "DSS 19 (24k)";
				case TDssHwType.DSSDoor:
				case TDssHwType.DSSDoorSlim:
					return "DSS Door";
				case TDssHwType.DSSDoor_mk2:
					return "DSS Door (mk2)";
				case TDssHwType.DSSTouch:
					return "DSS Touch";
				case TDssHwType.DSSMux:
					return "DSS MUX";
				case TDssHwType.DSSPid:
					return "DSS Pid";
				case TDssHwType.DSSIO82:
					return "DSS IO82";
				case TDssHwType.DSSIO28:
					return "DSS IO28";
				case TDssHwType.DSSPSU:
					return "DSS PSU";
				case TDssHwType.MilleteknikPSU:
					return "Milleteknik PSU";
				case TDssHwType.DC1:
					return "DC1";
				case TDssHwType.Rollock:
					return "Rollock";
				case TDssHwType.Unknown:
					// Unknown gives an empty string rather than its enum name.
					return String.Empty;
			}

			// Any value not listed above falls back to ToString, which gives the enum member name,
			// or the number for a value with no named member.
			return eType.ToString();
		}

	}

}
