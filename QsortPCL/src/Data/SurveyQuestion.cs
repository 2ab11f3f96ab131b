/*
 * Describes one survey question: an Id, one of four SurveyQuestionType answer kinds, whether an
 * answer is Required, its Text and a list of Options. The full constructor stores the given list
 * reference as it is, and the parameterless one leaves Options null.
 */
using System.Collections.Generic;

namespace QsortPCL.Data
{
    public class SurveyQuestion
    {
        public enum SurveyQuestionType { text, yesno, yestext, selection }
        public int Id { get; set; }
        public SurveyQuestionType Type { get; set; }
        public bool Required { get; set; }
        public string Text { get; set; }
        public List<string> Options { get; set; }

        public SurveyQuestion()
        {
        }

        public SurveyQuestion(int id, SurveyQuestionType type, bool required, string text, List<string> options)
        {
            Id       = id;
            Type     = type;
            Required = required;
            Text     = text;
            Options  = options;
        }
    }
}
