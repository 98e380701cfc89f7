#region Using Directives

using System;
using System.Threading;

#endregion

namespace Minenex.Miscellaneous
{

  /// <summary>
  /// Console helpers that are independent of ConsoleAsync.
  /// </summary>
  public static class ConsoleTools
  {

    #region Public Methods

    /// <summary>
    /// Print a countdown message and waits until the countdown finishes or until a key is pressed.
    /// </summary>
    /// <param name="iSeconds">The number of seconds of countdown and wait.</param>
    /// <param name="sMessage">Optional message to print while counting down.</param>
    public static void ConsoleCountdown( int iSeconds = 5, string sMessage = "The application will now terminate..." )
    {
      Console.ResetColor();
      Console.WriteLine( Environment.NewLine );
      if( !string.IsNullOrEmpty( sMessage ) )
        Console.Write( sMessage );
      // Zero or negative seconds prints the message and returns at once without waiting.
      if( iSeconds < 1 )
        return;
      // Capped at 9 so the count is always one digit and the single backspace overwrites it
      // cleanly.
      if( iSeconds > 9 )
        iSeconds = 9;
      // Ten 100 ms ticks per second keep a key press responsive; e.g. 5 seconds gives 50 ticks and
      // prints 5,4,3,2,1.
      for( int i = iSeconds * 10; i > 0; --i )
      {
        if( Console.KeyAvailable )
          return;
        if( i % 10 == 0 )
          Console.Write( "\b{0}", i / 10 );
        Thread.Sleep( 100 );
      }
    }

    #endregion

  }

}
