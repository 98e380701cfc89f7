using System.IO;

namespace Minenex.Miscellaneous.Properties
{
	/// <summary>
	/// Embedded resources of Minenex.Miscellaneous (the src/Properties/*.bin files).
	/// </summary>
	/// <remarks>
	/// The DSS scrambling tables are the project's own: each is a permutation of the bytes 0 to 255
	/// (Fisher-Yates with System.Random seeded 1, 3 and 4 for default, 3 and 4), encrypted once
	/// with Encryption.EncryptData and the password and header DssScrambling reads them with.
	/// </remarks>
	internal static class Resources
	{
		internal static byte[] dss_scrambling_default { get { return GetBytes("dss_scrambling_default"); } }

		internal static byte[] dss_scrambling_3 { get { return GetBytes("dss_scrambling_3"); } }

		internal static byte[] dss_scrambling_4 { get { return GetBytes("dss_scrambling_4"); } }

		private static byte[] GetBytes(string sName)
		{
			using (Stream pStream = typeof(Resources).Assembly.GetManifestResourceStream("Minenex.Miscellaneous.Properties." + sName + ".bin"))
			using (MemoryStream pMemory = new MemoryStream())
			{
				pStream.CopyTo(pMemory);
				return pMemory.ToArray();
			}
		}
	}
}
