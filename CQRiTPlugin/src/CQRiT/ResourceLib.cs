/*
 * Static helpers that return the file version string read from a file's version resource, and the
 * simple name of the assembly running this code.
 */
using System.Diagnostics;
using System.Reflection;

namespace CQRiT.CQRiT.ResourceLib
{
    public static class ResourceLib
    {
        public static string RetrieveVersionNumberInDLLFile(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        public static string GetAssemblyName()
        {
            return Assembly.GetExecutingAssembly().GetName().Name;
        }
    }
}
