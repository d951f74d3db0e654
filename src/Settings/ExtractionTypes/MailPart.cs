/*
 * Internal holder for one mail part: its address string, the OCR words it came from, six name-part
 * strings and a part type.
 */
using CECommon;
using CECommon.Structures;
using System.Collections.Generic;

namespace CEActExtraction.Settings.ExtractionTypes;

internal class MailPart
{
	public string MailAddress { get; set; }

	/// <summary>
	/// Starts as an empty list, so callers can add words without checking for null first.
	/// </summary>
	public List<OcrWord> Words { get; set; } = new List<OcrWord>();

	public string NamePart1 { get; set; }

	public string NamePart2 { get; set; }

	public string NamePart3 { get; set; }

	public string NamePart4 { get; set; }

	public string NamePart5 { get; set; }

	public string NamePart6 { get; set; }

	public MailPartTypes MailPartType { get; set; }
}
