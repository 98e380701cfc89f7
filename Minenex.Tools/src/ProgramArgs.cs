using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools
{
	/// <summary>
	/// Parses a program's arguments: "--name" or "--name=value" are options, everything else is a
	/// positional argument. A parse error prints the usage and ends the process with
	/// ExitCodeParseError.
	/// </summary>
	public static class ProgramArgs
	{
		/// <summary>
		/// Adds "--help", which prints the usage and ends the process with exit code 0.
		/// </summary>
		public static Boolean AddDefaultArgs { get; set; }
		public static Int32 ExitCodeParseError { get; set; } = 1;
		public static Boolean CaseSensitive { get; set; } = true;

		/// <summary>
		/// The options a program takes (name without "--", with its help text).
		/// </summary>
		public class ArgsDescription
		{
			public Dictionary<String, String> Options { get; } = new Dictionary<String, String>();
		}

		/// <summary>
		/// The parsed arguments; an option given without a value has the value "".
		/// </summary>
		public class Parsed
		{
			public Dictionary<String, String> Options { get; internal set; }
			public List<String> Positional { get; } = new List<String>();
		}

		/// <summary>
		/// With a null description every option is taken.
		/// </summary>
		public static Parsed Parse(String[] pArgs, ArgsDescription pDescription)
		{
			StringComparer pComparer = CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
			Dictionary<String, String> pKnown = pDescription == null ? null : new Dictionary<String, String>(pDescription.Options, pComparer);
			if (pKnown != null && AddDefaultArgs)
				pKnown["help"] = "Shows this help";

			Parsed pParsed = new Parsed { Options = new Dictionary<String, String>(pComparer) };
			foreach (String sArg in pArgs)
			{
				if (!sArg.StartsWith("--"))
				{
					pParsed.Positional.Add(sArg);
					continue;
				}
				String[] pParts = sArg.Substring(2).Split(new Char[] { '=' }, 2);
				if (pKnown != null && !pKnown.ContainsKey(pParts[0]))
				{
					Console.Error.WriteLine("Unknown argument: {0}", sArg);
					Exit(pKnown, ExitCodeParseError);
				}
				pParsed.Options[pParts[0]] = pParts.Length > 1 ? pParts[1] : "";
			}
			if (AddDefaultArgs && pParsed.Options.ContainsKey("help"))
				Exit(pKnown, 0);
			return pParsed;
		}

		private static void Exit(Dictionary<String, String> pKnown, Int32 iExitCode)
		{
			if (pKnown != null)
				foreach (KeyValuePair<String, String> pOption in pKnown.OrderBy(p => p.Key))
					Console.Error.WriteLine("  --{0}\t{1}", pOption.Key, pOption.Value);
			Environment.Exit(iExitCode);
		}
	}
}
