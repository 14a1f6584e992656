/* Stand-in for Shlwapi.dll AssocQueryString (Win32) under Mono, loaded through <dllmap>.
 * ASSOCSTR_EXECUTABLE for an extension: the extension's MIME type from /etc/mime.types, its default application
 * from `xdg-mime query default` and that .desktop file's Exec program; without one, the desktop's opener
 * (xdg-open); an extension without a MIME type has no association. The answer goes out as the API does:
 * the size with a null buffer, truncation, pcchOut in characters with the terminating null. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define S_OK 0
#define S_FALSE 1
#define E_POINTER ((uint32_t)0x80004003)
#define E_NOTIMPL ((uint32_t)0x80004001)
#define HRESULT_NO_ASSOCIATION ((uint32_t)0x80070483)
#define ASSOCF_NOTRUNCATE 0x20
#define ASSOCSTR_EXECUTABLE 2

/* Full path of a program name as the shell would find it in PATH. */
static int which(const char *name, char *out, size_t size)
{
	if (strchr(name, '/'))
		return snprintf(out, size, "%s", name) < (int)size && access(out, X_OK) == 0;
	const char *path = getenv("PATH") ? getenv("PATH") : "/usr/local/bin:/usr/bin:/bin";
	for (const char *p = path; *p; p += strcspn(p, ":"), p += *p == ':') {
		int n = (int)strcspn(p, ":");
		if (n && snprintf(out, size, "%.*s/%s", n, p, name) < (int)size && access(out, X_OK) == 0)
			return 1;
	}
	return 0;
}

static int mime_type(const char *ext, char *out, size_t size)
{
	char line[1024], *save;
	FILE *f = fopen("/etc/mime.types", "r");
	int found = 0;
	while (f && !found && fgets(line, sizeof line, f)) {
		char *type = strtok_r(line, " \t\r\n", &save);
		if (!type || *type == '#')
			continue;
		for (char *e; !found && (e = strtok_r(0, " \t\r\n", &save));)
			found = strcasecmp(e, ext) == 0 && snprintf(out, size, "%s", type) < (int)size;
	}
	if (f)
		fclose(f);
	return found;
}

/* The program of the .desktop file's Exec line, looked up in the XDG data directories. */
static int desktop_exec(const char *desktop, char *out, size_t size)
{
	char dirs[2048], file[1024], line[1024], *save;
	const char *home = getenv("HOME"), *data = getenv("XDG_DATA_DIRS");
	snprintf(dirs, sizeof dirs, "%s/.local/share:%s", home ? home : "", data && *data ? data : "/usr/local/share:/usr/share");
	for (char *d = strtok_r(dirs, ":", &save); d; d = strtok_r(0, ":", &save)) {
		snprintf(file, sizeof file, "%s/applications/%s", d, desktop);
		FILE *f = fopen(file, "r");
		int found = 0;
		while (f && !found && fgets(line, sizeof line, f))
			if (strncmp(line, "Exec=", 5) == 0) {
				char *prog = strtok(line + 5, " \t\r\n");
				found = prog && which(prog, out, size);
			}
		if (f)
			fclose(f);
		if (found)
			return 1;
	}
	return 0;
}

static int associated_executable(const char *ext, char *out, size_t size)
{
	char type[256], cmd[512], desktop[256] = "";
	if (!mime_type(*ext == '.' ? ext + 1 : ext, type, sizeof type))
		return 0;
	if (which("xdg-mime", cmd, sizeof cmd)) {
		snprintf(cmd + strlen(cmd), sizeof cmd - strlen(cmd), " query default '%s' 2>/dev/null", type);
		FILE *p = popen(cmd, "r");
		if (p) {
			if (!fgets(desktop, sizeof desktop, p))
				desktop[0] = 0;
			pclose(p);
		}
		desktop[strcspn(desktop, "\r\n")] = 0;
		if (*desktop && desktop_exec(desktop, out, size))
			return 1;
	}
	return which("xdg-open", out, size);
}

uint32_t AssocQueryString(int32_t flags, int32_t str, const char *pszAssoc, const char *pszExtra, char *pszOut, uint32_t *pcchOut)
{
	char exe[1024];
	(void)pszExtra;
	if (!pcchOut)
		return E_POINTER;
	if (str != ASSOCSTR_EXECUTABLE)
		return E_NOTIMPL;
	if (!pszAssoc || !associated_executable(pszAssoc, exe, sizeof exe))
		return HRESULT_NO_ASSOCIATION;
	uint32_t need = (uint32_t)strlen(exe) + 1;
	if (!pszOut) {
		*pcchOut = need;
		return S_FALSE;
	}
	if (*pcchOut < need) {
		if (!(flags & ASSOCF_NOTRUNCATE) && *pcchOut > 0) {
			memcpy(pszOut, exe, *pcchOut - 1);
			pszOut[*pcchOut - 1] = 0;
		}
		*pcchOut = need;
		return E_POINTER;
	}
	memcpy(pszOut, exe, need);
	*pcchOut = need;
	return S_OK;
}
