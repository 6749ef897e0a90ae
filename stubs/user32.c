/* Stand-in for Windows' user32.dll: the three calls that SBClient.setupiTunes makes, answered as
   for a window that is not minimised and comes to the front. Built into libuser32.so beside
   SBClient.exe, where Mono finds it for DllImport("user32.dll"). */
int IsIconic(void *hWnd) { return 0; }
int ShowWindowAsync(void *hWnd, int nCmdShow) { return 1; }
int SetForegroundWindow(void *hWnd) { return 1; }
