using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Minenex.Tools
{
	/// <summary>
	/// Random bytes and strings from a cryptographic random source.
	/// </summary>
	public static class Randomize
	{
		private const String LETTERS_AND_DIGITS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
		private const String SYMBOLS = "!#%&()+,-.=@[]^_{}~";

		public static Byte[] GetBytes(Int32 iCount)
		{
			return RandomNumberGenerator.GetBytes(iCount);
		}

		/// <summary>
		/// Letters and digits, and with bSymbols some punctuation as well; without it the string
		/// is safe in a file name.
		/// </summary>
		public static String GetString(Int32 iLength, Boolean bSymbols)
		{
			return GetString(iLength, bSymbols ? new String[] { LETTERS_AND_DIGITS, SYMBOLS } : new String[] { LETTERS_AND_DIGITS });
		}

		/// <summary>
		/// Each character is taken from the characters of all given alphabets together.
		/// </summary>
		public static String GetString(Int32 iLength, IEnumerable<String> pAlphabets)
		{
			String sCharacters = String.Concat(pAlphabets);
			return RandomNumberGenerator.GetString(sCharacters, iLength);
		}
	}
}
