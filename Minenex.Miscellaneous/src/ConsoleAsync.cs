#region Using Directives

using System;

using System.Threading;
using System.Threading.Tasks;

using static Minenex.Tools.ProgramArgs;

#endregion

namespace Minenex.Miscellaneous
{

  /// <summary>
  /// Base class for console programs: derive from it, override the virtual hooks and call Run from
  /// Main so the work runs on a task that Ctrl+C can cancel.
  /// </summary>
  public class ConsoleAsync
  {

    #region Properties

    /// <summary>
    /// Gets the input arguments parsed in a <see cref="Parsed"/> object.
    /// </summary>
    protected Parsed Args { get; private set; }

    /// <summary>
    /// Gets the <see cref="CancellationToken"/> that is used to indicate
    /// that the program should cancel due to console events like CTRL+C.
    /// </summary>
    /// <value>The cancellation token.</value>
    protected CancellationToken CancellationToken { get; private set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Starts the main entry point of the application.
    /// Please use this instead of the Main-method in your console application class.
    /// </summary>
    /// <returns>An exit code. Conventionally, 0 indicates no error.</returns>
    /// <param name="pArgs">The input arguments given through Main().</param>
    public int Run( string[] pArgs )
    {
      CancellationTokenSource pCTS = new CancellationTokenSource();
      Console.TreatControlCAsInput = false;
      Console.CancelKeyPress += ( s, e ) =>
      {
        // Setting Cancel keeps the process alive so MainAsync can observe the token, run Cleanup
        // and return an exit code.
        e.Cancel = true;
        pCTS.Cancel();
        Console.WriteLine( "Cancel signal received..." );
      };
      CancellationToken = pCTS.Token;

      // Wait below unwraps nothing, so any exception thrown by MainAsync, including the
      // cancellation from ThrowIfCancellationRequested, arrives as an AggregateException and
      // yields -1.
      Task<int> pMainTask = Task.Run( () => MainAsync( pArgs ) );
      try
      {
        pMainTask.Wait();
      }
      catch( AggregateException pAggregateException )
      {
        foreach( Exception pInnerException in pAggregateException.InnerExceptions )
          Console.Error.Write( pInnerException.Message );
        return -1;
      }
      catch( Exception pException )
      {
        Console.Error.Write( pException.Message );
        return -1;
      }

      // Reached only when Wait returned without throwing; kept as a guard so Result is never read
      // from a task that did not complete.
      if( pMainTask.Status != TaskStatus.RanToCompletion )
      {
        Console.Error.Write( $"Program did not terminate gracefully. Status: {pMainTask.Status}" );
        if( pMainTask.Exception != null )
          foreach( Exception pInnerException in pMainTask.Exception.InnerExceptions )
            Console.Error.Write( pInnerException.Message );
        return -2;
      }
      return pMainTask.Result;
    }

    #endregion

    #region Internal Methods

    private async Task<int> MainAsync( string[] pArgs )
    {
      // Order matters: Args must be set before Initialize, and Initialize runs before MainLoop.
      ParseArgs( pArgs );
      Initialize();

      int iExitCode;
      try
      {
        iExitCode = await MainLoop();
      }
      finally
      {
        Cleanup();
      }
      // Cleanup always runs first, also when MainLoop throws; after Ctrl+C this throw turns the
      // exit code into -1 in Run.
      CancellationToken.ThrowIfCancellationRequested();

      return iExitCode;
    }

    private void ParseArgs( string[] pArgs )
    {
      // These static settings of ProgramArgs are set on every call, so they apply to any later
      // Parse in the process too.
      AddDefaultArgs = true;
      ExitCodeParseError = -1;
      CaseSensitive = true;
      ArgsDescription pArgsDescription = GetArgDescriptions();
      Args = Parse( pArgs, pArgsDescription );
    }

    #endregion

    #region Virtual methods

    /// <summary>
    /// When overriden in a derived class,
    /// gives the <see cref="ArgsDescription"/> that is used
    /// to verify the correctness of the input arguments.
    /// </summary>
    protected virtual ArgsDescription GetArgDescriptions()
    {
      // Returning null hands Parse no description of the accepted arguments.
      return null;
    }

    /// <summary>
    /// When overriden in a derived class,
    /// called after parsing of input arguments completed, but before <see cref="MainLoop"/>.
    /// </summary>
    protected virtual void Initialize() { }
    /// <summary>
    /// When overriden in a derived class,
    /// called after the program terminated, but before <see cref="CancellationToken"/> is thrown.
    /// </summary>
    protected virtual void Cleanup() { }

    /// <summary>
    /// When overriden in a derived class,
    /// the main loop of the program when it is running.
    /// </summary>
    /// <returns>The program exit code. Conventially, 0 means no error.</returns>
    protected virtual Task<int> MainLoop()
    {
      return Task.FromResult( 0 );
    }

    #endregion

  }

}
