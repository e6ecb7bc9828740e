/* Stand-in for the two user32.dll calls PrintScreen makes, for Mono on Linux (mapped in App.config).
   There is no Windows shell here: no foreground window, and the Windows key is never down. */
void *GetForegroundWindow(void) { return 0; }
short GetAsyncKeyState(int virtualKey) { (void)virtualKey; return 0; }
