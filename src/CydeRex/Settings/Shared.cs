using System.Configuration;
using System.Globalization;

namespace CydeRex.Settings
{
    /// <summary>
    /// Store-wide settings of the program's .config; tax rates are in percent, 6.25 for 6.25%.
    /// </summary>
    public static class Shared
    {
        public static float TaxARate => GetRate("TaxARate");

        public static float TaxBRate => GetRate("TaxBRate");

        public static float TaxCRate => GetRate("TaxCRate");

        static float GetRate(string key)
        {
            return float.Parse(ConfigurationManager.AppSettings[key], CultureInfo.InvariantCulture);
        }
    }
}
