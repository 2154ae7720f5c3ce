using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common.ExtensionMethods;
using NLog;

namespace Common.Utilities.FileValidation
{
    public static class WinCrypt
    {
        /// <summary>
        /// Get a digitally signed time stamp of a file.
        /// </summary>
        /// <param name="filename">The path and filename of a digitally signed file.</param>
        /// <returns>Returns a UTC DateTime representing the time that the file was signed. If the file is unsigned it should return DateTime.MinValue.</returns>
        public static DateTime GetTimestamp(string filename)
        {
            try
            {
                // Any failure inside certificate loading is swallowed below, so a read error and
                // an unsigned file both yield DateTime.MinValue.
                var certificates = WinTrust.LoadCertificates(filename);
                if (certificates?.Count > 0)
                {
                    // Only the first signer's time is used; it stays MinValue when that signer's
                    // verify time equals the system time.
                    return certificates.First().Value;
                }
            }
            catch (Exception)
            {
                // hide errors
            }

            return DateTime.MinValue;
        }
    }
}
