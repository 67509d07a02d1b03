/*
 * Names the product lines, the lines that may use Postgres, their default database names, and
 * three membership tests over line names.
 */
using System.Collections.Generic;

namespace Installer.Model
{
    public static class LINHAS
    {
        public const string PACK = "PACK";
        public const string IMMOBILE = "IMMOBILE";
        /// <summary>
        /// Comparisons use the value ERP, not the constant's name.
        /// </summary>
        public const string BIMER = "ERP";
        public const string SHOP = "SHOP";
        public const string SPICE = "SPICE";
        public const string DNT = "DNT";
        public const string LIB = "LIB";

        public static readonly string[] AVAILABLE_FOR_POSTGRES = { PACK, SHOP, IMMOBILE };

        /// <summary>
        /// Keys are the exact constants, so unlike the Is methods these lookups are case-sensitive
        /// and untrimmed.
        /// </summary>
        public static readonly Dictionary<string, string> DEFAULT_DATABASES = new Dictionary<string, string>
        {
            { PACK, "MELLEVIA_PACK" },
            { SHOP, "MELLEVIA_SHOP" },
            { IMMOBILE, "MELLEVIA_IMMOBILE" }
        };

        public static readonly Dictionary<string, string> DEFAULT_DATABASES_COMMUNITY = new Dictionary<string, string>
            {
                { PACK, "PACKSTUDENT" }
            };

        /// <summary>
        /// Input is trimmed and upper-cased first, so a null name throws NullReferenceException;
        /// DNT and LIB are not default lines.
        /// </summary>
        public static bool IsDefault(string name)
        {
            return new List<string>() { PACK, IMMOBILE, BIMER, SHOP, SPICE }.Contains(name.ToUpper().Trim());
        }

        public static bool IsAllowedSilentMode(string name)
        {
            return new List<string>() { PACK, IMMOBILE, LIB, DNT }.Contains(name.ToUpper().Trim());
        }

        public static bool IsUtisLine(string name)
        {
            return new List<string>() { DNT, LIB }.Contains(name.ToUpper().Trim());
        }
    }
}
