namespace DistributionPortal.Models.DataModel
{
    /// <summary>
    /// Three states: (false, false, null) means the key is missing; (true, false, null) means the
    /// key is present without the value; (true, true, value) means the value was found. HasValue is
    /// true only with a non-null Value.
    /// </summary>
    public class GetRegistryValueResult
    {
        /// <summary>
        /// Creates a new GetRegistryValueResult instance
        /// </summary>
        /// <param name="doesKeyExist">Indicates if the given key exists in registry</param>
        /// <param name="hasValue">Indicates if the value is set (does not exist or is null in the registry)</param>
        /// <param name="value">The value in the registry</param>
        public GetRegistryValueResult(bool doesKeyExist, bool hasValue, object value)
        {
            DoesKeyExist = doesKeyExist;
            HasValue = hasValue;
            Value = value;
        }

        /// <summary>
        /// Indicates if the given key exists in registry
        /// </summary>
        public bool DoesKeyExist { get; private set; }

        /// <summary>
        /// Indicates if the value is set (does not exist or is null in the registry)
        /// </summary>
        public bool HasValue { get; private set; }

        /// <summary>
        /// The value in the registry
        /// </summary>
        public object Value { get; private set; }
    }
}
