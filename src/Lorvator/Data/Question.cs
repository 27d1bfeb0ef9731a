/*
 * Describes a question and turns it to and from an XML element. ToXElement writes the scalar
 * fields and alternate texts as child elements, and FromXElement reads them back by the same
 * element names, so the two must change together. The image, standards and advanced answer are not
 * written; CopyTransitoryState moves them from one Question onto another, which a question read
 * back from XML lacks.
 */
namespace Lorvator.Data
{
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Xml.Linq;
	using Lorvator.Data.Answers;

	public enum QuestionType
	{
		NoQuestion,
		MultipleChoice,
	}

	public enum TextType
	{
		None,
		KeyCloze,
	}

	/// <summary>
	/// The standards a question covers.
	/// </summary>
	public class QuestionStandards
	{
		public List<string> Standards { get; set; } = new List<string>();

		public XDocument ToXDocument()
		{
			// Each standard becomes a Standard element under a Standards root; an empty list gives
			// an empty Standards element.
			return new XDocument(new XElement("Standards", Standards.Select(s => new XElement("Standard", s))));
		}
	}

	public class Question
	{
		public string QuestionID { get; set; }
		public int SlideNumber { get; set; }
		public int InputNumber { get; set; }
		public QuestionType Type { get; set; }
		public int Points { get; set; }
		public int Time { get; set; }
		public TextType AlternateTextType { get; set; }
		public List<string> AlternateText { get; set; } = new List<string>();
		public string DemographicGroup { get; set; }
		public bool IsSpontaneousQuestion { get; set; }
		public int SpontaneousQuestionNumber { get; set; }
		public string Category { get; set; }
		public string Base64ImageString { get; set; }

		// Transitory: left out of the XML, and carried over by CopyTransitoryState
		public Image HighQualityImage { get; set; }
		public QuestionStandards Standards { get; set; } = new QuestionStandards();
		public AdvancedAnswer AdvancedAnswer { get; set; }

		public XElement ToXElement()
		{
			// Enums are written by name, for example Type MultipleChoice as
			// <Type>MultipleChoice</Type>, and bools as true or false, which FromXElement parses
			// back; a null DemographicGroup or Category gives an empty element, read back as an
			// empty string.
			return new XElement("Question",
				new XElement("QuestionID", QuestionID),
				new XElement("SlideNumber", SlideNumber),
				new XElement("InputNumber", InputNumber),
				new XElement("Type", Type),
				new XElement("Points", Points),
				new XElement("Time", Time),
				new XElement("AlternateTextType", AlternateTextType),
				new XElement("AlternateText", AlternateText.Select(t => new XElement("Text", t))),
				new XElement("DemographicGroup", DemographicGroup),
				new XElement("IsSpontaneousQuestion", IsSpontaneousQuestion),
				new XElement("SpontaneousQuestionNumber", SpontaneousQuestionNumber),
				new XElement("Category", Category),
				new XElement("Base64ImageString", Base64ImageString));
		}

		public static Question FromXElement(XElement element)
		{
			// A missing int, bool or enum element makes the conversion or Enum.Parse throw, as
			// does a missing AlternateText element, while a missing string element gives null;
			// alternate texts come back in document order.
			return new Question {
				QuestionID = (string)element.Element("QuestionID"),
				SlideNumber = (int)element.Element("SlideNumber"),
				InputNumber = (int)element.Element("InputNumber"),
				Type = (QuestionType)System.Enum.Parse(typeof(QuestionType), (string)element.Element("Type")),
				Points = (int)element.Element("Points"),
				Time = (int)element.Element("Time"),
				AlternateTextType = (TextType)System.Enum.Parse(typeof(TextType), (string)element.Element("AlternateTextType")),
				AlternateText = element.Element("AlternateText").Elements("Text").Select(t => t.Value).ToList(),
				DemographicGroup = (string)element.Element("DemographicGroup"),
				IsSpontaneousQuestion = (bool)element.Element("IsSpontaneousQuestion"),
				SpontaneousQuestionNumber = (int)element.Element("SpontaneousQuestionNumber"),
				Category = (string)element.Element("Category"),
				Base64ImageString = (string)element.Element("Base64ImageString"),
			};
		}

		/// <summary>
		/// References are copied, not the objects: both questions then share the same image,
		/// standards and advanced answer, and this question's own default standards are dropped.
		/// </summary>
		public void CopyTransitoryState(Question q)
		{
			HighQualityImage = q.HighQualityImage;
			Standards = q.Standards;
			AdvancedAnswer = q.AdvancedAnswer;
		}
	}
}
