/*
 * Validates an MSI parameter value by the numeric type its key has in MSIParameterTypeMapping,
 * then wraps it. GetMSIParameter throws for an unknown key or a value failing its check; file and
 * folder values are replaced by their full paths first, and types without a case pass the value
 * through unchanged.
 */
using RalsaVia.Abstraction;
using System;
using System.IO;

namespace RalsaVia.CLI
{
    /// <summary>
    /// Checks a KEY=VALUE MSI parameter against its type in <see cref="MSIParameterTypeMapping"/>
    /// (0 text, 1 number, 2 flag 0/1, 3 existing file, 4 folder, 5 path).
    /// </summary>
    internal static class MSIParameterHelper
    {
        internal class MSIParameter
        {
            private readonly string? _value;

            public MSIParameter(string? value)
            {
                _value = value;
            }

            public string? GetValue()
            {
                return _value;
            }
        }

        public static MSIParameter? GetMSIParameter(string key, string value)
        {
            // Enum.IsDefined compares names case-sensitively, so the key must match the member's
            // spelling exactly.
            if (!Enum.IsDefined(typeof(MSIParameterTypeMapping), key))
            {
                throw new ArgumentException(string.Format(Resource.ArgNotFoundMsg, key));
            }

            switch ((int)Enum.Parse(typeof(MSIParameterTypeMapping), key))
            {
                case 1:
                    // "42" passes; "4.2" or an empty value throws.
                    if (!long.TryParse(value, out _))
                    {
                        throw new ArgumentException(string.Format(Resource.NumberInvalidMsg, key));
                    }
                    break;
                case 2:
                    // Only the literal strings "0" and "1" are accepted, so "true" is rejected.
                    if (value != "0" && value != "1")
                    {
                        throw new ArgumentException(string.Format(Resource.BoolArgInvalidMsg, key));
                    }
                    break;
                case 3:
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException(string.Format(Resource.FileMissingMsg, key));
                    }
                    // A relative path resolves against the current directory, so the wrapped value
                    // is absolute.
                    value = Path.GetFullPath(value);
                    if (!File.Exists(value))
                    {
                        throw new FileNotFoundException(string.Format(Resource.FileNotFoundMsg, value));
                    }
                    break;
                case 4:
                    if (string.IsNullOrEmpty(value))
                    {
                        throw new ArgumentException(string.Format(Resource.DirMissingMsg, key));
                    }
                    value = Path.GetFullPath(value);
                    // The folder need not exist; only an existing file at that path is rejected.
                    if (File.Exists(value))
                    {
                        throw new ArgumentException(string.Format(Resource.DirNotFileMsg, value));
                    }
                    break;
            }

            return new MSIParameter(value);
        }
    }
}
