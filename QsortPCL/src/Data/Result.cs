/*
 * Declares a result record that ties a user to a topic id and that topic's file checksum, with a
 * language, start, end and submission times, nested integer lists of results and survey responses;
 * every property but User is settable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QsortPCL.Data
{
    public interface Result
    {
        Guid Id
        {
            get;set;
        }

        CultureInfo Language
        {
            get;set;
        }

        User User
        {
            get;
        }

        DateTime StartTime
        {
            get;set;
        }

        DateTime EndTime
        {
            get;set;
        }

        DateTime SubmissionTime
        {
            get;set;
        }

        String TopicId
        {
            get;set;
        }

        String TopicFileChecksum
        {
            get;set;
        }

        List<List<int>> Results
        {
            get;
            set;
        }

        List<SurveyResponse> SurveyResponses
        {
            get;
            set;
        }
    }
}
