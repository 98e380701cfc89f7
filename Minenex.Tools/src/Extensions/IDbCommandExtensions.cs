/*
 * Renders a command's text with each parameter reference replaced by its value, as formatted by
 * the caller's quoting function, for display or logging. It appends notes on parameters the text
 * never uses and on references left unreplaced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Minenex.Tools.Extensions
{
	public static class IDbCommandExtensions
	{
		public static string GetQuery(this IDbCommand pDbCommand, Func<object, string> pParamQuote)
		{
			if (pDbCommand == null)
				throw new ArgumentNullException("pDbCommand");
			if (pParamQuote == null)
				throw new ArgumentNullException("pParamQuote");

			string sQuery = pDbCommand.CommandText;
			if (pDbCommand.Parameters == null)
				return sQuery;

			List<string> pInconsistencies = new List<string>();

			// Longer names first, so that e.g. @p1 does not replace the start of @p10
			foreach (DbParameter pParam in pDbCommand.Parameters.Cast<DbParameter>().OrderByDescending(p => (p.ParameterName ?? string.Empty).Length))
			{
				if (sQuery.Contains("@" + pParam.ParameterName) == false)
					pInconsistencies.Add("superflous: @" + pParam.ParameterName);
				else
					sQuery = sQuery.Replace("@" + pParam.ParameterName, pParamQuote(pParam.Value));
			}

			// Only leftovers shaped like @p followed by digits are reported as missing; other
			// names still in the text are not.
			if (sQuery.Contains('@'))
			{
				foreach (Match iMatch in Regex.Matches(sQuery, "@p[0-9]+"))
				{
					foreach (Capture iCapture in iMatch.Captures)
						pInconsistencies.Add("missing: " + iCapture.Value);
				}
			}

			// Distinct merges repeats, so "SELECT @p3, @p3" with no p3 parameter becomes "SELECT
			// @p3, @p3 (missing: @p3)".
			if (pInconsistencies.Any())
				sQuery = string.Format("{0} ({1})", sQuery, string.Join(", ", pInconsistencies.Distinct()));

			return sQuery;
		}
	}
}
