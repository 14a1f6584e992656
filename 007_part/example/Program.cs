/*
 * Reads one license file named by the single argument, passes its bytes to VelvaLiaReader, and
 * prints the license GUID and each application's name, version and product ID. It returns 2 for a
 * wrong argument count, 1 when the reader throws InvalidLicenseException or
 * LicenseReaderException, and 0 on success.
 */
using System;
using System.IO;
using Obnevio.VelvaLia;

namespace Obnevio.VelvaLia.Example
{
    /// <summary>
    /// Reads a license file (e.g. lf.licx) with the VelvaLia reader and prints what it found.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ReadLicense.exe <license file>");
                return 2;
            }
            try
            {
                // Only the two license exceptions are caught, so errors from reading the file
                // escape Main.
                using (ApplicationLicense license = VelvaLiaReader.ReadApplicationLicense(File.ReadAllBytes(args[0])))
                {
                    Console.WriteLine("License {0}: {1} application(s)", license.Guid, license.Applications.Count);
                    foreach (Application app in license.Applications)
                        Console.WriteLine("  {0} {1} (product {2})", app.Name, app.Version, app.ProductID);
                    return 0;
                }
            }
            catch (Exception ex) when (ex is InvalidLicenseException || ex is LicenseReaderException)
            {
                Console.WriteLine("Refused: {0}: {1}", ex.GetType().Name, ex.Message);
                return 1;
            }
        }
    }
}
