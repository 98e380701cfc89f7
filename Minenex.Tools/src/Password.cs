using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools
{
	/// <summary>
	/// Generate passwords and verify their quality - or lack hereof.
	/// </summary>
	public static class Password
	{
		/// <summary>
		/// Determine the strength of the password.
		/// </summary>
		public static TPasswordStrength Validate(String sPassword)
		{
			// Null is Invalid; an empty string is also Invalid because even Weak needs length 4.
			if(sPassword == null)
				return TPasswordStrength.Invalid;
			
			Int32 iCategories = CountCategories(sPassword);
			
			// Checked strongest first, so the first match is the highest level met; e.g.
			// "Abc12345" (8 chars, 3 categories) is Medium.
			TPasswordStrength[] eStrengths = new TPasswordStrength[]
			{
				TPasswordStrength.Strong,
				TPasswordStrength.Medium,
				TPasswordStrength.Weak
			};
			foreach(TPasswordStrength eStrength in eStrengths)
				if(sPassword.Length >= GetRequiredLength(eStrength) && iCategories >= GetRequiredCategories(eStrength))
					return eStrength;
			return TPasswordStrength.Invalid;
		}
		
		/// <summary>
		/// Validate the specified password using custom parameters.
		/// </summary>
		public static Boolean Validate(String sPassword, Int32 iRequiredLength, Int32 iRequiredCategories)
		{
			if(sPassword == null || sPassword.Length < iRequiredLength)
				return false;
			if(CountCategories(sPassword) < iRequiredCategories)
				return false;
			return true;
		}

		/// <summary>
		/// Generate a Password of the specified length with or without certain characters.
		/// </summary>
		public static String Generate(Int32 iLength, TPasswordContent eContent)
		{
			IEnumerable<String> pLists = GetReferencesByContent(eContent);
			return Randomize.GetString(iLength, pLists);
		}
		
		/// <summary>
		/// Generates a password based on a predefined strength with premade length, upper-, and lower-case and digits.
		/// </summary>
		public static String Generate(TPasswordStrength eStrength)
		{
			IEnumerable<String> pLists;
			switch(eStrength)
			{
				case TPasswordStrength.Weak:
					// Weak and Medium share the same alphabets; only the required length differs.
					pLists = GetReferencesByContent(TPasswordContent.UppercaseLetters | TPasswordContent.LowercaseLetters | TPasswordContent.Numbers);
					break;
				case TPasswordStrength.Medium:
					pLists = GetReferencesByContent(TPasswordContent.UppercaseLetters | TPasswordContent.LowercaseLetters | TPasswordContent.Numbers);
					break;
				case TPasswordStrength.Strong:
					pLists = GetReferencesByContent(TPasswordContent.UppercaseLetters | TPasswordContent.LowercaseLetters | TPasswordContent.Numbers | TPasswordContent.Symbols);
					break;
				default:
					throw new ArgumentException(String.Format("Invalid strengt argument given: {0}", eStrength), "eStrength");
			}
			Int32 iMinimumLength = GetRequiredLength(eStrength);
			// Random strings may miss a category, so generation retries until the rating reaches
			// the target; Strong needs all four categories in 12 chars.
			do
			{
				String sPassword = Randomize.GetString(iMinimumLength, pLists);
				TPasswordStrength eValidation = Validate(sPassword);
				// This comparison depends on the enum values being ordered Weak < Medium < Strong.
				if(eValidation >= eStrength)
					return sPassword;
			} while(true);
		}
		
		private static IEnumerable<String> GetReferencesByContent(TPasswordContent eContent)
		{
			List<String> pLists = new List<String>();
			if(eContent.HasFlag(TPasswordContent.LowercaseLetters))
				pLists.Add(CONTENT_LOWERCASE_LETTERS);
			if(eContent.HasFlag(TPasswordContent.UppercaseLetters))
				pLists.Add(CONTENT_UPPERCASE_LETTERS);
			if(eContent.HasFlag(TPasswordContent.Numbers))
				pLists.Add(CONTENT_NUMBERS);
			if(eContent.HasFlag(TPasswordContent.Symbols))
				pLists.Add(CONTENT_SYMBOLS);
			return pLists;
		}
		
		/// <summary>
		/// Gets the minimum length required by the provided password strength.
		/// </summary>
		private static Int32 GetRequiredLength(TPasswordStrength eStrength)
		{
			switch(eStrength)
			{
				case TPasswordStrength.Weak:
					return 4;
				case TPasswordStrength.Medium:
					return 8;
				case TPasswordStrength.Strong:
					return 12;
			}
			// Unknown levels need length 0 and 0 categories, so any non-null string meets them.
			return 0;
		}
		
		/// <summary>
		/// Gets the minimum number of character categories required by the provided password strength.
		/// </summary>
		private static Int32 GetRequiredCategories(TPasswordStrength eStrength)
		{
			switch(eStrength)
			{
				case TPasswordStrength.Weak:
					return 1;
				case TPasswordStrength.Medium:
					return 3;
				case TPasswordStrength.Strong:
					return 4;
			}
			return 0;
		}
		
		/// <summary>
		/// Counts how many unique character categories the provided password accounts for.
		/// </summary>
		/// <param name="sPassword">Password string</param>
		/// <returns>Category count</returns>
		private static Int32 CountCategories(String sPassword)
		{
			Int32 iCategories = 0;
			// Characters outside these four lists, such as spaces or non-ASCII letters, count
			// toward no category.
			IEnumerable<String> pCategories = GetReferencesByContent(TPasswordContent.All);
			foreach(String sCategory in pCategories)
				if(StringContainsAnyCharacter(sPassword, sCategory))
					iCategories++;
			return iCategories;
		}
		
		/// <summary>
		/// Determines whether the provided string contains any character listed in the provided list.
		/// </summary>
		/// <returns><c>true</c> at the first sign of relation; otherwise <c>false</c></returns>
		/// <param name="sString">Target string</param>
		/// <param name="sCharacterList">List of characters to detect a relation from.</param>
		private static Boolean StringContainsAnyCharacter(String sString, String sCharacterList)
		{
			return sCharacterList.Any(x => sString.Contains(x));
		}

		//  ========================================================================
		
		private const String CONTENT_LOWERCASE_LETTERS = "abcdefghijklmnopqrstuvwxyz";
		private const String CONTENT_UPPERCASE_LETTERS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		private const String CONTENT_NUMBERS = "0123456789";
		private const String CONTENT_SYMBOLS = @"`~!@#$%^&*()_-+={}[]\|:;""'<>,.?/";
		
	}
}
