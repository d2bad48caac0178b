/* Stand-in for Windows' user32 library: the two calls GameWorld makes on its start path; there is no window here, so they do nothing. */

void *GetActiveWindow(void)
{
	return (void *)0;
}

void SwitchToThisWindow(void *hWnd, int fAltTab)
{
	(void)hWnd;
	(void)fAltTab;
}
