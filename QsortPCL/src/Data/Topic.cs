/*
 * Declares a topic with settable id, title, description, category, language, consent and disagree
 * messages, layout, rough sort areas and survey questions, and a read-only checksum. Statements
 * have only a getter, so they are added one at a time through AddStatement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QsortPCL.Data
{
    public interface Topic
    {
        String Id
        {
            get;set;
        }

        String Title
        {
            get;set;
        }

        String Description
        {
            get;set;
        }

        String Category
        {
            get;set;
        }

        CultureInfo Language
        {
            get;set;
        }

        String ConsentMessage
        {
            get;set;
        }

        String ConsentDisagreeMessage
        {
            get;set;
        }

        List<Statement> Statements
        {
            get;
        }

        void AddStatement(Statement statement);

        Layout Layout
        {
            get;set;
        }

        List<RoughSortArea> RoughSort
        {
            get;set;
        }

        List<SurveyQuestion> SurveyQuestions
        {
            get;set;
        }

        String Checksum
        {
            get;
        }
    }
}
