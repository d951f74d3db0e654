/*
 * Serializable result holder with settable slots for a mail address and six name parts, each an
 * IAlternative; it holds values only and has no logic.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Net.Mail;

namespace CEActExtraction.Settings.ExtractionTypes;

[Serializable]
public class MailHeaderLocatorResult : IMailHeaderLocatorResult
{
	public IAlternative MailAddress { get; set; }

	public IAlternative NamePart1 { get; set; }

	public IAlternative NamePart2 { get; set; }

	public IAlternative NamePart3 { get; set; }

	public IAlternative NamePart4 { get; set; }

	public IAlternative NamePart5 { get; set; }

	public IAlternative NamePart6 { get; set; }
}
