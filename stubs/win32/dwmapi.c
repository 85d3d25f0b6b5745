/* Stand-in for dwmapi.dll: no compositor attributes to set here, so both calls answer S_OK. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) { return 0; }
int DwmFlush(void) { return 0; }
