namespace RalsaVia.Abstraction
{
    /// <summary>
    /// Each flag says whether that licensing setting may be changed. All start false.
    /// </summary>
    public class LicensingModeControl
    {
        public bool CanSetLicensingMode
        {
            get;
            set;
        }

        public bool CanSetLFDSServer
        {
            get;
            set;
        }

        public bool CanSetLFDSDatabase
        {
            get;
            set;
        }

        public bool CanSetUseSSL
        {
            get;
            set;
        }
    }

    /// <summary>
    /// This is a class that wraps windows registry related result
    /// </summary>
    public class GetRegistryValueResult
    {
        /// <summary>
        /// DoesKeyExist and HasValue are separate so that a key without the value can be told apart
        /// from a missing key. Value may be null.
        /// </summary>
        public GetRegistryValueResult(bool doesKeyExist, bool hasValue, object value)
        {
            DoesKeyExist = doesKeyExist;
            HasValue = hasValue;
            Value = value;
        }

        /// <summary>
        /// Whether the key exists
        /// </summary>
        public bool DoesKeyExist { get; private set; }

        /// <summary>
        /// Whether the Value exists
        /// </summary>
        public bool HasValue { get; private set; }

        /// <summary>
        /// The value object
        /// </summary>
        public object Value { get; private set; }
    }
}
