using System;
using System.Runtime.InteropServices;
using System.Text;
using Obnevio.LicenseManager.LMO.ObnevioAuth;

namespace Obnevio.LicenseManager.LMO
{
  /// <summary>
  /// The token half of the SSPI sign-in: builds the client's first Negotiate/NTLM token for the server's SPN.
  /// </summary>
  partial class SspiHelper
  {
    private const int MAX_TOKEN_SIZE = 12288;

    /// <summary>
    /// Create the client security context with the given credentials and return its token as hex, for the STS to accept.
    /// </summary>
    /// <param name="server">Service of type <see cref="Server"/></param>
    /// <param name="bUseKerberos">True if using Kerberos as the authentication token, false otherwise</param>
    /// <param name="hCredential">Credentials acquired for the package</param>
    /// <param name="bUseAuthAPI">Not supported any more, ignored</param>
    private static string Negotiate(Server server, bool bUseKerberos, ref SECURITY_HANDLE hCredential, bool bUseAuthAPI)
    {
      SECURITY_HANDLE hContext = new SECURITY_HANDLE();
      SECURITY_INTEGER ptsExpiry = new SECURITY_INTEGER();
      SecBufferDesc outToken = new SecBufferDesc(MAX_TOKEN_SIZE);
      uint contextAttributes = 0;
      try
      {
        string host = WebUtils.GetUriBuilder(server).Host;
        int status = InitializeSecurityContext(ref hCredential, IntPtr.Zero, GetSPN(host), ISC_REQ_CONNECTION, 0, SECURITY_NETWORK_DREP,
          IntPtr.Zero, 0, ref hContext, ref outToken, ref contextAttributes, ref ptsExpiry);
        if (status == SEC_I_COMPLETE_NEEDED || status == SEC_I_COMPLETE_AND_CONTINUE)
        {
          status = CompleteAuthToken(ref hContext, ref outToken) == SEC_E_OK ? SEC_E_OK : status;
        }
        if (status != SEC_E_OK && status != SEC_I_CONTINUE_NEEDED && status != SEC_I_COMPLETE_AND_CONTINUE)
        {
          throw new Exception("InitializeSecurityContext failed: 0x" + status.ToString("X8"));
        }
        byte[] token = outToken.GetBytes();
        StringBuilder hex = new StringBuilder(token.Length * 2);
        foreach (byte b in token)
        {
          hex.Append(b.ToString("x2"));
        }
        return hex.ToString();
      }
      finally
      {
        if (hContext.LowPart != IntPtr.Zero || hContext.HighPart != IntPtr.Zero)
        {
          DeleteSecurityContext(ref hContext);
        }
        outToken.Dispose();
      }
    }
  }
}

namespace Obnevio.LicenseManager.LMO.ObnevioAuth
{
  /// <summary>SSPI handle (CredHandle / CtxtHandle).</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SECURITY_HANDLE
  {
    public IntPtr LowPart;
    public IntPtr HighPart;
  }

  /// <summary>SSPI time stamp (TimeStamp).</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SECURITY_INTEGER
  {
    public uint LowPart;
    public int HighPart;
  }

  /// <summary>One SSPI buffer (SecBuffer).</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SecBuffer
  {
    public const int SECBUFFER_TOKEN = 2;
    public int cbBuffer;
    public int BufferType;
    public IntPtr pvBuffer;
  }

  /// <summary>SSPI buffer list (SecBufferDesc) holding one token buffer in unmanaged memory.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct SecBufferDesc : IDisposable
  {
    public int ulVersion;
    public int cBuffers;
    public IntPtr pBuffers;

    public SecBufferDesc(int bufferSize)
    {
      ulVersion = 0;
      cBuffers = 1;
      SecBuffer buffer = new SecBuffer { cbBuffer = bufferSize, BufferType = SecBuffer.SECBUFFER_TOKEN, pvBuffer = Marshal.AllocHGlobal(bufferSize) };
      pBuffers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBuffer)));
      Marshal.StructureToPtr(buffer, pBuffers, false);
    }

    public byte[] GetBytes()
    {
      SecBuffer buffer = (SecBuffer)Marshal.PtrToStructure(pBuffers, typeof(SecBuffer));
      byte[] bytes = new byte[buffer.cbBuffer];
      Marshal.Copy(buffer.pvBuffer, bytes, 0, buffer.cbBuffer);
      return bytes;
    }

    public void Dispose()
    {
      if (pBuffers == IntPtr.Zero)
      {
        return;
      }
      SecBuffer buffer = (SecBuffer)Marshal.PtrToStructure(pBuffers, typeof(SecBuffer));
      Marshal.FreeHGlobal(buffer.pvBuffer);
      Marshal.FreeHGlobal(pBuffers);
      pBuffers = IntPtr.Zero;
    }
  }
}
