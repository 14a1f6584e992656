/* Stand-in for user32.dll SendMessage (Win32) under Mono, loaded through <dllmap>.
 * The message goes to the target window's WndProc through Mono's own WinForms: this library lives inside the
 * mono process, so it finds the runtime's embedding API with dlsym and calls
 * System.Windows.Forms.XplatUI.SendMessage(IntPtr, Msg, IntPtr, IntPtr), WinForms' SendMessage (same thread:
 * the WndProc runs now; another thread: the message is handed to the window's thread). */
#include <dlfcn.h>
#include <stdint.h>

typedef void *(*ptr_fn)();

static ptr_fn mono(const char *name)
{
	return (ptr_fn)dlsym(RTLD_DEFAULT, name);
}

intptr_t SendMessage(intptr_t hWnd, uint32_t Msg, intptr_t wParam, intptr_t lParam)
{
	static void *method;
	if (!mono("mono_runtime_invoke"))
		return 0;
	void *domain = mono("mono_domain_get")();
	mono("mono_thread_attach")(domain ? domain : mono("mono_get_root_domain")());
	if (!method) {
		void *image = mono("mono_image_loaded")("System.Windows.Forms");
		void *klass = image ? mono("mono_class_from_name")(image, "System.Windows.Forms", "XplatUI") : 0;
		method = klass ? mono("mono_class_get_method_from_name")(klass, "SendMessage", 4) : 0;
		if (!method)
			return 0; /* no WinForms window in this process */
	}
	int32_t msg = (int32_t)Msg;
	void *args[4] = { &hWnd, &msg, &wParam, &lParam };
	void *exc = 0;
	void *result = mono("mono_runtime_invoke")(method, (void *)0, args, &exc);
	return result && !exc ? *(intptr_t *)mono("mono_object_unbox")(result) : 0;
}
