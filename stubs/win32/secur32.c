/* Stand-in for secur32.dll SSPI (Win32: AcquireCredentialsHandle, InitializeSecurityContext, CompleteAuthToken,
 * DeleteSecurityContext, FreeCredentialsHandle) under Mono, loaded through <dllmap>.
 * A plain sign-in: the outbound credentials are the current Linux user's, and the client's context token is
 * "SSPI-STANDIN:<user>" in one leg, which the LFDS server stand-in accepts in place of a Kerberos/NTLM token. */
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define SEC_E_OK 0
#define SEC_E_INSUFFICIENT_MEMORY ((int32_t)0x80090300)
#define SEC_E_INVALID_HANDLE ((int32_t)0x80090301)
#define SEC_E_SECPKG_NOT_FOUND ((int32_t)0x80090305)
#define SEC_E_NO_CREDENTIALS ((int32_t)0x8009030E)
#define SEC_E_BUFFER_TOO_SMALL ((int32_t)0x80090321)
#define SECPKG_CRED_OUTBOUND 2
#define SECBUFFER_TOKEN 2
#define HANDLE_TAG ((intptr_t)0x53535049) /* "SSPI" in HighPart marks a handle of this library */

typedef struct { intptr_t LowPart, HighPart; } SecHandle;
typedef struct { uint32_t LowPart; int32_t HighPart; } TimeStamp;
typedef struct { uint32_t cbBuffer, BufferType; void *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;

static void never_expires(TimeStamp *expiry)
{
	if (expiry) {
		expiry->LowPart = 0xFFFFFFFF;
		expiry->HighPart = 0x7FFFFFFF;
	}
}

static char *take(SecHandle *h)
{
	char *data = h && h->HighPart == HANDLE_TAG ? (char *)h->LowPart : 0;
	if (data)
		h->LowPart = h->HighPart = 0;
	return data;
}

int32_t AcquireCredentialsHandle(const char *pszPrincipal, const char *pszPackage, int32_t fCredentialUse, void *pAuthenticationID,
	void *pAuthData, int32_t pGetKeyFn, void *pvGetKeyArgument, SecHandle *phCredential, TimeStamp *ptsExpiry)
{
	(void)pszPrincipal; (void)pAuthenticationID; (void)pAuthData; (void)pGetKeyFn; (void)pvGetKeyArgument;
	if (!pszPackage || (strcasecmp(pszPackage, "Negotiate") && strcasecmp(pszPackage, "NTLM") && strcasecmp(pszPackage, "Kerberos")))
		return SEC_E_SECPKG_NOT_FOUND;
	struct passwd *pw = getpwuid(geteuid());
	const char *user = pw ? pw->pw_name : getenv("USER");
	if (!(fCredentialUse & SECPKG_CRED_OUTBOUND) || !user || !phCredential)
		return SEC_E_NO_CREDENTIALS;
	phCredential->LowPart = (intptr_t)strdup(user);
	phCredential->HighPart = HANDLE_TAG;
	never_expires(ptsExpiry);
	return SEC_E_OK;
}

int32_t FreeCredentialsHandle(SecHandle *phCredential)
{
	char *user = take(phCredential);
	free(user);
	return user ? SEC_E_OK : SEC_E_INVALID_HANDLE;
}

int32_t InitializeSecurityContext(SecHandle *phCredential, SecHandle *phContext, const char *pszTargetName, uint32_t fContextReq,
	uint32_t Reserved1, uint32_t TargetDataRep, SecBufferDesc *pInput, uint32_t Reserved2, SecHandle *phNewContext,
	SecBufferDesc *pOutput, uint32_t *pfContextAttr, TimeStamp *ptsExpiry)
{
	(void)phContext; (void)pszTargetName; (void)Reserved1; (void)TargetDataRep; (void)pInput; (void)Reserved2;
	if (!phCredential || phCredential->HighPart != HANDLE_TAG || !phNewContext)
		return SEC_E_INVALID_HANDLE;
	char token[512];
	int length = snprintf(token, sizeof token, "SSPI-STANDIN:%s", (const char *)phCredential->LowPart);
	SecBuffer *out = pOutput && pOutput->cBuffers ? pOutput->pBuffers : 0;
	if (!out || out->BufferType != SECBUFFER_TOKEN || !out->pvBuffer)
		return SEC_E_INSUFFICIENT_MEMORY;
	if (out->cbBuffer < (uint32_t)length)
		return SEC_E_BUFFER_TOO_SMALL;
	memcpy(out->pvBuffer, token, length);
	out->cbBuffer = (uint32_t)length;
	phNewContext->LowPart = (intptr_t)strdup(token);
	phNewContext->HighPart = HANDLE_TAG;
	if (pfContextAttr)
		*pfContextAttr = fContextReq;
	never_expires(ptsExpiry);
	return SEC_E_OK;
}

int32_t CompleteAuthToken(SecHandle *phContext, SecBufferDesc *pToken)
{
	(void)pToken;
	return phContext && phContext->HighPart == HANDLE_TAG ? SEC_E_OK : SEC_E_INVALID_HANDLE;
}

int32_t DeleteSecurityContext(SecHandle *phContext)
{
	char *context = take(phContext);
	free(context);
	return context ? SEC_E_OK : SEC_E_INVALID_HANDLE;
}
