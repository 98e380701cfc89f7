/*
 * Holds one time-zone record that pairs a numeric offset, a TZID and a Windows name with an
 * optional region. Static helpers list the distinct TZIDs and Windows names across every record
 * from TimeZoneExtensions.GetAllMappings.
 */
using System.Collections.Generic;
using System.Collections;
using Minenex.Tools.Extensions;
using System.Linq;

namespace Minenex.Tools.Extensions {
    public class TimeZoneMapping {
        public double Offset { get; private set; }
        public string TZID { get; private set; }
        public string WindowsName { get; private set; }
        public string Region { get; private set; }
 
        /// <summary>
        /// Region stays null when the caller omits it.
        /// </summary>
        public TimeZoneMapping(double iOffset, string sTZID, string sWindowsName, string sRegion = null) {
            Offset = iOffset;
            TZID = sTZID;
            WindowsName = sWindowsName;
            Region = sRegion;
        }

        /// <summary>
        /// Collects each mapping's TZID into a set, so an ID shared by several mappings appears
        /// once.
        /// </summary>
        public static IEnumerable<string> GetAllTZIDs() {
            return TimeZoneExtensions.GetAllMappings().Select(x => x.TZID).ToHashSet();
        }

        public static IEnumerable<string> GetAllWindowsNames() {
            return TimeZoneExtensions.GetAllMappings().Select(x => x.WindowsName).ToHashSet();
        }
    }
}
