using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Minenex.Tools.Extensions;

namespace Minenex.Tools
{
    /// <summary>
    /// Handles PID files
    /// </summary>
    public static class PidFile
    {
        #region --- Methods --------------------

        /// <summary>
        /// Writes the Process ID of this application instance to the given PID file.
        /// </summary>
        public static bool Write( string sPidFile )
        {
            // A null or empty path returns false without touching any file.
            if ( string.IsNullOrEmpty( sPidFile ) == true )
                return false;
            
            int iCurrentPID = GetPid( );
            try
            {
                // The set drops duplicate PIDs, so writing twice from one process stores its PID
                // once.
                HashSet<int> hPids = new HashSet<int>( ParsePids( sPidFile ) );
                hPids.Add( iCurrentPID );
                
                // Reading and rewriting the file are separate steps with no lock, so two processes
                // updating it at the same time can overwrite each other's PID.
                WritePids( sPidFile, hPids );
                DebugLog.Debug( "PidFile: PID {0} added to {1}", iCurrentPID, sPidFile );
                
                return true;
            }
            catch ( Exception e )
            {
                DebugLog.Error( "Failed to write pid file \"{0}\": {1}", sPidFile, e.Message );
                return false;
            }
        }
        
        /// <summary>
        /// Remove this application instance from the PID file. If the PID file is empty, it will
        /// be deleted.
        /// </summary>
        public static bool Cleanup( string sPidFile )
        {
            if ( string.IsNullOrEmpty( sPidFile ) == true )
                return false;
            
            int iCurrentPID = GetPid( );
            try
            {
                // Removing a PID that is not present leaves the set unchanged, and the file is
                // still rewritten.
                HashSet<int> hPids = new HashSet<int>( ParsePids( sPidFile ) );
                hPids.Remove( iCurrentPID );
                
                // An empty set deletes the file instead of writing an empty one.
                WritePids( sPidFile, hPids );
                DebugLog.Debug( "PidFile: PID {0} removed from {1}", iCurrentPID, sPidFile );
                
                return true;
            }
            catch ( Exception e )
            {
                DebugLog.Error( "Failed to cleanup pid file \"{0}\": {1}", sPidFile, e.Message );
                return false;
            }
        }
        
        /// <summary>
        /// Returns this process' PID.
        /// </summary>
        private static int GetPid( )
        {
            return Process.GetCurrentProcess( ).Id;
        }

        /// <summary>
        /// Parses a PID file and return an enumeration of sanitized PIDs.
        /// </summary>
        private static IEnumerable<int> ParsePids( string sPidFile )
        {
            // A missing or empty file yields no PIDs, so the first Write creates the file from
            // scratch.
            if ( File.Exists( sPidFile ) == false )
                return new int[ 0 ];
            
            string[] sLines = File.ReadAllLines( sPidFile );
            if ( sLines.Length < 1 )
                return new int[ 0 ];
            
            // Only the first line is read; later lines are ignored.
            string sPids = sLines[ 0 ];
            LinkedList<int> lPids = new LinkedList<int>( );
            foreach ( string s in sPids.Split( ' ' ) )
            {
                int iPid;
                // Tokens that are not integers are skipped, so "12 x 34" gives 12 and 34.
                if ( int.TryParse( s.Trim( ), out iPid ) == true )
                    lPids.AddLast( iPid );
            }
            return lPids;
        }

        /// <summary>
        /// Write space-delimited PIDs to file. Deletes the file if no PIDs
        /// are left over.
        /// </summary>
        private static void WritePids( string sPidFile, IEnumerable<int> pPids )
        {
            if ( pPids == null || pPids.IsEmpty() == true )
            {
                if ( File.Exists( sPidFile ) == true )
                    File.Delete( sPidFile );
            }
            else
            {
                // Example: PIDs 12 and 34 are written as "12 34" with no trailing newline.
                string sPids = string.Join( " ", pPids.Select( x => x.ToString( ) ) );
                File.WriteAllText( sPidFile, sPids );
            }
        }
        
        #endregion
    }
}
