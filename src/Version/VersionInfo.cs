/*
 * Holds the version string shown in window titles and logged at start-up.
 */
using System;

namespace Version
{
    public class VersionInfo
    {
        public VersionInfo()
        {
        }
        
        public static string Version = "1.0.6";

    }
}
