using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Obnevio.LicenseManager.LMO.ObnevioAuth;


namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// Helper functions for performing Windows Authentication with the LM Service
  /// </summary>
  partial class SspiHelper
  {
    private const int SEC_E_OK = 0;
    /// <summary>
    /// These values match the SSPI status codes of the same names.
    /// </summary>
    private const int SEC_I_CONTINUE_NEEDED = 590610;
    private const int SEC_I_COMPLETE_NEEDED = 590611;
    private const int SEC_I_COMPLETE_AND_CONTINUE = 590612;
    private const int SECPKG_CRED_OUTBOUND = 2;
    private const int ISC_REQ_CONNECTION = 0x0800;

    /// <summary>
    /// Zero asks the package to marshal data in network representation instead of the machine's
    /// native one.
    /// </summary>
    private const int SECURITY_NETWORK_DREP = 0;
    
    /// <summary>
    /// Acquire Kerberos' ticket
    /// </summary>
    /// <param name="pszPrincipal">A pointer to a null-terminated string that contains the name of the principal whose credentials are to be used for the context establishment. This parameter is required and cannot be set to NULL.<br/> 
    /// You can use the ISC_REQ_USE_SUPPLIED_CREDS flag with this parameter to request the use of different credentials in cases where the SCHANNEL or DIGEST SSPs are involved.</param>
    /// <param name="pszPackage">A null-terminated string that identifies the security package to use for the context.</param>
    /// <param name="fCredentialUse">A bitmask of flags that indicate how this function is to be used. This parameter is required and cannot be set to zero.</param>
    /// <param name="pAuthenticationID">The locally unique identifier (LUID) of the user being impersonated. If this parameter is NULL, the function uses the security context of the calling thread; otherwise, it points to a structure that contains the LUID.</param>
    /// <param name="pAuthData">Pointer to information that is dependent on the security package being used to handle the message. This parameter can be NULL if the package uses the username and password from the current security context logon session. If this parameter is NULL and pGetKeyFn is not, the function uses the schannel credentials from the current security context. For the Digest package, use the <see cref="SEC_WINNT_AUTH_IDENTITY"/> structure</param>
    /// <param name="pGetKeyFn">Not used, set to <code>0</code></param>
    /// <param name="pvGetkeyArgument">Not used, set to <code>IntPtr.Zero</code></param>
    /// <param name="phCredential">A SECURITY_HANDLE structure that receives the credential handle. To release this handle after it is no longer needed, use the FreeCredentialsHandle function.</param>
    /// <param name="ptsExpiry">A SECURITY_INTEGER structure that receives the expiration date of the returned credentialss.</param>
    /// <returns>If the function succeeds, the function returns SEC_E_OK. If the function fails, it returns an SECURITY_STATUS error code.</returns>
    [DllImport("secur32.dll", SetLastError = true)]
    static extern int AcquireCredentialsHandle(
      string pszPrincipal,
      string pszPackage,
      int fCredentialUse,
      IntPtr pAuthenticationID,
      IntPtr pAuthData,
      int pGetKeyFn,
      IntPtr pvGetkeyArgument,
      ref SECURITY_HANDLE phCredential,
      ref SECURITY_INTEGER ptsExpiry);

    /// <summary>
    /// free the Acquire Credentials Handle
    /// </summary>
    /// <param name="phCphCredential">Credentail handle to free, in the type <see cref="SECURITY_HANDLE"/></param>
    [DllImport("secur32.dll", SetLastError = true)]
    static extern int FreeCredentialsHandle(
      ref SECURITY_HANDLE phCphCredential
      );

    /// <summary>
    /// Initalized the security context for the client
    /// </summary>
    /// <param name="phCredential">A handle to the credentials. These credentials are returned by the AcquireCredentialsHandle, AcceptSecurityContext, or ExportSecurityContext function.</param>
    /// <param name="phContext">A pointer to a <see cref="SECURITY_HANDLE"/> structure that contains the partially formed context returned in the phNewContext parameter by a previous call to InitializeSecurityContext.<br/>
    /// On the first call to InitializeSecurityContext, this pointer is NULL.</param>
    /// <param name="pszTargetName">The SPN of the service</param>
    /// <param name="fContextReq">A set of bit flags that indicate the requirements of the caller.</param>
    /// <param name="Reserved1">Reserved; must be zero.</param>
    /// <param name="TargetDataRep">The data representation on the target. If this value is SECURITY_NATIVE_DREP, and the caller and callee are in the same domain, the caller can marshal data in that computer's native representation. For any other value, the caller marshals data in the network standard representation</param>
    /// <param name="pInput">Pointer to a SecBufferDesc structure that contains pointers to the buffers supplied as input to the package. The first time the client calls InitializeSecurityContext, this parameter must be NULL.</param>
    /// <param name="Reserved2">Reserved, must be zero.</param>
    /// <param name="phNewContext">New context handlem, of type <see cref="SECURITY_HANDLE"/>.</param>
    /// <param name="pOutput">Pointer to a SecBufferDesc structure that contains pointers to the buffers to receive output data from the package.</param>
    /// <param name="pfContextAttr">Set of bit flags indicating the attributes established for the context.</param>
    /// <param name="ptsExpiry">Expriation date of the context</param>
    /// <returns>InitializeSecurityContext returns an SECURITY_STATUS value</returns>
    [DllImport("secur32.dll", SetLastError = true)]
    static extern int InitializeSecurityContext(
      ref SECURITY_HANDLE phCredential,
      IntPtr phContext,
      string pszTargetName,
      uint fContextReq,
      uint Reserved1,
      uint TargetDataRep,
      IntPtr pInput,
      uint Reserved2,
      ref SECURITY_HANDLE phNewContext,
      ref SecBufferDesc pOutput,
      ref uint pfContextAttr,
      ref SECURITY_INTEGER ptsExpiry);

    /// <summary>
    /// Overload for continuation calls: the existing context and the server's input buffer are
    /// passed by ref. The IntPtr overload above lets the first call pass null for both.
    /// </summary>
    [DllImport("secur32.dll", SetLastError = true)]
    static extern int InitializeSecurityContext(
      ref SECURITY_HANDLE phCredential,
      ref SECURITY_HANDLE phContext,
      string pszTargetName,
      uint fContextReq,
      uint Reserved1,
      uint TargetDataRep,
      ref SecBufferDesc pInput,
      uint Reserved2,
      ref SECURITY_HANDLE phNewContext,
      ref SecBufferDesc pOutput,
      ref uint pfContextAttr,
      ref SECURITY_INTEGER ptsExpiry);

    /// <summary>
    /// Verifies the security token sent by the service
    /// </summary>
    /// <param name="phContext">Quick reference of the security context</param>
    /// <param name="pToken">Authentication token from the server</param>
    [DllImport("secur32.dll", SetLastError = true)]
    static extern int CompleteAuthToken(
      ref SECURITY_HANDLE phContext,
      ref SecBufferDesc pToken
      );

    /// <summary>
    /// Function used to free the security context
    /// </summary>
    /// <param name="phContext">Pointer to security context</param>
    [DllImport("secur32.dll", CharSet = CharSet.Auto)]
    static extern int DeleteSecurityContext(
      ref SECURITY_HANDLE phContext
      );

    /// <summary>
    /// Create the SPN based on the name of the application
    /// </summary>
    /// <param name="serverName">Application name</param>
    /// <returns>SPN</returns>
    private static string GetSPN(string serverName)
    {
      // The name is used as given, with no trimming or port handling; "srv01" becomes
      // "HTTP/srv01".
      return "HTTP/" + serverName;
    }

    /// <summary>
    /// Perform single sign-on authentication using Kerberos or NTLM, whatever is supported by the server
    /// </summary>
    /// <param name="server">Service of type <see cref="Server"/></param>
    public static string SspiLogin(Server server)
    {
      // Any exception from the first attempt triggers the retry, not only a credential failure, so
      // a server-side error during the Negotiate exchange also causes a second, NTLM-only login.
      try
      {
        return SspiLoginAuthAPIAware(server, true, false);
      }
      catch
      {
        // The retry is not wrapped, so its exception reaches the caller and the one from the first
        // attempt is discarded.
        return SspiLoginAuthAPIAware(server, false, false);
      }
    }

    /// <summary>
    /// Perform single sign-on authentication using Kerberos or NTLM.
    /// </summary>
    /// <param name="server">Service of type <see cref="Server"/></param>
    /// <param name="bUseKerberos">True if using Kerberos as the authentication token, false otherwise</param>
    public static string SspiLogin(Server server, bool bUseKerberos)
    {
      // No fallback here; a failure with the requested package goes straight to the caller.
      return SspiLoginAuthAPIAware(server, bUseKerberos, false);
    }

    /// <summary>
    /// Perform single sign-on authentication using Kerberos or NTLM, whatever is supported by the server
    /// </summary>
    /// <param name="server">Service of type <see cref="Server"/></param>
    public static string SspiLoginAuthAPIAware(Server server, bool bUseAuthAPI)
    {
      try
      {
        // Same Negotiate-then-NTLM fallback as SspiLogin(Server), with the auth API choice passed
        // unchanged to both attempts.
        return SspiLoginAuthAPIAware(server, true, bUseAuthAPI);
      }
      catch
      {
        return SspiLoginAuthAPIAware(server, false, bUseAuthAPI);
      }
    }

    /// <summary>
    /// Perform single sign-on authentication using Kerberos or NTLM.
    /// </summary>
    /// <param name="server">Service of type <see cref="Server"/></param>
    /// <param name="bUseKerberos">True if using Kerberos as the authentication token, false otherwise</param>
    public static string SspiLoginAuthAPIAware(Server server, bool bUseKerberos, bool bUSeAuthAPI)
    {
      // New handles start zeroed; the credential handle is filled in only by
      // AcquireCredentialsHandle.
      SECURITY_HANDLE hCredential = new SECURITY_HANDLE();
      SECURITY_INTEGER ptsExpiry = new SECURITY_INTEGER();
      
      // A null principal and null auth data select the credentials of the current logon session.
      // "Negotiate" lets SSPI pick Kerberos or NTLM, while "NTLM" rules out Kerberos. Outbound use
      // marks these as client credentials.
      if (AcquireCredentialsHandle(null, bUseKerberos ? "Negotiate" : "NTLM", SECPKG_CRED_OUTBOUND, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero, ref hCredential, ref ptsExpiry) != 0)
      {
        // The exception carries no status code; the fallback overloads only need it as the signal
        // to retry with NTLM.
        throw (new System.Exception());
      }
      try
      {
        return Negotiate(server, bUseKerberos, ref hCredential, bUSeAuthAPI);
      }
      finally
      {
        // Runs whether the exchange returns or throws. It is only reached after acquisition
        // succeeded, so a handle that was never acquired is never freed.
        FreeCredentialsHandle(ref hCredential);
      }
    }
  }
}
