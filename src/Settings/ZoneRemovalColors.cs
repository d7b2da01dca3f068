namespace CEActZoneRemoval.Settings
{
	// Stored in the settings XML as int
	public enum ZoneRemovalColors
	{
		Black,
		Blue,
		Green,
		Grey,
		Orange,
		Red,
		White,
		Yellow,
		None
	}
}
