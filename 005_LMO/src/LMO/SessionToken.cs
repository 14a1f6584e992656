using System;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// Session token value for LMWS, which contains a unique token value used by subsequent requests to the LMWS.
  /// </summary>
  /// <remarks>
  /// This class is a wrapper around a "SessionToken" .NET class that is generated from the LMWS's WSDL.
  /// </remarks>
  public class SessionToken
  {
    private LicenseManagerService.SessionToken m_Token = null;
    private string m_serializedToken = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="SessionToken"/> that has never been initialized.
    /// </summary>
    public SessionToken()
    {
      // Starts with an empty WSDL token rather than null, so Token is non-null for a newly
      // constructed instance.
      Token = new LicenseManagerService.SessionToken();
    }

    /// <summary>
    /// Gets the underlying <see cref="LicenseManagerService.SessionToken"/> that defines the session.
    /// </summary>
    /// <remarks>
    /// This is primarily for use by internal methods of the library, but can be used by a client if the client has
    /// some valid token value.  The client should never attempt to set the value themselves and should avoid inspecting the internal fields
    /// of the returned object, as the internal structure changes with different versions of the LMWS.
    /// </remarks>
    public LicenseManagerService.SessionToken Token
    {
      get { return m_Token; }
      internal set { m_Token = value; }
    }

    /// <summary>
    /// Gets the version of the LMWS that created this session token.
    /// Returns version 1.0 when the token is not set or carries no API version.
    /// </summary>
    public System.Version ApiVersion
    {
      get
      {
        if (m_Token == null || string.IsNullOrEmpty(m_Token.ApiVersion))
        {
          // Tokens without an API version are treated as version 1.0
          return new System.Version("1.0");
        }
        // System.Version requires at least major and minor, so "2.1" gives 2.1 but "2" or a
        // malformed string throws here instead of falling back to 1.0.
        return new System.Version(m_Token.ApiVersion);
      }
    }

    /// <summary>
    /// Kept separately from Token; setting one never updates the other, so callers must keep the
    /// two in step.
    /// </summary>
    public string SerializedToken
    {
      get { return m_serializedToken; }
      set { m_serializedToken = value; }
    }
  }
}
