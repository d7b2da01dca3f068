namespace CEActZoneRemoval.Settings
{
	// Stored in the settings XML as int
	public enum ZoneRemovalModes
	{
		MarkOnly = 0,
		Erase = 1
	}
}
