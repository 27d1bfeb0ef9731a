/*
 * Settings for one presentation, split into session and hardware parts that PresentationSettings
 * creates up front, so a caller can set settings.SessionSettings members at once, as Program does.
 * Unset enums keep their first members, PowerPoint and AutomaticAnonymous.
 */
namespace Lorvator.Data
{
	public enum PresentationType
	{
		PowerPoint,
		// Viewer-only types, with no collaboration
		PPTViewer,
		Keynote,
	}

	public enum ParticipantListType
	{
		AutomaticAnonymous,
		// Participants log in by name
		LoginList,
	}

	public class PresentationSettings
	{
		public SessionSettings SessionSettings { get; set; } = new SessionSettings();

		public HardwareSettings HardwareSettings { get; set; } = new HardwareSettings();
	}

	public class SessionSettings
	{
		public PresentationType PresentationType { get; set; }

		public ParticipantListType ParticipantListType { get; set; }

		public bool AllowChangedAnswers { get; set; }

		public bool UseFeedback { get; set; }
	}

	public class HardwareSettings
	{
		// 0 means the size of the primary screen
		public int CollaborationCanvasWidth { get; set; }

		public int CollaborationCanvasHeight { get; set; }

		public string CollaborationObjectDataFormat { get; set; }
	}

	public class BasePresentation
	{
		public string ActivityName { get; set; }
	}
}
