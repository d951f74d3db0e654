/*
 * Pairs a recognition type with a settings id. The profile itself is looked up on every access
 * through a static event chosen by that type. Copy and paste follow a fixed order: StoreItems
 * captures the profile, UpdateFromStored registers or replaces it globally, and UnStoreItems
 * releases it.
 */
using System;
using System.Xml;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon.Settings;
using CEActRecognition.Settings;

namespace CEActExtraction.Settings
{
  [Serializable]
  public class RecognitionProfileSet : IItemsCopyPaste
  {
    public RecognitionTypes RecognitionType { get; set; }
    /// <summary>
    /// Dereferences RecognitionSettings, so it throws when no profile resolves.
    /// </summary>
    public string RecogProfileName { get { return RecognitionSettings.Name; } }
    public Guid SettingsId { get; set; }

    public static event Func<Guid, BaseRecognitionSettings> GetOcrZoneSettings;
    public static event Func<Guid, BaseRecognitionSettings> GetIcrSettings;

    /// <summary>
    /// Any type other than ocrZone or icr throws. The matching event needs a handler, and whatever
    /// that handler returns, null included, is passed back.
    /// </summary>
    public SettingsProfile RecognitionSettings
    {
      get
      {
        switch (RecognitionType)
        {
          case RecognitionTypes.ocrZone:
            return GetOcrZoneSettings(SettingsId);
          case RecognitionTypes.icr:
            return GetIcrSettings(SettingsId);
        }
        throw new Exception("Invalid recognition type: " + RecognitionType.ToString());
      }
    }

    /// <summary>
    /// The type is written as its integer value; LoadFromXml casts it back.
    /// </summary>
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
      XmlElement xeThis = xml.CreateElement("RecognitionProfileSet");

      XmlElement xe = xml.CreateElement("SettingsId");
      xe.InnerText = SettingsId.ToString();
      xeThis.AppendChild(xe);

      xe = xml.CreateElement("RecognitionType");
      xe.InnerText = ((int)RecognitionType).ToString();
      xeThis.AppendChild(xe);

      return xeThis;
    }

    public virtual RecognitionProfileSet LoadFromXml(XmlNode xnMain, bool optional)
    {
      SettingsId = SettingsLoader.LoadGuid(xnMain, "SettingsId", optional);
      RecognitionType = (RecognitionTypes)SettingsLoader.LoadInteger(xnMain, "RecognitionType", optional);

      return this;
    }


    public static event Action<SettingsProfile, bool> AddProfileGlobal;
    public static event Action<SettingsProfile> ReplaceProfileGlobal;

    protected SettingsProfile StoredProfile { get; set; }
    /// <summary>
    /// Resolves the profile twice through the event, once to keep it and once to let it store its
    /// own items.
    /// </summary>
    public void StoreItems()
    {
      StoredProfile = RecognitionSettings;
      // Stores nothing if no profile resolves.
      RecognitionSettings?.StoreItems();
    }

    /// <summary>
    /// Releases the profile's own stored items before dropping the reference.
    /// </summary>
    public void UnStoreItems()
    {
      StoredProfile?.UnStoreItems();
      StoredProfile = null;
    }

    /// <summary>
    /// StoreItems must run first. Without a stored profile the set keeps its id.
    /// </summary>
    public void UpdateFromStored(RulePasteLogic logic)
    {
      if (StoredProfile == null) { return; }
      switch (logic)
      {
        case RulePasteLogic.NewName:
          AddProfileGlobal(StoredProfile, false);
          // NewName and NewNumberedName repoint this set at the stored profile's id; Overwrite keeps
          // the current id.
          SettingsId = StoredProfile.Id;
          break;
        case RulePasteLogic.NewNumberedName:
          AddProfileGlobal(StoredProfile, true);
          SettingsId = StoredProfile.Id;
          break;
        case RulePasteLogic.Overwrite:
          ReplaceProfileGlobal(StoredProfile);
          break;
        default:
          break;
      }

      // Runs after the switch for every logic value, so the profile updates its own stored items
      // even when the set's id is unchanged.
      StoredProfile.UpdateFromStored(logic);
    }
  }
}
