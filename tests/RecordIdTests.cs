/*
 * Checks that a stored record ID reads back, and that a log with nothing stored reads as -1.
 */
using System.IO;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class RecordIdTests
    {
        [Fact]
        public void WrittenIdIsReadBackAndMissingFileGivesMinusOne()
        {
            // The event_record_id folder under the test root has to exist before the write.
            Directory.CreateDirectory(Path.Combine(TestFiles.Root, "event_record_id"));
            CollectSyslogInfo.WriteEventRecordID("System", 4242);

            Assert.Equal(4242, CollectSyslogInfo.GetEventRecordID("System"));
            Assert.Equal(-1, CollectSyslogInfo.GetEventRecordID("NoSuchLog"));
        }
    }
}
