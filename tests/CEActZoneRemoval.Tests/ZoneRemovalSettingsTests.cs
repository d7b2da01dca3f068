using System.Xml;
using CEActZoneRemoval.Settings;
using Xunit;

namespace CEActZoneRemoval.Tests;

public class ZoneRemovalSettingsTests
{
    [Fact]
    public void SaveToXmlAndLoadFromXml_GiveBackTheValuesAndLeaveOutFieldsWithDefaultSettings()
    {
        var settings = new ZoneRemovalSettings
        {
            ZoneRemovalMode = ZoneRemovalModes.Erase,
            MaxDegreeOfParallelism = 3,
            BorderColor = ZoneRemovalColors.Red,
            FillColor = ZoneRemovalColors.None,
            TextColor = ZoneRemovalColors.Grey,
            DocumentFields =
            {
                new ZoneRemovalField { Id = Guid.NewGuid(), Name = "Iban", IsRemoveZones = true, IsClearField = true, TextValue = "[removed]" },
                new ZoneRemovalField { Id = Guid.NewGuid(), Name = "Total", IsClearField = true }
            }
        };
        var xml = new XmlDocument();
        xml.AppendChild(settings.SaveToXml(xml));
        var reread = new XmlDocument();
        reread.LoadXml(xml.OuterXml);

        var loaded = (ZoneRemovalSettings)new ZoneRemovalSettings().LoadFromXml(reread.DocumentElement, false);

        Assert.Equal(typeof(ZoneRemovalSettings).FullName, reread.DocumentElement.Name);
        Assert.Equal((ZoneRemovalModes.Erase, 3, ZoneRemovalColors.Red, ZoneRemovalColors.None, ZoneRemovalColors.Grey),
            (loaded.ZoneRemovalMode, loaded.MaxDegreeOfParallelism, loaded.BorderColor, loaded.FillColor, loaded.TextColor));
        var field = Assert.Single(loaded.DocumentFields);
        var saved = settings.DocumentFields[0];
        Assert.Equal((saved.Id, saved.Name, saved.IsRemoveZones, saved.IsClearField, saved.TextValue), (field.Id, field.Name, field.IsRemoveZones, field.IsClearField, field.TextValue));
    }
}
