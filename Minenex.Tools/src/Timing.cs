using System;
using System.Diagnostics;

namespace Minenex.Tools
{
    /// <summary>
    /// A timing class for the Minenex.Tools system. Its results are in ms and it keeps track of
    /// time since the first call of a Timing method, which probably means since the program was
    /// started. This one is more precise than Environment.TickCount because it uses a native
    /// stopwatch method
    /// </summary>
    public static class Timing
    {
        #region Variables Declaration

            /// <summary>
            /// The most precise timing object available in Minenex.Tools library
            /// </summary>
            private static Stopwatch m_pStopwatch;


            /// <summary>
            /// The minimum value a timer (or timestamp) can be
            /// </summary>
            public const long MinValue = Int64.MinValue;

            /// <summary>
            /// The maximum value a timer (or timestamp) can be
            /// </summary>
            public const long MaxValue = Int64.MaxValue;
        
            /// <summary>
            /// Value given to a timer (or timestamp) to set it as not started (or not valid)
            /// </summary>
            public const long NotStartedValue = Int64.MinValue + 1;


        #endregion

        #region Constructor

            /// <summary>
            /// Initializes internal variables of a Timing static class
            /// </summary>
            static Timing()
            {
                // The stopwatch starts when the class is first touched, so every timestamp is
                // milliseconds since that moment and timestamps from different processes cannot be
                // compared.
                m_pStopwatch = Stopwatch.StartNew();
            }

        #endregion



        #region Properties

            /// <summary>
            /// Gets the elapsed, milliseconds since the first timer start
            /// </summary>
            private static long Elapsed
            {
                get
                {
                    return (m_pStopwatch.ElapsedMilliseconds);
                }
            }

        #endregion


        #region Public Timing Functions


            /// <summary>
            /// Starts a timer and returns current timestamp
            /// </summary>
            /// <returns>Current timestamp</returns>
            public static long Start()
            {
                return Elapsed;
            }

            /// <summary>
            /// Starts a timer for an amount of milliseconds after the call
            /// </summary>
            /// <param name="iMilliseconds">How long should the Timing be set off in the future in milliseconds</param>
            /// <returns>Target future timestamp</returns>
            public static long Start(long iMilliseconds)
            {
                // The three sentinels pass through unchanged so a caller can forward "never",
                // "already" or "not started" through Start without adding an offset to them.
                if(iMilliseconds == NotStartedValue) return NotStartedValue;
                else if(iMilliseconds == MinValue) return MinValue;
                else if(iMilliseconds == MaxValue) return MaxValue;

                // No overflow check: a large positive offset near MaxValue wraps to a negative
                // timestamp that TimeHasPassed then reports as already passed.
                return (Elapsed + iMilliseconds);
            }

            /// <summary>
            /// Starts a timer for a timespan after call
            /// </summary>
            /// <param name="tsTimeStamp">TimeSpan to for how long should the Timing be set off in the future</param>
            /// <returns>Target future timestamp</returns>
            public static long Start(System.TimeSpan tsTimeStamp)
            {
                // Convert.ToInt64 rounds the fractional milliseconds to the nearest whole value,
                // so 1.5 ms becomes 2 and 2.5 ms becomes 2 (banker's rounding).
                return (Elapsed + System.Convert.ToInt64(tsTimeStamp.TotalMilliseconds));
            }

            /// <summary>
            /// Gets a boolean value whether a timing object has been started
            /// </summary>
            /// <param name="iStartTime">Timing object of a what needs to be determined boolean value</param>
            /// <returns>Whether the object timing has been set or not</returns>
            public static bool IsStarted(long iStartTime)
            {
                // Only NotStartedValue counts as not started; MinValue and MaxValue are started
                // timestamps meaning "long ago" and "never".
                return (iStartTime != NotStartedValue);
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) in milliseconds
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <returns>Elapsed milliseconds since start timestamp</returns>
            public static long ElapsedMilliseconds(long iStartTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMilliseconds(long): not a valid argument");

                // MinValue stands for a timer started infinitely long ago, so the elapsed time is
                // reported as the whole stopwatch time instead of an overflowing subtraction.
                if(iStartTime == MinValue) return Elapsed;
                else if(iStartTime == MaxValue) return 0;

                // Negative when iStartTime lies in the future, for example a value from
                // Start(5000) read immediately gives about -5000.
                return Elapsed - iStartTime;
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) in seconds
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <returns>Elapsed seconds since start timestamp</returns>
            public static long ElapsedSeconds(long iStartTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedSeconds(long): not a valid argument");

                // Integer division truncates toward zero: 1999 ms reports 1 second and -1999 ms
                // reports -1.
                if(iStartTime == MinValue) return (Elapsed/1000);
                else if(iStartTime == MaxValue) return 0;

                long iElapsedMs = (Elapsed - iStartTime);

                return iElapsedMs/1000;
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) in minutes
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <returns>Elapsed minutes since start timestamp</returns>
            public static long ElapsedMinutes(long iStartTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMinutes(): not a valid argument");

                // 60000 ms per minute; 119999 ms reports 1 minute.
                if(iStartTime == MinValue) return (Elapsed/60000);
                else if(iStartTime == MaxValue) return 0;

                long iElapsedMs = (Elapsed - iStartTime);

                return iElapsedMs/60000;
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) as System.TimeSpan object
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <returns>Elapsed time since start timestamp as System.TimeSpan object</returns>
            public static System.TimeSpan ElapsedTimeSpan(long iStartTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedTimeSpan(long): not a valid argument");

                // MaxValue means "never started counting", so no time has elapsed and the result
                // is zero rather than a huge negative span.
                if(iStartTime == MinValue) return System.TimeSpan.FromMilliseconds(Elapsed);
                else if(iStartTime == MaxValue) return System.TimeSpan.Zero;

                return System.TimeSpan.FromMilliseconds((Elapsed - iStartTime));
            }



            /// <summary>
            /// Gets an elapsed time (since timing object start) in milliseconds
            /// and resets the timing object if the difference is not smaller than
            /// given timing delay
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <param name="iDelayBeforeReset">
            /// Timing delay in milliseconds before the timing object can be reset
            /// </param>
            /// <returns>True if timing object has been reset</returns>
            public static bool ElapsedMilliseconds(ref long iStartTime, long iDelayBeforeReset)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMilliseconds(): not a valid argument");

                // A MaxValue timer never fires and is never reset.
                if(iStartTime == MaxValue) return false;
                else if(iStartTime == MinValue)
                {
                    // A MinValue timer counts as overdue, so the first call always fires and turns
                    // it into a real timestamp.
                    iStartTime = Elapsed;
                    return true;
                }

                long iDifference = (Elapsed - iStartTime);

                // Delay is inclusive: with a 1000 ms delay, exactly 1000 ms elapsed fires.
                bool bDelayTimeArrived = (iDifference >= iDelayBeforeReset);
                // Elapsed is read again here, so the new start can be a millisecond or so later
                // than the value used for iDifference; the overshoot past the delay is discarded,
                // not carried into the next period.
                if(bDelayTimeArrived) iStartTime = Elapsed;
                return bDelayTimeArrived;
            }

            /// <summary>
            /// Checks whether given timestamp has already been reached
            /// </summary>
            /// <param name="iTimestamp">Timestamp to check</param>
            /// <returns>True if current timestamp is not smaller than given timestamp</returns>
            public static bool TimeHasPassed(long iTimestamp)
            {
                if(iTimestamp == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.TimeHasPassed(): not a valid argument");

                // MaxValue is a timestamp that never arrives and MinValue one that has always
                // passed, whatever the stopwatch reads.
                if(iTimestamp == MaxValue) return false;
                else if(iTimestamp == MinValue) return true;

                return (Elapsed >= iTimestamp);
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) in seconds and resets
            /// the timing object if the difference is not smaller than given timing delay
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <param name="iDelayBeforeReset">
            /// Timing delay in seconds before the timing object can be reset
            /// </param>
            /// <returns>True if timing object has been reset</returns>
            public static bool ElapsedSeconds(ref long iStartTime, long iDelayBeforeReset)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedSeconds(ref long, long): not a valid argument");

                if(iStartTime == MaxValue) return false;
                else if(iStartTime == MinValue)
                {
                    iStartTime = Elapsed;
                    return true;
                }

                // Seconds are truncated before comparing, so a 2 second delay fires only after
                // 2000 ms, not at 1500 ms.
                long iDifference = ((Elapsed - iStartTime)/1000);

                bool bDelayTimeArrived = (iDifference >= iDelayBeforeReset);
                if(bDelayTimeArrived) iStartTime = Elapsed;
                return bDelayTimeArrived;
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) in minutes
            /// and resets the timing object if the difference is not smaller
            /// than given timing delay
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <param name="iDelayBeforeReset">
            /// Timing delay in minutes before the timing object can be reset
            /// </param>
            /// <returns>True if timing object has been reset</returns>
            public static bool ElapsedMinutes(ref long iStartTime, long iDelayBeforeReset)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMinutes(ref long, long): not a valid argument");

                if(iStartTime == MaxValue) return false;
                else if(iStartTime == MinValue)
                {
                    iStartTime = Elapsed;
                    return true;
                }

                // Truncated to whole minutes before comparing; a 1 minute delay needs 60000 ms.
                long iDifference = ((Elapsed - iStartTime)/60000);

                bool bDelayTimeArrived = (iDifference >= iDelayBeforeReset);
                if(bDelayTimeArrived) iStartTime = Elapsed;
                return bDelayTimeArrived;
            }

            /// <summary>
            /// Gets an elapsed time (since timing object start) as TimeSpan object and resets
            /// the timing object if the difference is not smaller than given timestamp
            /// </summary>
            /// <param name="iStartTime">Timestamp from a different less time in the past</param>
            /// <param name="tsDelayBeforeReset">TimeSpan delay before the timing object can be reset</param>
            /// <returns>True if timing object has been reset</returns>
            public static bool ElapsedTimeSpan(ref long iStartTime, System.TimeSpan tsDelayBeforeReset)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedTimeSpan(ref long, TimeSpan): not a valid argument");

                if(iStartTime == MaxValue) return false;
                else if(iStartTime == MinValue)
                {
                    iStartTime = Elapsed;
                    return true;
                }

                long iDifference = (Elapsed - iStartTime);
                // The long difference is compared with a double, so fractional millisecond delays
                // such as 0.5 ms fire once 1 ms has elapsed.
                bool bDelayTimeArrived = (iDifference >= tsDelayBeforeReset.TotalMilliseconds);
                if(bDelayTimeArrived) iStartTime = Elapsed;
                return bDelayTimeArrived;
            }

            /// <summary>
            /// Subtracts end timing timestamp from start timing timestamp to get the difference
            /// between the two timestamps
            /// </summary>
            /// <param name="iStartTime">Timestamp representing start of a timer</param>
            /// <param name="iEndTime">Timestamp representing end of a timer</param>
            /// <returns>Amount of milliseconds that has passed between the two timestamps</returns>
            public static long ElapsedMilliseconds(long iStartTime, long iEndTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMilliseconds(long, long): not a valid first argument");

                if(iEndTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMilliseconds(long, long): not a valid second argument");

                // Unlike the single-argument overloads, MinValue and MaxValue get no special
                // handling here and are subtracted as ordinary numbers, which can overflow.
                if(iStartTime == iEndTime) return 0;
                else if(iStartTime < iEndTime)
                    return (iEndTime - iStartTime);
                else return -(iStartTime - iEndTime);
            }

            /// <summary>
            /// Subtracts end timing timestamp from start timing timestamp to get the difference
            /// between the two timestamps in seconds
            /// </summary>
            /// <param name="iStartTime">Timestamp representing start of a timer</param>
            /// <param name="iEndTime">Timestamp representing end of a timer</param>
            /// <returns>Amount of seconds that has passed between the two timestamps</returns>
            public static long ElapsedSeconds(long iStartTime, long iEndTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedSeconds(long, long): not a valid first argument");

                if(iEndTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedSeconds(long, long): not a valid second argument");

                if(iStartTime == iEndTime) return 0;
                else if(iStartTime < iEndTime)
                    return ((iEndTime - iStartTime)/1000);
                else return -((iStartTime - iEndTime)/1000);
            }

            /// <summary>
            /// Subtracts end timing timestamp from start timing timestamp to get the difference
            /// between the two timestamps in minutes
            /// </summary>
            /// <param name="iStartTime">Timestamp representing start of a timer</param>
            /// <param name="iEndTime">Timestamp representing end of a timer</param>
            /// <returns>Amount of minutes that has passed between the two timestamps</returns>
            public static long ElapsedMinutes(long iStartTime, long iEndTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMinutes(long, long): not a valid first argument");

                if(iEndTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedMinutes(long, long): not a valid second argument");

                if(iStartTime == iEndTime) return 0;
                else if(iStartTime < iEndTime)
                    return ((iEndTime - iStartTime)/60000);
                else return -((iStartTime - iEndTime)/60000);
            }

            /// <summary>
            /// Subtracts end timing timestamp from start timing timestamp to get the difference
            /// between the two timestamps in a form of TimeSpan object
            /// </summary>
            /// <param name="iStartTime">Timestamp representing start of a timer</param>
            /// <param name="iEndTime">Timestamp representing end of a timer</param>
            /// <returns>
            /// Amount of time, represented in a form of TimeSpan object, that has passed between the two timestamps
            /// </returns>
            public static System.TimeSpan ElapsedTimeSpan(long iStartTime, long iEndTime)
            {
                if(iStartTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedTimeSpan(long, long): not a valid first argument");

                if(iEndTime == NotStartedValue)
                    throw new System.ArgumentException(
                        "Timing.NotStartedValue passed to Timing.ElapsedTimeSpan(long, long): not a valid second argument");

                if(iStartTime == iEndTime) return System.TimeSpan.Zero;
                else if(iStartTime < iEndTime)
                    return System.TimeSpan.FromMilliseconds((iEndTime - iStartTime));
                else return System.TimeSpan.FromMilliseconds(-(iStartTime - iEndTime));
            }

        #endregion
    }
}
