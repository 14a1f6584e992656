/*
 * Supports the start-up and teardown of a module that mixes managed and native code, and declares
 * the native entry points that a license reader calls. TryInitializeModule increments a shared
 * counter, stores a failure message through a GCHandle slot and reports any failure as a
 * ModuleLoadException. OnUnloadRequested and ReleaseOnFailure decrement that counter again and run
 * the exit callback. AcquireState and ReleaseState keep a reference count over a stored object,
 * and the _initatexit functions call into it before allocating 32-entry exit lists whose pointers
 * are kept encoded. ToPublicValidationError maps native validation codes to the public enum, and
 * the Clear methods reset the progress flags held in the static fields.
 */
using System;
using System.Runtime.CompilerServices;
using b;
using liblicensereader;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one address for the life of the
    /// application domain, so native code can hold a pointer to them. UnloadStarted stays 0 until
    /// OnUnloadRequested swaps in 1 with Interlocked.Exchange, and that swap makes sure only the
    /// first unload request does the teardown work.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal static int UnloadStarted;

    [FixedAddressValueTypeAttribute()]
    internal static Progress ManagedUnloadProgress;

    [FixedAddressValueTypeAttribute()]
    internal static Progress ModuleLoadProgress;

    /// <summary>
    /// OnUnloadRequested does nothing while this is 0, so unload events that fire before
    /// registration has set it are ignored. ClearUnloadRegistration puts it back to 0.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal static int UnloadEventsRegistered;

    [FixedAddressValueTypeAttribute()]
    internal static bool ExitCallbacksRegistered;

    [FixedAddressValueTypeAttribute()]
    internal static Progress InitProgress;

    [FixedAddressValueTypeAttribute()]
    internal static Progress RegisterProgress;

    /// <summary>
    /// The end of the application-domain exit list. _initatexit_app_domain sets it to the same
    /// encoded value as __onexitbegin_app_domain, so a freshly created list has begin equal to end
    /// and holds no entries.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Written as null by StoreValue, and read by GetStoredValue, which returns null while it is
    /// null and otherwise rebuilds a GCHandle from the address.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal unsafe static void* ManagedStateHandle;

    /// <summary>
    /// Counts calls to AcquireState that have not yet been matched by ReleaseState. AcquireState
    /// resets it to 0 whenever no value is stored, so the first acquire leaves it at 1.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal static int ManagedStateRefCount;

    /// <summary>
    /// The capacity of the application-domain exit list, counted in entries. _initatexit_app_domain
    /// sets it to 32, and 32 entries of eight bytes each fill the 256 bytes it allocates on a
    /// 64-bit process.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// The start of the application-domain exit list. It holds a value passed through
    /// EncodePointer, so code reading it has to call DecodePointer before it follows the pointer.
    /// </summary>
    [FixedAddressValueTypeAttribute()]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Reverses EncodePointer for the same process. The reliability contract states that a call
    /// will not corrupt state, which lets the call appear inside constrained execution regions.
    /// </summary>
    [System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "DecodePointer", ExactSpelling = false)]
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SecurityCriticalAttribute()]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Scrambles a pointer with a per-process secret. Both _initatexit functions store their
    /// exit-list addresses only in this encoded form.
    /// </summary>
    [System.Runtime.InteropServices.DllImportAttribute("KERNEL32.dll", EntryPoint = "EncodePointer", ExactSpelling = false)]
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SecurityCriticalAttribute()]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern int __CxxQueryExceptionSize();

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int FileTimeToSystemTime(_FILETIME* p0, _SYSTEMTIME* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void delete(void* p0, ulong p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void delete(void* p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    /// <summary>
    /// The U1 return attribute marshals a bool as a single byte, which is how the native side
    /// returns it. The other Application, Limit and Master accessors that return bool use the same
    /// attribute.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool ApplicationFlag(Application* p0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int ApplicationValue(Application* p0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool ApplicationCheckVersion(Application* p0, int p1, int p2, VersionCheckType p3);

    /// <summary>
    /// The native call fills the _FILETIME at p1 and returns a flag. FileTimeToSystemTime, declared
    /// above, can then turn that value into calendar fields.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool ApplicationGetTime(Application* p0, _FILETIME* p1);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void NativeErrorA(sbyte* p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void NativeErrorB(sbyte* p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void NativeFailure();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void* @new(ulong p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void* memmove(void* p0, void* p1, ulong p2);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void FreeNative(void* p0, ulong p1);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe HINSTANCE__* GetModuleHandleW(char* p0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void* AllocateNative(ulong p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe HRSRC__* FindResourceW(HINSTANCE__* p0, char* p1, char* p2);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void* LockResource(void* p0);

    /// <summary>
    /// Builds a Block16D in place at p0 and returns that same pointer. ConstructBlock16K below has
    /// the same shape: a byte string with its length, a key buffer with its length, and a one-byte
    /// bool.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe std.Block16D* ConstructBlock16D(std.Block16D* p0, sbyte* p1, ulong p2, byte* p3, uint p4, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool p5);

    /// <summary>
    /// Each ValidateLicense overload returns the internal ValidationErrorCode, the type that
    /// ToPublicValidationError converts to the public enum. The overloads differ only in whether a
    /// Block32B or an int comes second and whether a Block24B is passed last.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateLicense(ApplicationLicense* p0, std.Block16C* p1, std.Block32B* p2, std.Block24B* p3);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateLicense(ApplicationLicense* p0, std.Block16C* p1, std.Block32B* p2);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateLicense(ApplicationLicense* p0, std.Block16C* p1, int p2, std.Block24B* p3);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateLicense(ApplicationLicense* p0, std.Block16C* p1, int p2);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateLicense(ApplicationLicense* p0, std.Block16C* p1, std.Block24B* p2);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateLicense(ApplicationLicense* p0, std.Block16C* p1);

    /// <summary>
    /// Writes its result into the caller's Block24A at p1 and returns that pointer. ReleaseBl takes
    /// the same block type.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe std.Block24A* ReadLicenseValue(ApplicationLicense* p0, std.Block24A* p1, std.Block16C* p2, std.Block32B* p3, std.Block24B* p4);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe std.Block24A* ReadLicenseValue(ApplicationLicense* p0, std.Block24A* p1, std.Block16C* p2, int p3, std.Block24B* p4);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe std.Block24A* ReadLicenseValue(ApplicationLicense* p0, std.Block24A* p1, std.Block16C* p2, std.Block24B* p3);

    /// <summary>
    /// GetKeyBytes and GetKeyLength together describe one key buffer, and that pair matches the
    /// byte pointer and uint length that the ConstructBlock functions take.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe byte* GetKeyBytes(KeyData* p0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe uint GetKeyLength(KeyData* p0);

    /// <summary>
    /// Together with FindResourceW, LoadResource and LockResource, this is the usual Win32 sequence
    /// for reading an embedded resource: find it, load it, lock it to get the bytes, and size it.
    /// </summary>
    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void FreeNative(void* p0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool LimitGetTime(ApplicationLimit* p0, _FILETIME* p1);

    /// <summary>
    /// The three LimitGet accessors each write an int through p1 and return whether a value was
    /// written. Callers should read *p1 only when the result is true.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool LimitGetFirst(ApplicationLimit* p0, int* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool LimitGetSecond(ApplicationLimit* p0, int* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool LimitGetThird(ApplicationLimit* p0, int* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe std.Block16K* ConstructBlock16K(std.Block16K* p0, sbyte* p1, ulong p2, byte* p3, uint p4, [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)] bool p5);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern unsafe bool MasterGetTime(MasterLicense* p0, _FILETIME* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe ValidationErrorCode ValidateMaster(MasterLicense* p0, std.Block24B* p1);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe void* _getFiberPtrId();

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void _cexit();

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void Sleep(uint p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void abort();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void __security_init_cookie();

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [System.Runtime.InteropServices.DllImportAttribute("", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern void terminate();

    /// <summary>
    /// Copies exactly eight bytes from source to target, whatever the two pointer types are, and
    /// returns target so calls can be chained. Both pointers must have at least eight readable or
    /// writable bytes behind them.
    /// </summary>
    internal static unsafe std.m* CopyLongValue(std.n* source, std.m* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    /// <summary>
    /// Uses the same eight-byte copy as CopyLongValue, with different pointer types. It also
    /// returns target.
    /// </summary>
    internal static unsafe std.o* CopyLongValueTo(std.q* source, std.o* target)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    /// <summary>
    /// Empty body, so destroying an r value releases nothing. The three methods below are also
    /// empty.
    /// </summary>
    internal static unsafe void DestroyR(std.r* value)
    {
    }

    internal static unsafe void DestroyS(std.s* value)
    {
    }

    internal static unsafe void DestroyU(std.u._Bxty* value)
    {
    }

    internal static unsafe void DestroyV(std.v._Bxty* value)
    {
    }

    /// <summary>
    /// Reads the first eight bytes of value as a native pointer and passes it to FreeNative. The
    /// eight-byte slot itself is left unchanged, so calling this a second time on the same value
    /// would pass the same pointer again.
    /// </summary>
    internal static unsafe void FreeHandle(msclr.interop.details.bk* value)
    {
        FreeNative((void*)*(long*)value);
    }

    internal static unsafe void ReleaseBl(std.Block24A* value)
    {
        // Forwards the block to kr unchanged.
        kr(value);
    }

    internal static unsafe void ReleaseBm(std.Block24B* value)
    {
        // Forwards the block to ks unchanged.
        ks(value);
    }

    internal static unsafe std.Block32A* MoveAssign(std.Block32A* left, std.Block32A* _Right)
    {
        // Skips the call when both pointers name the same block, so assigning a block to itself
        // leaves it untouched. In every case the method returns left.
        if (left != _Right)
        {
            // Passes 0 and ulong.MaxValue as the last two arguments to js, exactly as written.
            js(left, _Right, 0ul, ulong.MaxValue);
        }
        return left;
    }

    /// <summary>
    /// Maps each of the fifteen named internal codes to the public code of the same name. For
    /// example, ValidationErrorCode.Timeout comes out as the public Timeout.
    /// </summary>
    internal static Obnevio.VelvaLia.ValidationErrorCode ToPublicValidationError(ValidationErrorCode error)
    {
        switch (error)
        {
            case ValidationErrorCode.ValidationSuccess:
                return Obnevio.VelvaLia.ValidationErrorCode.ValidationSuccess;
            case ValidationErrorCode.UnknownException:
                return Obnevio.VelvaLia.ValidationErrorCode.UnknownException;
            case ValidationErrorCode.UnknownWebException:
                return Obnevio.VelvaLia.ValidationErrorCode.UnknownWebException;
            case ValidationErrorCode.MismatchedFingerprint:
                return Obnevio.VelvaLia.ValidationErrorCode.MismatchedFingerprint;
            case ValidationErrorCode.MismatchedHostID:
                return Obnevio.VelvaLia.ValidationErrorCode.MismatchedHostID;
            case ValidationErrorCode.ApplicationExpired:
                return Obnevio.VelvaLia.ValidationErrorCode.ApplicationExpired;
            case ValidationErrorCode.LicenseManagerNotFound:
                return Obnevio.VelvaLia.ValidationErrorCode.LicenseManagerNotFound;
            case ValidationErrorCode.ConnectionFailed:
                return Obnevio.VelvaLia.ValidationErrorCode.ConnectionFailed;
            case ValidationErrorCode.Timeout:
                return Obnevio.VelvaLia.ValidationErrorCode.Timeout;
            case ValidationErrorCode.ApplicationNotRegistered:
                return Obnevio.VelvaLia.ValidationErrorCode.ApplicationNotRegistered;
            case ValidationErrorCode.MismatchedApplicationStats:
                return Obnevio.VelvaLia.ValidationErrorCode.MismatchedApplicationStats;
            case ValidationErrorCode.BadResponse:
                return Obnevio.VelvaLia.ValidationErrorCode.BadResponse;
            case ValidationErrorCode.ExceededCPUCount:
                return Obnevio.VelvaLia.ValidationErrorCode.ExceededCPUCount;
            case ValidationErrorCode.InvalidSignature:
                return Obnevio.VelvaLia.ValidationErrorCode.InvalidSignature;
            case ValidationErrorCode.MismatchedDomainName:
                return Obnevio.VelvaLia.ValidationErrorCode.MismatchedDomainName;
            // Any internal value not listed above, including a value outside the enum's named
            // members, is reported as UnknownException rather than causing an exception.
            default:
                return Obnevio.VelvaLia.ValidationErrorCode.UnknownException;
        }
    }

    /// <summary>
    /// Throws ModuleLoadExceptionHandlerException carrying both exceptions: the one that first
    /// stopped loading, and the one thrown while cleaning up after it. nestedException may be null
    /// when the cleanup failure was not a System.Exception.
    /// </summary>
    internal static void ThrowNestedLoadFailure(System.Exception innerException, System.Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowLoadException(string errorMessage, System.Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to ModuleUninitializer._ModuleUninitializer. FailUnloadRegistration uses this
    /// to attach OnUnloadRequested.
    /// </summary>
    internal static void RegisterUnloadHandler(System.EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Returns true only when __scrt_native_dllmain_reason is above 1. With a value of 0 or 1
        // it returns false; with 2 it returns true.
        if (__scrt_native_dllmain_reason > 1u)
        {
            return true;
        }
        return false;
    }

    [System.Security.SecuritySafeCriticalAttribute()]
    internal static unsafe int KeepManagedAlive(void* cookie)
    {
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [System.Security.SecuritySafeCriticalAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsNativeStartupPending()
    {
        // The first test returns true when md() holds and hn is false. Otherwise the method
        // returns true only if me() holds, ht is false, and native start-up is still
        // uninitialized.
        if (md() && !hn)
        {
            return true;
        }
        if (me() && !ht)
        {
            if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
            {
                return true;
            }
        }
        return false;
    }

    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsStartupComplete()
    {
        return hl;
    }

    /// <summary>
    /// Each of these Clear methods resets one static field to its starting value: 0, false or
    /// Progress.NotStarted. Nothing else is touched, so resetting the full state means calling each
    /// of them.
    /// </summary>
    internal static unsafe void ClearUnloadRegistration()
    {
        UnloadEventsRegistered = 0;
    }

    internal static unsafe void ClearUnloadStarted()
    {
        UnloadStarted = 0;
    }

    internal static unsafe void ClearExitRegistration()
    {
        ExitCallbacksRegistered = false;
    }

    internal static unsafe void ClearInitProgress()
    {
        InitProgress = Progress.NotStarted;
    }

    internal static unsafe void ClearUnloadProgress()
    {
        ManagedUnloadProgress = Progress.NotStarted;
    }

    internal static unsafe void ClearRegisterProgress()
    {
        RegisterProgress = Progress.NotStarted;
    }

    internal static unsafe void ClearLoadProgress()
    {
        ModuleLoadProgress = Progress.NotStarted;
    }

    [System.Security.SecuritySafeCriticalAttribute()]
    internal static unsafe void FailDefaultAppDomainLoad(LanguageSupport* support)
    {
        SetHandleMessage((cl*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        mh();
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe void FailUnloadRegistration(LanguageSupport* support)
    {
        SetHandleMessage((cl*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(new System.EventHandler(OnUnloadRequested));
    }

    [System.Security.SecurityCriticalAttribute()]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    [System.Security.SecurityCriticalAttribute()]
    internal static unsafe int RunExitCleanup(void* cookie)
    {
        _exit_callback();
        hn = false;
        if (hq)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            hq = false;
        }
        ht = false;
        return 0;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Runtime.ConstrainedExecution.PrePrepareMethodAttribute()]
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void OnUnloadRequested(System.Object sender, System.EventArgs e)
    {
        if (UnloadEventsRegistered != 0)
        {
            if (System.Threading.Interlocked.Exchange(ref UnloadStarted, 1) == 0)
            {
                // The decrement result is captured before RunAppExitCallback runs, so my() is
                // called only by the caller whose decrement brought ho to 0. For example, if ho is
                // 2 the first caller sees 1 and does not call my().
                bool unload = System.Threading.Interlocked.Decrement(ref ho) == 0;
                RunAppExitCallback();
                if (unload)
                {
                    my();
                }
            }
        }
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void ReleaseOnFailure(LanguageSupport* support, System.Exception innerException)
    {
        try
        {
            bool unload = System.Threading.Interlocked.Decrement(ref ho) == 0;
            RunAppExitCallback();
            if (unload)
            {
                my();
            }
        }
        catch (System.Exception nestedException)
        {
            ThrowNestedLoadFailure(innerException, nestedException);
        }
        catch
        {
            ThrowNestedLoadFailure(innerException, null);
        }
    }

    [System.Security.SecurityCriticalAttribute()]
    internal static unsafe LanguageSupport* InitializeHandle(LanguageSupport* support)
    {
        AllocateManagedHandle((cl*)support);
        return support;
    }

    [System.Security.SecurityCriticalAttribute()]
    internal static unsafe void ReleaseManagedHandle(LanguageSupport* support)
    {
        FreeManagedHandle((cl*)support);
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.ConstrainedExecution.ReliabilityContractAttribute(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void TryInitializeModule(LanguageSupport* support)
    {
        bool registered = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleMessage((cl*)support, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the setting of registered sit in the finally block of an empty try
            // inside a constrained region. That keeps a thread abort from landing between them, so
            // registered is true exactly when ho has been incremented.
            try { } finally
            {
                System.Threading.Interlocked.Increment(ref ho);
                registered = true;
            }
            mv(support);
        }
        catch (System.Exception lastException)
        {
            // ReleaseOnFailure is called only when the increment happened, which keeps ho
            // balanced. If ReleaseOnFailure itself throws, its nested-failure exception escapes
            // and the ThrowLoadException below is not reached.
            if (registered)
            {
                ReleaseOnFailure(support, lastException);
            }
            ThrowLoadException(GetHandleMessage((cl*)support), lastException);
        }
        catch
        {
            if (registered)
            {
                ReleaseOnFailure(support, null);
            }
            ThrowLoadException(GetHandleMessage((cl*)support), (System.Exception)null);
        }
    }

    [System.Security.SecuritySafeCriticalAttribute()]
    internal static unsafe string GetHandleMessage(cl* handle)
    {
        System.IntPtr resource_handle = new System.IntPtr(*(long*)handle);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)resource_handle;
        return (string)gcHandle.Target;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe cl* SetHandleMessage(cl* resource, string message)
    {
        System.IntPtr resource_handle = new System.IntPtr(*(long*)resource);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)resource_handle;
        gcHandle.Target = message;
        return resource;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe void FreeManagedHandle(cl* handle)
    {
        System.IntPtr resource_handle = new System.IntPtr(*(long*)handle);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)resource_handle;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    [System.Security.SecuritySafeCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe cl* AllocateManagedHandle(cl* handle)
    {
        // Allocates a normal GCHandle with no target and stores its IntPtr value in the first
        // eight bytes of handle. SetHandleMessage then fills in the target.
        System.IntPtr gcHandleToSave = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(long*)handle = (long)gcHandleToSave.ToPointer();
        return handle;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe System.ValueType GetStoredValue()
    {
        if (ManagedStateHandle != null)
        {
            System.IntPtr resource_handle = new System.IntPtr(ManagedStateHandle);
            return System.Runtime.InteropServices.GCHandle.FromIntPtr(resource_handle);
        }
        return null;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe void StoreValue(object value)
    {
        // ManagedStateHandle is set to null before nl receives the value. GetStoredValue returns
        // null until something writes the field again.
        ManagedStateHandle = null;
        nl(value);
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasStoredValue()
    {
        // Reports whether nm() returns a non-null result. AcquireState uses this to decide whether
        // to store a fresh object.
        if (nm() != null)
        {
            return true;
        }
        return false;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe void AcquireState()
    {
        // When nothing is stored yet, a new object is stored and the count restarts at 0 before
        // the increment. Starting from an empty store, two calls leave ManagedStateRefCount at 2.
        if (!HasStoredValue())
        {
            StoreValue(new object());
            ManagedStateRefCount = 0;
        }
        ManagedStateRefCount = ManagedStateRefCount + 1;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe void ReleaseState()
    {
        // Each call lowers the count by one, and nn() runs when it reaches 0. Calls must be paired
        // with AcquireState. For example, with a count of 2, only the second ReleaseState triggers
        // nn().
        ManagedStateRefCount = ManagedStateRefCount - 1;
        if (ManagedStateRefCount == 0)
        {
            nn();
        }
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [return:System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AcquireAndCheck()
    {
        AcquireState();
        return HasStoredValue();
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe void ReleaseStateRef()
    {
        ReleaseState();
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe int _initatexit_m()
    {
        bool returnValue = true;
        int retval = 0;
        if (AcquireAndCheck() == returnValue)
        {
            System.IntPtr addr_m = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
            // ig and ik start at the same encoded address, so the list is empty. ih records a
            // capacity of 32 entries, which at eight bytes each matches the 256-byte block.
            ig = (delegate*<void>*)EncodePointer(addr_m.ToPointer());
            ik = ig;
            ih = 32ul;
            retval = 1;
        }
        return retval;
    }

    [System.Security.SecurityCriticalAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static unsafe int _initatexit_app_domain()
    {
        bool returnValue = true;
        if (AcquireAndCheck() == returnValue)
        {
            System.IntPtr addr_app_domain = System.Runtime.InteropServices.Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(addr_app_domain.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32ul;
        }
        return 1;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    internal static System.ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Security.SecurityCriticalAttribute()]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        System.RuntimeMethodHandle methodHandle = GetThisModuleHandle().ResolveMethodHandle((int)(nint)methodToken);
        System.IntPtr functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
