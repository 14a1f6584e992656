/*
 * Converts between read-only and writable dictionaries and merges preamble results into one
 * read-only map of Windows Installer parameters. ToMsiParameters builds on the other two methods:
 * it copies any existing parameters into a writable Dictionary, writes each result's entries over
 * them, and wraps the result with AsReadOnly.
 */
using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RalsaVia
{
    static class ExtensionMethods
    {
        /// <summary>
        /// Builds a separate Dictionary, so later changes to the copy do not reach the source.
        /// </summary>
        public static IDictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>();
            foreach (KeyValuePair<TKey, TValue> pair in source)
            {
                result[pair.Key] = pair.Value;
            }
            return result;
        }

        /// <summary>
        /// ReadOnlyDictionary wraps the given dictionary rather than copying it, so later changes
        /// to source show through the returned view.
        /// </summary>
        public static IReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this IDictionary<TKey, TValue> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            return new ReadOnlyDictionary<TKey, TValue>(source);
        }

        /// <summary>
        /// Later writes win. The order is the existing parameters, then each result's single key
        /// and value, then that result's MsiParameters dictionary. For example, existing {A:1}
        /// followed by a result with key A and value 2 gives {A:2}. A result with a null or empty
        /// key adds only its dictionary, and a null dictionary counts as empty.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ToMsiParameters(this PreambleResults preambleResults, IReadOnlyDictionary<string, string> existingParameters = null)
        {
            IDictionary<string, string> msiParams = existingParameters == null ? new Dictionary<string, string>() : existingParameters.ToDictionary();
            foreach (PreambleResult preambleResult in preambleResults)
            {
                if (!string.IsNullOrEmpty(preambleResult.MsiParameterKey))
                {
                    msiParams[preambleResult.MsiParameterKey] = preambleResult.MsiParameterValue;
                }
                foreach (KeyValuePair<string, string> msiParameter in preambleResult.MsiParameters ?? new Dictionary<string, string>())
                {
                    msiParams[msiParameter.Key] = msiParameter.Value;
                }
            }
            return msiParams.AsReadOnly();
        }
    }
}
