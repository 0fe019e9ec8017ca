/*
 * Static converters turn database cell values, which may be null, DBNull or of a provider-specific
 * type, into .NET values without throwing. Null and DBNull give the type's default, a value
 * already of the target type is returned as is, and anything else is parsed from its text.
 */
using System;

namespace PelleNex
{
    public class DBUtils
    {
        public static string SafeConvertToString(object o)
        {
            if (o == null || System.DBNull.Value.Equals(o))
                return null;
            return o.ToString();
        }
        public static long SafeConvertToLong(object o)
        {
            if (o == null || System.DBNull.Value.Equals(o))
                return 0;
            if (o is long)
                return (long)o;
            long lVal;
            // TryParse leaves lVal at 0 on failure, so a decimal 42 gives 42 while text such as
            // 3.5 or abc gives 0.
            long.TryParse(o.ToString(), out lVal);
            return lVal;
        }

        public static ulong SafeConvertToULong(object o)
        {
            if (o == null || System.DBNull.Value.Equals(o))
                return 0;
            if (o is ulong)
                return (ulong)o;
            ulong uVal;
            if (ulong.TryParse(o.ToString(), out uVal))
                return uVal;
            // The fallback through long clamps negative values: -5 fails the ulong parse, parses
            // as long -5 and returns 0.
            long lTmp = SafeConvertToLong(o);
            return (ulong)(lTmp < 0 ? 0 : lTmp);
        }

        public static int SafeConvertToInt(object o)
        {
            if (o == null || System.DBNull.Value.Equals(o))
                return 0;
            if (o is int)
                return (int)o;
            int iVal;
            int.TryParse(o.ToString(), out iVal);
            return iVal;

        }

        public static uint SafeConvertToUInt32(object o)
        {
            if (o == null || System.DBNull.Value.Equals(o))
                return 0;
            if (o is uint)
                return (uint)o;
            uint iVal;
            uint.TryParse(o.ToString(), out iVal);
            return iVal;
        }

        public static bool SafeConvertToBool(object o)
        {
            if (o == null || System.DBNull.Value.Equals(o))
                return false;
            if (o is bool)
                return (bool)o;
            string strTmp = o.ToString();
            // Only "1" or "true" in any letter case count as true; "yes" or "0" give false.
            return (strTmp == "1") || (string.Compare(strTmp, "true", true) == 0);
        }
    }
}
