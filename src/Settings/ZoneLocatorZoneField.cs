/*
 * Defines a zone locator item with no members of its own; its constructor only sets Type to
 * ZoneField.
 */
using System;

using CECommon;
using CECommon.Structures;
using CECommon.Settings;
using CECommon.Interfaces;
using CEActRecognition;
using CEActRecognition.Settings;

namespace CEActExtraction.Settings
{
  [Serializable]
  public class ZoneLocatorZoneField : ZoneLocatorItem
  {
    public ZoneLocatorZoneField()
      : base()
    {
      Type = ZoneLocatorFieldTypes.ZoneField;
    }
  }
}
