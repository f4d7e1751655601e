using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CommonClasses
{
    /// <summary>
    /// Physical values that tell one version of a model from another.
    /// </summary>
    public class Checksum
    {
        public double[] CentreOfMass = new double[3];
        public double Volume;
        public double SurfaceArea;

        /// <summary>
        /// The centre of mass, volume and surface area rounded to those digits, with '.' as the
        /// decimal separator whatever the culture.
        /// </summary>
        public string ToChecksumString(int centreOfMassDigits, int volumeDigits, int surfaceAreaDigits)
        {
            return string.Join(",", CentreOfMass.Select(c => Math.Round(c, centreOfMassDigits).ToString(CultureInfo.InvariantCulture)))
                + ";" + Math.Round(Volume, volumeDigits).ToString(CultureInfo.InvariantCulture)
                + ";" + Math.Round(SurfaceArea, surfaceAreaDigits).ToString(CultureInfo.InvariantCulture);
        }

        public string CentreOfMassToString()
        {
            return string.Join(",", CentreOfMass.Select(c => c.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public class cBase
    {
        public static double[] RoundArray(double[] values, int digits)
        {
            return values.Select(v => Math.Round(v, digits)).ToArray();
        }
    }

    public class cHash
    {
        /// <summary>
        /// The MD5 of the text as hex digits.
        /// </summary>
        public static string HashString(string text, bool upperCase)
        {
            using (MD5 md5 = MD5.Create())
            {
                string hash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
                return upperCase ? hash.ToUpperInvariant() : hash;
            }
        }
    }

    public class cLog
    {
        public static void Log(string folder, string message)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "jalvotia.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }

        public static void LogError(string folder, string source, Exception ex)
        {
            Log(folder, source + ": " + ex);
        }
    }
}
