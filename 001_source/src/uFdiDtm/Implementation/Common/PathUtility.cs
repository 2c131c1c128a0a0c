using System;
using System.IO;
using System.Reflection;

namespace uFdiDtm.Implementation.Common
{
    /// <summary>
    /// Paths of the uFdiDtm host installation.
    /// </summary>
    public static class PathUtility
    {
        /// <summary>The folder that holds the uFdiDtm host executable.</summary>
        public static string GetUFdiDtmHostPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>The canonical text form of a session or instance id: upper case, with hyphens.</summary>
        public static string ToGuidString(this Guid guid)
        {
            return guid.ToString("D").ToUpperInvariant();
        }
    }
}
