/*
 * Invoice locator modes, plus an internal set of mail part layouts that combine a name count with
 * whether an address is present.
 */
namespace CEActExtraction.Settings.ExtractionTypes
{
    public enum InvoiceLocatorTypes
    {
        Simple, Advanced
    }

    internal enum MailPartTypes
    {
        Unknown = 0,
        SingleNameOnly = 1,
        DoubleNameOnly = 2,
        MultiNameOnly = 3,
        AddressOnly = 4,
        SingleNameAddress = 5,
        DoubleNameAddress = 6,
        MultiNameAddress = 7,
        DoubleAddress = 8
    }
}
