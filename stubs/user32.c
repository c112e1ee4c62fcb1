/* Stand-in for user32.dll: only what the radar and the stand-in host call. The host sizes the
   game's window with MoveWindow; GetClientRect answers that window's client rectangle. */
typedef struct {
	int left, top, right, bottom;
} RECT;

static void *window;
static int width, height;

int MoveWindow(void *hwnd, int x, int y, int w, int h, int repaint) {
	window = hwnd;
	width = w;
	height = h;
	return 1;
}

int GetClientRect(void *hwnd, RECT *rect) {
	if (hwnd == 0 || hwnd != window)
		return 0;
	rect->left = 0;
	rect->top = 0;
	rect->right = width;
	rect->bottom = height;
	return 1;
}
