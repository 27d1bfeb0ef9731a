/*
 * Pins down two rules with plain unit tests. The message queue numbers each added message upward
 * from one and keeps counting through removals and clears. A question's XML round trip carries
 * only its serialized fields, and CopyTransitoryState then shares the rest from the original by
 * reference.
 */
namespace Lorvator.Collaboration.Tests
{
	using System.Drawing;
	using Lorvator.Data;
	using Lorvator.Data.Answers;
	using Xunit;

	/// <summary>
	/// The rules the server's message queue and current question rest on.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void MessageNumbersStartAtOneAndOnlyGrow()
		{
			MessageQueue queue = new MessageQueue();
			// An empty queue reports 0, so the first Add returns 1.
			Assert.Equal(0, queue.GetLastMessageNumber());
			Assert.Equal(1, queue.Add(new Message { Name = "a" }));
			Assert.Equal(2, queue.Add(new Message { Name = "b" }));
			Assert.Equal(3, queue.Add(new Message { Name = "c" }));

			// Removing 2 leaves 1 and 3, and removing 0, a number never handed out, is expected to
			// do nothing; NextMessage(1) then skips the gap and returns 3.
			queue.RemoveMessage(2);
			queue.RemoveMessage(0);

			Assert.Equal("c", queue.NextMessage(1).Name);
			Assert.Null(queue.NextMessage(3));
			Assert.Equal(3, queue.GetLastMessageNumber());

			// Clear empties the queue and makes the last number read 0, but the counter goes on,
			// so the next Add gets 4 and no number is reused.
			queue.Clear();

			Assert.Equal(0, queue.GetLastMessageNumber());
			Assert.Null(queue.NextMessage(0));
			Assert.Equal(4, queue.Add(new Message { Name = "d" }));
			Assert.Equal("d", queue.GetMessage(4).Name);
		}

		[Fact]
		public void QuestionXmlRoundTripLeavesTheTransitoryStateToCopyTransitoryState()
		{
			Question question = new Question {
				QuestionID = "q9", SlideNumber = 4, InputNumber = 2, Type = QuestionType.MultipleChoice, Points = 10, Time = 30,
				AlternateTextType = TextType.KeyCloze, DemographicGroup = "Age", IsSpontaneousQuestion = true,
				SpontaneousQuestionNumber = 3, Category = "Math", Base64ImageString = "image",
				HighQualityImage = new Bitmap(2, 2), AdvancedAnswer = new AdvancedAnswer { AnswerType = "Numeric" },
			};
			question.AlternateText.Add("key");
			question.Standards.Standards.Add("S1");

			Question copy = Question.FromXElement(question.ToXElement());

			// Equal XML shows that everything ToXElement writes survives, while the null image and
			// empty standards show those two are not written at all.
			Assert.Equal(question.ToXElement().ToString(), copy.ToXElement().ToString());
			Assert.Null(copy.HighQualityImage);
			Assert.Empty(copy.Standards.Standards);

			// CopyTransitoryState is expected to take the image, standards and advanced answer
			// from the original as the same objects, not copies.
			copy.CopyTransitoryState(question);

			Assert.Same(question.HighQualityImage, copy.HighQualityImage);
			Assert.Same(question.Standards, copy.Standards);
			Assert.Same(question.AdvancedAnswer, copy.AdvancedAnswer);
		}
	}
}
