/*
 * Pairs an answer Text with the QuestionId of the SurveyQuestion it responds to.
 */
namespace QsortPCL.Data
{
    public class SurveyResponse
    {
        public int QuestionId { get; set; }
        public string Text { get; set; }

        public SurveyResponse()
        {
        }

        public SurveyResponse(int questionId, string text)
        {
            this.QuestionId = questionId;
            this.Text = text;
        }
    }
}
