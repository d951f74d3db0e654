/*
 * Serves as a selection-list locator field whose every interface member is inert: validation
 * reports nothing, the copy-paste store and restore calls do nothing, and it claims no child
 * components or component ids, so only its Id and Name carry data.
 */
using System;
using System.Collections.Generic;
using CECommon;
using CECommon.Interfaces;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public sealed class SelectionListLocatorField : ILocatorField, IValidate, IItemsCopyPaste
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns a new empty list on each call, whatever parentIds holds, null included.
        /// </summary>
        public List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return new List<ValidateResult>();
        }

        public void StoreItems()
        {
        }

        public void UnStoreItems()
        {
        }

        public void UpdateFromStored(RulePasteLogic logic)
        {
        }

        public IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            return Array.Empty<IItemsCopyPaste>();
        }

        public bool HasComponentId(Guid id)
        {
            return false;
        }

        public void ReplaceComponentId(Guid oldId, Guid newId)
        {
        }
    }
}
