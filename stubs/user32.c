/*
 * Stand-in for Windows' user32.dll, built into libuser32.so, which Mono finds for "user32.dll"
 * through LD_LIBRARY_PATH. It holds PostMessageW alone. A Windows button handles BM_CLICK by
 * sending itself a left button press and release; Mono's Windows Forms has no BM_CLICK, so
 * those two messages are posted instead, through Mono's own message queue
 * (System.Windows.Forms.XplatUI.PostMessage), reached with Mono's embedding API. The symbols
 * come from the running mono, so nothing is linked.
 */
#include <stdint.h>
#include <mono/jit/jit.h>
#include <mono/metadata/object.h>

#define BM_CLICK 0xF5
#define WM_LBUTTONDOWN 0x201
#define WM_LBUTTONUP 0x202
#define MK_LBUTTON 1

static int post(void *hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
	MonoImage *image = mono_image_loaded("System.Windows.Forms");
	MonoClass *xplatui = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
	MonoMethod *method = xplatui ? mono_class_get_method_from_name(xplatui, "PostMessage", 4) : NULL;
	void *args[] = { &hwnd, &msg, &wParam, &lParam };
	MonoObject *exception = NULL, *result;
	if (method == NULL)
		return 0;
	result = mono_runtime_invoke(method, NULL, args, &exception);
	return exception == NULL && *(MonoBoolean *)mono_object_unbox(result);
}

int PostMessageW(void *hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
	if (msg == BM_CLICK)
		return post(hwnd, WM_LBUTTONDOWN, MK_LBUTTON, 0) && post(hwnd, WM_LBUTTONUP, 0, 0);
	return post(hwnd, msg, wParam, lParam);
}
