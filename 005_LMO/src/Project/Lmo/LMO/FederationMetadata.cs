/*
 * Holds federation metadata as an XML string, filled either by writing out an XmlNode's children
 * or by copying the string from a service data model object, plus two settable SSO discovery
 * flags.
 */
using System.IO;
using System.Text;
using System.Xml;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    public partial class FederationMetadata
    {
        public string XmlMetadata { get; internal set; }

        /// <summary>
        /// WriteContentTo writes the node's children, not the node itself, so for a document node
        /// the text holds its root element markup.
        /// </summary>
        public FederationMetadata(XmlNode doc)
        {
            var outString = new StringBuilder();
            TextWriter sw = new StringWriter(outString);
            doc.WriteContentTo(new XmlTextWriter(sw));
            XmlMetadata = outString.ToString();
        }
        /// <summary>
        /// Creates a new FederationMetadata instance. 
        /// </summary>
        /// <param name="data">The underlying data model object.</param> 
        public FederationMetadata(LicenseManagerService.FederationMetadata data)
        {
            m_FederationMetadata = data;
            XmlMetadata = data.XmlMetadata;
        }

        public bool UseSSODiscoveryServiceInLoginFlow { get; set; }

        public bool ShouldShowProviderInSSODiscoveryService { get; set; }
    }
}
