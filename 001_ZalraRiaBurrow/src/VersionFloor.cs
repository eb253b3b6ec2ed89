/*
 * Keeps only major and minor with patch zero, so 1.4.7 becomes 1.4.0; unparseable text throws from
 * System.Version.
 */
using System;

namespace ZalraRia.Burrow
{
    public static class VersionFloor
    {
        public static string OldestAccepted(string version)
        {
            System.Version parsed = new System.Version(version);
            return parsed.Major + "." + parsed.Minor + ".0";
        }
    }
}
