/* Stand-in for the display-resolution library ScreenSizeManager asks when it goes full screen: the display is the stand-in screen, 1280x800. */

int GetResolutionWidth(void)
{
	return 1280;
}

int GetResolutionHeight(void)
{
	return 800;
}
