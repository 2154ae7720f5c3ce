using System;
using Common.Utilities.FileValidation;

namespace Common.Example
{
    /// <summary>
    /// Prints, for each file named on the command line, its signers with their signing times,
    /// whether its embedded signature verifies, and its time-stamp.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (var file in args)
            {
                Console.WriteLine(file);
                foreach (var certificate in WinTrust.LoadCertificates(file))
                {
                    Console.WriteLine($"  signer: {certificate.Key.Subject}, signed {certificate.Value:u}");
                }
                Console.WriteLine($"  VerifyEmbeddedSignature: {WinTrust.VerifyEmbeddedSignature(file)}");
                Console.WriteLine($"  GetTimestamp: {WinCrypt.GetTimestamp(file):u}");
            }
        }
    }
}
