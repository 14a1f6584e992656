/*
 * Chainable extension methods that add a name/value pair to a NameValueCollection and return that
 * same collection, formatting numbers, booleans and Guids without culture-specific text.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;

namespace Obnevio.LicenseManager.LMO
{
    public static class QueryStringHelper
    {

        public static NameValueCollection Append(this NameValueCollection qs, string name, string value, bool ignoreEmpty = true)
        {
            // By default a null or empty value is skipped; passing ignoreEmpty as false adds it
            // anyway.
            if(!ignoreEmpty || !string.IsNullOrEmpty(value))
                qs.Add(name, value);
            return qs;
        }

        public static NameValueCollection Append(this NameValueCollection qs, string name, int value)
        {
            qs.Add(name, value.ToString(CultureInfo.InvariantCulture));
            return qs;
        }

        public static NameValueCollection Append(this NameValueCollection qs, string name, bool value)
        {
            qs.Add(name, value.ToString(CultureInfo.InvariantCulture));
            return qs;
        }

        public static NameValueCollection Append(this NameValueCollection qs, string name, Guid value)
        {
            // Format "d" gives hyphenated hex digits without braces.
            qs.Add(name, value.ToString("d"));
            return qs;
        }
    }
}
