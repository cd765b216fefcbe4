/*
 * Tests ScheduledTaskUtil with a real task, from creation to deletion, and checks its date text
 * under a culture with a non-Gregorian default calendar. It also tests Update.IsValidUpdate,
 * breaking one field at a time of an otherwise valid update.
 */
using System;
using System.Globalization;
using System.Threading;
using Xunit;

namespace MitaLia.Tests
{
    public class ScheduledTaskTests
    {
        [Fact]
        public void InstantTaskIsCreatedStartedSeenRunningAndDeleted()
        {
            const string name = "MitaLia test task";
            // The task runs /bin/sleep with argument 5, so it stays running while IsTaskRunning
            // and the second StartTask check it.
            ScheduledTaskUtil.CreateInstantTask("/bin/sleep", name, "5");
            try
            {
                Assert.True(ScheduledTaskUtil.DoesDORDALIOTaskExist(name));
                Assert.True(ScheduledTaskUtil.StartTask(name));
                Assert.True(ScheduledTaskUtil.IsTaskRunning(name));
                // Starting a task that is already running must return false.
                Assert.False(ScheduledTaskUtil.StartTask(name));
            }
            finally
            {
                // Stop and delete run in finally so a failed assert still removes the task. The
                // check after the block shows the deletion worked.
                ScheduledTaskUtil.StopTask(name);
                ScheduledTaskUtil.DeleteTask(name);
            }
            Assert.False(ScheduledTaskUtil.DoesDORDALIOTaskExist(name));
        }

        [Fact]
        public void TaskDatesAreGregorianAsciiUnderArabicCulture()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                // ar-SA's default calendar is not Gregorian. The text must still be the Gregorian
                // yyyy-MM-ddTHH:mm:ss form and must parse back to the same DateTime.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ar-SA");
                DateTime date = new DateTime(2026, 3, 4, 5, 6, 7);

                string text = ScheduledTaskUtil.getLocalizedDateString(date);

                Assert.Equal("2026-03-04T05:06:07", text);
                Assert.Equal(date, ScheduledTaskUtil.getLocalizedDate(text));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }

    public class UpdateValidationTests
    {
        /// <summary>
        /// Every field IsValidUpdate checks is in an accepted form here. Each theory row then
        /// breaks exactly one of them.
        /// </summary>
        private static Update PlainUpdate()
        {
            return new Update
            {
                SPName = "sp12345",
                ExecutableName = "sp12345.exe",
                Symptom = "Audio driver",
                SoftwareID = "audio",
                SPVersion = "1.2.3",
                UrlResult = "https://127.0.0.1/sp12345.exe",
                SilentInstallString = "sp12345.exe -s -a /s"
            };
        }

        [Fact]
        public void PlainUpdateIsValid()
        {
            Assert.True(Update.IsValidUpdate(PlainUpdate()));
        }

        [Theory]
        [InlineData("SilentInstallString", "sp12345.exe -s & del C:\\x")]
        [InlineData("SilentInstallString", "sp12345.exe -s | other.exe")]
        [InlineData("UrlResult", "ftp://127.0.0.1/sp12345.exe")]
        [InlineData("UrlResultUI", "file:///C:/sp12345.exe")]
        [InlineData("SPName", "sp1;calc")]
        [InlineData("SPVersion", "1.2-b")]
        public void UpdateWithAnUnsafeFieldIsRejected(string field, string value)
        {
            Update update = PlainUpdate();
            // Sets the named string property by reflection, so each row only names the property it
            // breaks.
            typeof(Update).GetProperty(field).SetValue(update, value);

            Assert.False(Update.IsValidUpdate(update));
        }
    }
}
