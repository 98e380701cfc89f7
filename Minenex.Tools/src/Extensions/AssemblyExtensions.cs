using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Minenex.Tools.Extensions
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Retrieves the application version number from the provided assembly
        /// </summary>
        /// <returns>version number</returns>
        public static Version GetApplicationVersion(this Assembly pAssembly)
        {
            if (pAssembly == null)
                throw new ArgumentNullException("pAssembly");

            return pAssembly.GetName().Version;
        }

        public static string GetApplicationName(this Assembly pAssembly)
        {
            return pAssembly.GetName().Name.Trim();
        }

        /// <summary>
        /// Returns the path of assembly being executed
        /// </summary>
        public static string GetApplicationPath(this Assembly pAssembly)
        {
            var location = pAssembly.Location;
            return Path.GetDirectoryName(location);
        }

        /// <summary>
        /// Retrieves the applications description from the provided assembly
        /// </summary>
        /// <returns>description, or null if none is set</returns>
        public static string GetApplicationDescription(this Assembly pAssembly)
        {
            AssemblyDescriptionAttribute pAssemblyDescription = pAssembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false).OfType<AssemblyDescriptionAttribute>().SingleOrDefault();
            if (pAssemblyDescription != null)
                return pAssemblyDescription.Description;
            else
                return null;
        }

        /// <summary>
        /// Method for outputting the DateTime an assembly was last linked
        /// </summary>
        /// <param name="pAssembly">Assembly to get the Linker timestamp from</param>
        public static DateTime GetLinkerTimestamp(this Assembly pAssembly)
        {
            if (pAssembly == null)
                throw new ArgumentNullException("pAssembly");

            string filePath = pAssembly.Location;

            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            var b = new byte[2048];
            FileStream pFileStream = null;

            try
            {
                pFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                // Only the first 2048 bytes are read, so a PE header located beyond them cannot be
                // read from this buffer.
                pFileStream.Read(b, 0, 2048);
            }
            finally
            {
                if (pFileStream != null) pFileStream.Close();
            }

            // Offset 60 of the image holds the position of the PE header, and the linker timestamp
            // sits 8 bytes after it as seconds since 1970.
            int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
            int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(secondsSince1970);


            // Adjust to Local TimeZone            
            dt = dt.Add(TimeZone.CurrentTimeZone.GetUtcOffset(dt));

            DateTime pLastWriteDate = File.GetLastWriteTime(filePath);

            // Dates after 2038 overflow the 32bit integer, so unless the original
            // compile date passes this threshold, override it with the actual
            // last modified date of the file, which is what the build server does
            // and get more accurate build numbers
            if ((DateTime.Now.Year >= 2038) && (dt.Year != pLastWriteDate.Year))
                return pLastWriteDate;
            else
                return dt;
        }

        public static void PreLoadLibrary(this Assembly pAssembly, params string[] pLibraryNames)
        {
            string pAssemblyDirectory = pAssembly.GetApplicationPath();

            foreach (string sLibrary in pLibraryNames)
            {
                string pLibraryPath = System.IO.Path.Combine(pAssemblyDirectory, sLibrary);
                // GetAssemblyName opens the file, so a missing library throws before any load is
                // attempted.
                var pLibraryAssembly = AssemblyName.GetAssemblyName(pLibraryPath);

                // Check if the library is already loaded, and only load it again if its not found
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(x => AssemblyName.ReferenceMatchesDefinition(x.GetName(), pLibraryAssembly)))
                    Assembly.LoadFrom(pLibraryPath);
            }
        }
    }
}
