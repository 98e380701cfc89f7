using System;

namespace Minenex.Tools
{
	/// <summary>
	/// Provides fundamental methods for user-interaction tasks with console applications.
	/// Prompt user for input and display messages in a thread-safe manner.
	/// </summary>
	public static class Interaction
	{
		/// <summary>
		/// Occurs when input is requested.
		/// </summary>
		public static event Func<String> OnWaitForInput;

		/// <summary>
		/// Occurs when data is being written to screen or any alternative medium.
		/// </summary>
		public static event Action<String> OnWrite;

		/// <summary>
		/// Displays a fied message to the userm, and waits for the user to provide data.
		/// </summary>
		public static String WaitForInput(String sFormat, params Object[] pArgs)
		{
			// Guarentee that the prompt string ends in a trailing whitespace
			sFormat = String.Format("{0} ", sFormat.TrimEnd());
			
			// Emit prompt format and wait
			if(!String.IsNullOrEmpty(sFormat))
				Write(sFormat, pArgs);
			// Returns null when no input handler is attached.
			return WaitForInput();
		}

		/// <summary>
		/// Waits for the user to provide data.
		/// </summary>
		public static String WaitForInput()
		{
			// With several subscribers, only the last handler's return value is used.
			if(OnWaitForInput != null)
				return OnWaitForInput();
			return null;
		}

		/// <summary>
		/// Ask the user to answer the former message with either 'yes' or 'no'
		/// Return a Boolean that indicate their answer.
		/// </summary>
		public static Boolean WaitForYesNo(String sFormat, params Object[] pArgs)
		{
			// Add YesNo prompt
			sFormat = String.Format("{0} (y/n)", sFormat);
			
			// Allow the user to reply with only yes or no
			Boolean? bValue;
			// Loops until a recognised answer; a null reply from WaitForInput makes InterpretYesNo
			// throw instead of retrying.
			do
			{
				// Wait for user input
				String sReply = WaitForInput(sFormat, pArgs);
				bValue = InterpretYesNo(sReply);
			}
			while(!bValue.HasValue);
			return bValue.Value;
		}

		/// <summary>
		/// Write formatted text to output.
		/// </summary>
		public static void Write(String sFormat, params Object[] pArgs)
		{
			// The text is formatted only when a subscriber exists; with none, formatting errors
			// stay unnoticed.
			if(OnWrite != null)
				OnWrite(String.Format(sFormat, pArgs));
		}

		/// <summary>
		/// Writes formatted text to output and then an additional new-line character.
		/// </summary>
		public static void WriteLine(String sFormat, params Object[] pArgs)
		{
			if(OnWrite != null)
				OnWrite(String.Format("{0}{1}", String.Format(sFormat, pArgs), Environment.NewLine));
		}
		
		/// <summary>
		/// Converts the given string into either Boolean, yes or no.
		/// </summary>
		private static Boolean? InterpretYesNo(String sReply)
		{
			// ToLower uses the current culture; accepts English and Scandinavian yes/no words,
			// then falls back to "true"/"false".
			switch(sReply.ToLower())
			{
				case "y":
				case "yes":
				case "j":
				case "ja":
					return true;
				case "n":
				case "no":
				case "nej":
					return false;
				default:
					Boolean bOutput;
					// Unrecognised text yields null, which the caller treats as a reason to ask
					// again.
					if(Boolean.TryParse(sReply, out bOutput))
						return bOutput;
					else return null;
			}
		}
	}
}
