using System;
using System.Collections.Generic;
using System.Text;
using LSTrustee = Obnevio.LicenseManager.LMO.LicenseManagerService.TrusteeAttributes;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a single attribute value on the Obnevio Directory server.
    /// </summary>
    public abstract class AttributeValue
    {
        /// <summary>
        /// Gets the <see cref="AttributeValueType"/> of the value. To set the value of the attribute, use the
        /// <see cref="TrusteeAttributes"/> SetAttribute methods.
        /// </summary>
        /// <value>The <see cref="AttributeValueType"/> enum.</value>
        public abstract AttributeValueType Type { get; }

        /// <summary>
        /// Gets the value of the attribute. The type of the returned object can be determined through the
        /// <see cref="Type"/> property.
        /// </summary>
        /// <value>The value of the attribute.</value>
        public object Value { get; protected set; }

        /// <summary>
        /// Initializes a new <see cref="AttributeValue"/>.
        /// </summary>
        protected AttributeValue() { }
    }

    /// <summary>
    /// Represents a single string attribute on the Obnevio Directory server.
    /// </summary>
    internal class StringAttributeValue : AttributeValue 
    {
        internal StringAttributeValue(string value)
        {
            Value = value;
        }

        public override AttributeValueType Type
        {
            get { return AttributeValueType.String; }
        }
    }

    /// <summary>
    /// Represents a single binary attribute on the Obnevio Directory server.
    /// </summary>
    internal class BinaryAttributeValue : AttributeValue
    {
        internal BinaryAttributeValue(byte[] value)
        {
            Value = value;
        }

        public override AttributeValueType Type
        {
            get { return AttributeValueType.Binary; }
        }
    }

    /// <summary>
    /// Represents a collection of <see cref="Trustee"/> attributes on the Obnevio Directory server.
    /// </summary>
    /// <remarks>
    /// This class wraps the <see cref="Obnevio.LicenseManager.LMO.LicenseManagerService.TrusteeAttributes"/> class.
    /// It can be initially loaded from the Directory server with the <see cref="Trustee.GetAttributes(Database, Guid)"/>, or it can be defined locally. 
    /// To set the attributes on a Trustee record, call the <see cref="User.SetAttibutes(Database, Guid, TrusteeAttributes)"/> method.
    /// </remarks>
    /// <example>
    /// The following example omits all error handling. See the <b>Code Samples</b> section for sample projects.
    /// <code lang="CS">
    ///   using Obnevio.LicenseManager.LMO;
    /// 
    ///   Database db = new Database("MyServer");
    ///   DatabaseConnection conn = db.Connect("admin", "addadmin", "123456");
    ///
    ///   User user = User.GetUser(db, "SampleUser");
    /// 
    ///   TrusteeAttributes attrs = new TrusteeAttributes();
    ///   attrs.SetAttribute("IntAttr", 100 );
    ///   attrs.SetAttribute("StrAttr", "Some Value" );
    ///   attrs.SetAttribute("ByteAttr", Encoding.ASCII.GetBytes("This is byte data"));
    ///   attrs.SetAttribute("DateAttr", DateTime.Now);
    ///   User.SetAttributes(db, user.ID, attrs);
    /// </code>
    /// </example>
    public class TrusteeAttributes
    {
        /// <summary>
        /// A key maps either to a value or to null. A null entry marks an attribute removed
        /// locally, so that ToLMSTrusteeAttributes can send the removal to the server.
        /// </summary>
        private Dictionary<string, AttributeValue> m_Attributes;

        /// <summary>
        /// Initializes an empty  <see cref="TrusteeAttributes"/> collection.
        /// </summary>
        public TrusteeAttributes()
        {
            m_Attributes = new Dictionary<string, AttributeValue>();
        }

        /// <summary>
        /// Binary entries load first and string entries second, so a key present in both
        /// dictionaries ends up as a string value. Both dictionaries must be non-null, or the
        /// foreach throws.
        /// </summary>
        internal TrusteeAttributes(LSTrustee attrs)
            :this()
        {
            foreach (KeyValuePair<string, byte[]> kv in attrs.BinaryAttributes)
            {
                m_Attributes[kv.Key] = new BinaryAttributeValue(kv.Value);
            }
            foreach (KeyValuePair<string, string> kv in attrs.StringAttributes)
            {
                m_Attributes[kv.Key] = new StringAttributeValue(kv.Value);
            }
        }

        /// <summary>
        /// Enumerates the all the attributes defined for this Trustee.
        /// </summary>
        public IEnumerable<KeyValuePair<string, AttributeValue>> Attributes
        {
            // Returns the live dictionary, so removed keys appear here with a null value.
            get { return m_Attributes; }
        }

        /// <summary>
        /// Gets the value of an attribute by key.
        /// </summary>
        /// <param name="key">The key identifying attribute value to return.</param>
        /// <returns>A <see cref="AttributeValue"/> object containing the value of the attribute, or a null value if there is no record matching the key.</returns>
        public AttributeValue this[string key]
        {
            get
            {
                AttributeValue value;
                // TryGetValue leaves value null when the key is missing, so a missing key and a
                // removed key both return null.
                m_Attributes.TryGetValue(key, out value);
                return value;
            }
        }

        /// <summary>
        /// Set the attribute value.
        /// </summary>
        /// <param name="key">The attribute "name"</param>
        /// <param name="value">The value to set the attribute to.</param>
        public void SetAttribute(string key, string value)
        {
            // A null value is stored as a string attribute holding null, which goes to the server
            // the same way as a removed key.
            m_Attributes[key] = new StringAttributeValue(value);
        }

        /// <summary>
        /// Set the attribute value.
        /// </summary>
        /// <param name="key">The attribute "name"</param>
        /// <param name="value">The value to set the attribute to.</param>
        public void SetAttribute(string key, byte[] value)
        {
            // The array is stored by reference, so changing it afterwards changes what is sent.
            m_Attributes[key] = new BinaryAttributeValue(value);
        }

        /// <summary>
        /// Removes the specified attribute.
        /// </summary>
        /// <param name="key">The attribute "name"</param>
        /// <returns>
        /// true if the attribute existed and has been removed; otherwise, false. 
        /// This method also returns false if key was not found in the attributes.
        /// </returns>
        public bool RemoveAttribute(string key)
        {
            // The key is kept with a null value rather than deleted. HasAttribute stays true
            // afterwards, and a second call also returns true.
            if (HasAttribute(key))
            {
                m_Attributes[key] = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether the attributes contains the specific attribute key.
        /// </summary>
        /// <param name="key">The attribute "name".</param>
        /// <returns>true if the TrusteeAttributes contains an attribute with the specified key; otherwise, false.</returns>
        public bool HasAttribute(string key)
        {
            return m_Attributes.ContainsKey(key);
        }

        /// <summary>
        /// Builds a new service object on every call. Removed keys are sent as null entries in
        /// StringAttributes.
        /// </summary>
        internal LSTrustee ToLMSTrusteeAttributes()
        {
            LSTrustee lstrustee =
                new LSTrustee () 
                { 
                    BinaryAttributes = new Dictionary<string,byte[]>(), 
                    StringAttributes = new Dictionary<string,string>()
                };

            // A value of any other AttributeValue subclass matches no branch and is left out.
            foreach (KeyValuePair<string, AttributeValue> kv in m_Attributes)
            {
                if (kv.Value is StringAttributeValue)
                {
                    lstrustee.StringAttributes[kv.Key] = (string)kv.Value.Value;
                }
                else if (kv.Value is BinaryAttributeValue)
                {
                    lstrustee.BinaryAttributes[kv.Key] = (byte[])kv.Value.Value;
                }
                else if (kv.Value == null)
                {
                    //value is null, remove on server
                    lstrustee.StringAttributes[kv.Key] = null;
                }
            }

            return lstrustee;
        }
    }
}
