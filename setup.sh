#!/usr/bin/env bash
# Installs what the build and the tests need on a new Debian machine, when missing:
# Mono (runs the net48 programs and tests), Xvfb and libgdiplus (WinForms), p7zip-full (self-extracting test packages).
# gcc and make build the native Win32 stand-in (stubs/win32); xdg-utils answers its file-association queries.
# xdotool drives the web UI's file dialogs in its tests.
set -e
need=()
command -v mono >/dev/null 2>&1 && [ -e /usr/lib/mono/4.5/mscorlib.dll ] || need+=(mono-complete)
command -v xvfb-run >/dev/null 2>&1 || need+=(xvfb)
[ -e /usr/lib/libgdiplus.so ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
command -v 7z >/dev/null 2>&1 || need+=(p7zip-full)
command -v gcc >/dev/null 2>&1 && command -v make >/dev/null 2>&1 || need+=(gcc make)
command -v xdg-mime >/dev/null 2>&1 || need+=(xdg-utils)
command -v xdotool >/dev/null 2>&1 || need+=(xdotool)
if [ ${#need[@]} -gt 0 ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update -qq
	apt-get install -y -qq "${need[@]}"
fi
