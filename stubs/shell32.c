/* Stand-in for Windows' shell32.dll off Windows: the one function PulmoSight calls. It has no taskbar
   identity to set, so it does nothing and returns S_OK. Built into libshell32.so beside PulmoSight.exe. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }
