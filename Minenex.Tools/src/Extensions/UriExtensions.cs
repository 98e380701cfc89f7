/*
 * Accepts a string only if it is a well-formed absolute URI that also parses into a Uri.
 */
using System;

namespace Minenex.Tools.Extensions
{
	public static class UriExtensions
	{
		public static bool IsValidUri(this string sText)
		{
			if (!Uri.IsWellFormedUriString(sText, UriKind.Absolute))
				return false;

			Uri pValue;
			if(!Uri.TryCreate(sText, UriKind.Absolute, out pValue))
				return false;

			return true;
		}
	}
}
