/*
 * Holds a locator field that carries just an Id and a Name. It joins validation and copy-paste
 * through its interfaces, yet Validate always returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon;
using CECommon.Interfaces;

namespace CEActExtraction.Settings
{
    [Serializable]
    public class FunctionFileLocatorField : ILocatorField, IValidate, IItemsCopyPaste
    {
        public FunctionFileLocatorField()
        { }

        public Guid Id { get; set; }
        public string Name { get; set; }


        public List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> lstValidateResult = new List<ValidateResult>();
            return lstValidateResult;
        }

        internal BaseLocator StoredLocator { get; set; }
        /// <summary>
        /// Store, unstore and update are empty, so a paste brings no linked items along for this
        /// field.
        /// </summary>
        public void StoreItems()
        {
        }

        public void UnStoreItems()
        {
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }
    }
}
