using System;
using System.Collections.Generic;
using System.Linq;
using QsortPCL.Dao;
using QsortPCL.Data;
using QsortPCL.Data.Xml;

namespace QsortPCL.Example
{
    /// <summary>
    /// Reads the first topic of a survey server and sends a result for it.
    /// Arguments: the API address, such as http://127.0.0.1:5080/api, and a user id.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: QsortPCL.Example <api address> <user id>");
                return 2;
            }

            try
            {
                RESTTopicDAO topicDao = new RESTTopicDAO("example", args[0]);
                List<Topic> topics = topicDao.list();
                Console.WriteLine("{0} topics:", topics.Count);
                foreach (Topic t in topics)
                {
                    Console.WriteLine("  {0} [{1}] {2}", t.Id, t.Category, t.Title);
                }

                Topic topic = topicDao.Read(topics[0].Id);
                Console.WriteLine("Topic {0}: {1}", topic.Id, topic.Title);
                foreach (Statement s in topic.Statements)
                {
                    Console.WriteLine("  statement {0}: {1}{2}", s.Id, s.Text, s.Image != null ? " (image " + s.Image.Uri + ")" : "");
                }
                Console.WriteLine("  layout: {0}", topic.Layout == null ? "none" : string.Join(", ", topic.Layout.Columns.Select(c => c.Id + "=" + c.Items)));
                Console.WriteLine("  checksum: {0}", topic.Checksum);

                foreach (MediaElement resource in topicDao.listResource(topic))
                {
                    Console.WriteLine("  resource {0}: {1} bytes, {2:u}", resource.File, resource.Size, resource.LastModified.ToUniversalTime());
                }

                // The statements go into the layout's columns in order; without a layout, all in one.
                XMLResult result = new XMLResult();
                result.Id = Guid.NewGuid();
                result.User.Id = args[1];
                result.TopicId = topic.Id;
                result.TopicFileChecksum = topic.Checksum;
                result.StartTime = DateTime.UtcNow;
                result.EndTime = DateTime.UtcNow;
                int[] columns = topic.Layout != null ? topic.Layout.ToArray() : new[] { topic.Statements.Count };
                int next = 0;
                foreach (int items in columns)
                {
                    result.Results.Add(topic.Statements.Skip(next).Take(items).Select(s => s.Id).ToList());
                    next += items;
                }

                new RESTResultDAO("example", args[0]).Create(result);
                Console.WriteLine("Sent result {0} for user {1}: {2}", result.Id, args[1], string.Join(" | ", result.Results.Select(c => string.Join(",", c))));
                return 0;
            }
            catch (DAOException e)
            {
                Console.WriteLine("The server refused: {0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
        }
    }
}
