/* Stand-in for the two Windows functions MainForm imports, so that Mono finds them on Linux:
   dwmapi.dll's DwmSetWindowAttribute (the dark title bar; no window manager here draws one, so it
   does nothing and reports success) and user32.dll's SetForegroundWindow (the window manager raises
   windows; it reports that the window was brought forward). Built twice, as libdwmapi.so and
   libuser32.so, by build.sh. */
int DwmSetWindowAttribute(void *window, int attribute, const int *value, int size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0; /* S_OK */
}

int SetForegroundWindow(void *window)
{
    return window != 0;
}
