/*
 * Checks that the shared Logging instance filters by level: at Level 1 an info message is dropped
 * while warn and error pass with their "Warn : " and "Error: " prefixes, and at Level 3 even an
 * error is dropped.
 */
using System.IO;
using QsortPCL;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// The shared log writes only what its level lets through.
    /// </summary>
    public class LoggingTests
    {
        [Fact]
        public void Level_DecidesWhichMessagesAreWritten()
        {
            // Logging.Instance is shared by every test, so its writer and level are saved here and
            // put back in the finally block, even when a call throws.
            TextWriter previousWriter = Logging.Instance.Writer;
            int previousLevel = Logging.Instance.Level;
            StringWriter log = new StringWriter();
            try
            {
                Logging.Instance.Writer = log;
                Logging.Instance.Level = 1;
                Logging.Instance.info("info {0}", 1);
                Logging.Instance.warn("warn {0}", 2);
                Logging.Instance.error("error {0}", 3);
                Logging.Instance.Level = 3;
                Logging.Instance.error("error {0}", 4);
            }
            finally
            {
                Logging.Instance.Writer = previousWriter;
                Logging.Instance.Level = previousLevel;
            }

            string text = log.ToString();
            Assert.DoesNotContain("info 1", text);
            Assert.Contains("Warn : warn 2", text);
            Assert.Contains("Error: error 3", text);
            Assert.DoesNotContain("error 4", text);
        }
    }
}
