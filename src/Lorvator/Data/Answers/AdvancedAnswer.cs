/*
 * Holds only an answer type as text; Question carries it as transitory state.
 */
namespace Lorvator.Data.Answers
{
	public class AdvancedAnswer
	{
		public string AnswerType { get; set; }
	}
}
