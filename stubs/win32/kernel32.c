/* Stand-in for kernel32.dll FreeConsole (Win32) under Mono, loaded through <dllmap>.
 * A Linux process has no Win32 console to detach from; its terminal stays, so the call succeeds (TRUE). */
int FreeConsole(void)
{
	return 1;
}
