/* Stand-in for the two Windows window calls that the launcher's window drag makes (user32.dll).
   Built into libuser32.so; Mono finds it through LD_LIBRARY_PATH. */
#include <stdio.h>

int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    fprintf(stderr, "SendMessage %p %d %d %d\n", hWnd, msg, wParam, lParam);
    return 0;
}
