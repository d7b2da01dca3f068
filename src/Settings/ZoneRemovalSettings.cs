/*
 * Holds zone removal settings for an action and a list of per-field entries, and writes them to
 * XML and reads them back. ZoneRemovalSettings first writes the base profile data, then the
 * colours, mode and parallelism, then a DocumentFields element. That element holds one Field child
 * for each entry produced by ZoneRemovalField.SaveToXml. Loading reads the same element names,
 * clears DocumentFields and rebuilds it from the saved Field nodes. Entries skipped on save are
 * therefore absent after a load, not restored with default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon;

namespace CEActZoneRemoval.Settings
{
	// Serializable - required for multi project mode. Should be able to send the obj to another project
	[Serializable]
	public class ZoneRemovalField
	{
		public ZoneRemovalField()
		{

		}

		public Guid Id { get; set; }

		public string Name { get; set; }

		public bool IsRemoveZones { get; set; }
		public bool IsClearField { get; set; }

		public string TextValue { get; set; }

		public IExtractionResult ExtractionResult { get; set; }

		/// <summary>
		/// Only IsRemoveZones decides this: an entry with only IsClearField or TextValue set still
		/// counts as default and is skipped on save.
		/// </summary>
		public bool IsDefaultSettings
		{
			get
			{
				return !IsRemoveZones;
			}
		}

		/// <summary>
		/// Child element names match the property names LoadFromXml looks up through nameof.
		/// ExtractionResult is not written, so it is not restored on load.
		/// </summary>
		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			var xmlField = xml.CreateElement("Field");
			var node = xml.CreateElement("Id");
			node.InnerText = Id.ToString();
			xmlField.AppendChild(node);

			node = xml.CreateElement("Name");
			node.InnerText = Name;
			xmlField.AppendChild(node);

			node = xml.CreateElement("TextValue");
			node.InnerText = TextValue;
			xmlField.AppendChild(node);

			node = xml.CreateElement("IsRemoveZones");
			node.InnerText = IsRemoveZones.ToString();
			xmlField.AppendChild(node);

			node = xml.CreateElement("IsClearField");
			node.InnerText = IsClearField.ToString();
			xmlField.AppendChild(node);

			return xmlField;
		}

		/// <summary>
		/// Returns this so the caller can create, load and add an entry in one expression; optional
		/// is passed on unchanged to every loader call.
		/// </summary>
		public virtual ZoneRemovalField LoadFromXml(XmlNode xnMain, bool optional)
		{
			// Need ID to determine matching with extraction fields
			Id = CECommon.SettingsLoader.LoadGuid(xnMain, nameof(Id), optional);
			Name = CECommon.SettingsLoader.LoadString(xnMain, nameof(Name), optional);
			TextValue = CECommon.SettingsLoader.LoadString(xnMain, nameof(TextValue), optional);
			IsRemoveZones = CECommon.SettingsLoader.LoadBoolean(xnMain, nameof(IsRemoveZones), optional);
			IsClearField = CECommon.SettingsLoader.LoadBoolean(xnMain, nameof(IsClearField), optional);

			return this;
		}
	}

	// Serializable - required for multi project mode. Should be able to send the obj to another project
	[Serializable]
	public class ZoneRemovalSettings : SettingsProfile
	{
		public ZoneRemovalSettings()
		{
			DocumentFields = new List<ZoneRemovalField>();
		}

		// Abbyy color of the fill (BGR byte array conversion)
		public Int32 AbbyyRemovalColor
		{
			// Packs the colour with blue in the high byte and red in the low byte, e.g. Blue gives
			// 0xFF0000 and Red gives 0x0000FF. None gives -1.
			get
			{
				switch (FillColor)
				{
					case ZoneRemovalColors.Black: return 0x000000;
					case ZoneRemovalColors.Blue: return 0xFF0000;
					case ZoneRemovalColors.Green: return 0x00FF00;
					case ZoneRemovalColors.Grey: return 0xBFBFBF;
					case ZoneRemovalColors.Orange: return 0x3399FF;
					case ZoneRemovalColors.Red: return 0x0000FF;
					case ZoneRemovalColors.White: return 0xFFFFFF;
					case ZoneRemovalColors.Yellow: return 0x00FFFF;
					case ZoneRemovalColors.None: return -1;
					// Reached for an enum value with no case here, such as an unnamed integer read
					// from XML by the unchecked cast in LoadFromXml.
					default: throw new Exception("Unhandled zoneremoval fill color: " + FillColor.ToString());
				}
			}
		}

		public List<ZoneRemovalField> DocumentFields { get; set; }

		public ZoneRemovalModes ZoneRemovalMode { get; set; }

		public int MaxDegreeOfParallelism { get; set; }

		public ZoneRemovalColors BorderColor { get; set; }
		public ZoneRemovalColors FillColor { get; set; }
		public ZoneRemovalColors TextColor { get; set; }

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			// The root element is named after the runtime type, so a derived class writes a
			// different element name.
			XmlElement xnActionSettings = xml.CreateElement(GetType().FullName);
			xnActionSettings = base.SaveBaseToXml(xml, xnActionSettings);
			XmlElement xnItem = xml.CreateElement("BorderColor");
			// Enums are stored as their integer values, so changing the enum member numbers
			// changes what existing saved settings mean.
			xnItem.InnerText = ((int)BorderColor).ToString();
			xnActionSettings.AppendChild(xnItem);

			xnItem = xml.CreateElement("FillColor");
			xnItem.InnerText = ((int)FillColor).ToString();
			xnActionSettings.AppendChild(xnItem);

			xnItem = xml.CreateElement("TextColor");
			xnItem.InnerText = ((int)TextColor).ToString();
			xnActionSettings.AppendChild(xnItem);

			xnItem = xml.CreateElement("ZoneRemovalMode");
			xnItem.InnerText = ((int)ZoneRemovalMode).ToString();
			xnActionSettings.AppendChild(xnItem);

			xnItem = xml.CreateElement(nameof(MaxDegreeOfParallelism));
			xnItem.InnerText = MaxDegreeOfParallelism.ToString();
			xnActionSettings.AppendChild(xnItem);

			var xnMain = xml.CreateNode(XmlNodeType.Element, "DocumentFields", null);
			xnActionSettings.AppendChild(xnMain);

			// Leaves out entries whose IsRemoveZones is false.
			foreach (var item in DocumentFields.Where(p => !p.IsDefaultSettings)) // No default settings allowed, no point
			{
				var field = item.SaveToXml(xml);
				xnMain.AppendChild(field);
			}
			
			return xnActionSettings;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadBaseToXml(xnMain);

			this.MaxDegreeOfParallelism = CECommon.SettingsLoader.LoadInteger(xnMain, nameof(MaxDegreeOfParallelism), optional);
			this.BorderColor = (ZoneRemovalColors)CECommon.SettingsLoader.LoadInteger(xnMain, nameof(BorderColor), optional);
			this.FillColor = (ZoneRemovalColors)CECommon.SettingsLoader.LoadInteger(xnMain, nameof(FillColor), optional);
			this.TextColor = (ZoneRemovalColors)CECommon.SettingsLoader.LoadInteger(xnMain, nameof(TextColor), optional);
			this.ZoneRemovalMode = (ZoneRemovalModes)CECommon.SettingsLoader.LoadInteger(xnMain, nameof(ZoneRemovalMode), optional);

			// The XPath is relative, so xnMain must be the element that SaveToXml returned, not
			// the document root.
			var xml = xnMain.SelectNodes(@"DocumentFields/Field");

			// Clearing first makes a repeat load into the same instance replace the entries
			// instead of appending duplicates.
			this.DocumentFields.Clear();
			foreach (XmlNode xn in xml)
			{
				// A new entry is created for each node so that entries do not share state.
				ZoneRemovalField dataField = new ZoneRemovalField();
				this.DocumentFields.Add(dataField.LoadFromXml(xn, optional));
			}

			return this;
		}
	}
}
