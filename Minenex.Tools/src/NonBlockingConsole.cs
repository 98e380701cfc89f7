using System;
using System.IO;
using System.Runtime.Serialization;
using Minenex.Tools.DataStructures;

namespace Minenex.Tools
{
	/// <summary>
	/// Non-blocking console: Complete non-blocking thread-safe console output solution.
	/// Enqueue all output for any thread and let the console thread deque and output the messages.
	/// </summary>
	[Serializable]
	public class NonBlockingConsoleException : Exception
	{
		public NonBlockingConsoleException(String sMessage, params Object[] pArgs) : base(String.Format(sMessage, pArgs))
		{
		}
		
		protected NonBlockingConsoleException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
	
	public static class NonBlockingConsole
	{
		/// <summary>
		/// Build with some buffering/watermark capabilities before we enqueue all output at once. However the
		/// processing loop should never end up with handling described exception. It should log out heavily if
		/// this happens.
		/// </summary>
		private const Int32 MaximumQueueCount = 10 * 1024; // 10k items
		
		/// <summary>
		/// Gets a value indicating whether there is pending data to write.
		/// </summary>
		/// <value><c>true</c> if there is pending data to write; otherwise, <c>false</c>.</value>
		public static Boolean HasPendingData
		{
			get { return m_pQueue.Count > 0; }
		}

		/// <summary>
		/// Writes the specified value to the console without a trailing new-line character.
		/// </summary>
		public static void Write(String sValue)
		{
			Write(TOutputStream.StdOut, sValue);
		}

		/// <summary>
		/// Writes the specified value to the console without a trailing new-line character.
		/// </summary>
		public static void Write(TOutputStream eStream, String sValue, ConsoleColor? eColor = null)
		{
			InternalWrite(eStream, sValue, eColor, false);
		}

		/// <summary>
		/// Writes the specified value to the console including a trailing new-line character.
		/// </summary>
		public static void WriteLine(String sValue)
		{
			WriteLine(TOutputStream.StdOut, sValue);
		}

		/// <summary>
		/// Writes the specified value to the console including a trailing new-line character.
		/// </summary>
		public static void WriteLine(TOutputStream eStream, String sValue, ConsoleColor? eColor = null)
		{
			InternalWrite(eStream, sValue, eColor, true);
		}

		/// <summary>
		/// Writes the text representation of the specified arguments, using the specified format information, 
		/// to the standard output stream followed by the current line terminator.
		/// </summary>
		public static void WriteFormat(String sFormat, params Object[] pObjects)
		{
			WriteFormat(TOutputStream.StdOut, sFormat, pObjects);
		}

		/// <summary>
		/// Writes the text representation of the specified arguments, using the specified format information, 
		/// to the standard output stream followed by the current line terminator.
		/// </summary>
		public static void WriteFormat(TOutputStream eStream, String sFormat, params Object[] pObjects)
		{
			String sMessage = String.Format(sFormat, pObjects);
			InternalWrite(eStream, sMessage, null, true);
		}
		
		private static void InternalWrite(TOutputStream eStream, String sValue, ConsoleColor? eColor, Boolean bNewLine)
		{
			// Is the queue full?
			if(m_pQueue.Count > MaximumQueueCount)
			{
				// Clear the queue, throw exception
				m_pQueue.Clear();
				throw new NonBlockingConsoleException("Queue is full");
			}
			
			ConsoleItem pItem = new ConsoleItem();
			pItem.Stream = eStream;
		    pItem.Color = eColor;
			pItem.TimeStamp = DateTime.Now;
			// The thread name falls back to the managed id, so unnamed threads still get a label.
			pItem.ThreadName = (System.Threading.Thread.CurrentThread.Name ?? System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
			pItem.Value = sValue;
			pItem.NewLine = bNewLine;

			// Already confirmed queue isnt full
			m_pQueue.Enqueue(pItem, false);
		}

		/// <summary>
		/// Describes a single output task.
		/// </summary>
		private class ConsoleItem
		{
			public TOutputStream Stream;
			public ConsoleColor? Color;
			public Boolean NewLine;
        	public DateTime TimeStamp;
        	public String ThreadName;
			public String Value;
		}
		
		//  ========================================================================

		/// <summary>
		/// Queue holding all output messages. Waitor for enqueued data.
		/// </summary>
		private static PCQueue<ConsoleItem> m_pQueue;
		private static ConsoleColor m_eDefaultConsoleColor;

		//  ========================================================================
		
		/// <summary>
		/// Initializes the <see cref="NonBlockingConsole"/> class.
		/// </summary>
		static NonBlockingConsole()
		{
			SetupConsole();
			// Output runs on a below-normal priority consumer, so heavy CPU load can delay console
			// text.
			m_pQueue = new PCQueue<ConsoleItem>(System.Threading.ThreadPriority.BelowNormal);
			// The first batch waits 100 ms and later batches are 3 ms apart, so output is never
			// immediate.
			m_pQueue.StartupDelayMs = 100; // Expect no immediate logging
			m_pQueue.BatchIntervalMs = 3; // 3ms
			m_pQueue.OnEnqueuedData += OnEnqueuedData;
		}

		/// <summary>
		/// Setup console encoding etc.
		/// </summary>
		private static void SetupConsole()
		{
			// Encoding
			try
			{
				// The default color is captured once here; a color change made elsewhere later is
				// overwritten after each colored item.
				m_eDefaultConsoleColor = Console.ForegroundColor;
				
				// UTF-8 without BOM keeps redirected output free of a leading byte-order mark;
				// failures, such as having no console, are ignored.
				System.Text.Encoding pEncoding = new System.Text.UTF8Encoding(false);
				Console.InputEncoding = pEncoding;
				Console.OutputEncoding = pEncoding;
			}
			catch(Exception)
			{
				// Ignore
			}
		}

		//  ========================================================================
		// PUBLIC SECTION
		//  ========================================================================
		
		/// <summary>
		/// Joins the console thread before exit. When calling this method all pending console
		/// write tasks will be executed.
		/// </summary>
		public static void Join()
		{
			// Disposes the queue, which flushes pending items as the summary states; writes after
			// this call go to a disposed queue.
			m_pQueue.Dispose();
		}

		/// <summary>
		/// Batch processing thread - enqueued messages are handled in batches separated by a pre-defined time interval.
		/// </summary>
		private static void OnEnqueuedData(ConsoleItem[] pItems)
		{
		    Boolean bHasColor;
		    foreach(ConsoleItem pItem in pItems)
			{
				// The color is switched only if it differs from the current one, and restored only
				// in that case.
				bHasColor = pItem.Color.HasValue && pItem.Color.Value != Console.ForegroundColor;
				String sValue = pItem.Value;
			    TextWriter pTarget = (pItem.Stream == TOutputStream.StdErr ? Console.Error : Console.Out);
				// Apply new color?
				if(bHasColor)
					Console.ForegroundColor = pItem.Color.Value;
				// Write output
				if(pItem.NewLine)
					pTarget.WriteLine(sValue);
				else pTarget.Write(sValue);
				// Restore color?
				if(bHasColor)
					Console.ForegroundColor = m_eDefaultConsoleColor;
			}
		}

		/// <summary>
		/// Writes all pending messages to the console immediately.
		/// </summary>
		public static void WritePendingData()
		{
			m_pQueue.ReportPendingData();
		}
	}
}
