/*
 * Checks three utilities against what they write: ValueRepository's per-subject value lists,
 * stored in an XML file and read back by a second instance; LogFile's timestamped lines; and
 * reading configuration strings as booleans. Each test works in its own temporary folder, which
 * Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using ElbeDor.Integration;
using Xunit;

namespace ElbeDor.Integration.Tests.Utility
{
    public class UtilityTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder and the
        /// same file names never collide.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void ValueRepositoryKeepsListsAndRemovesValuesPerSubjectFromMissingFile()
        {
            var path = Path.Combine(_dir, "values.xml");
            var repository = new ValueRepository(path);
            Assert.Empty(repository.GetAll("Invoices"));
            repository.Add("Invoices", "1");
            repository.Add("Invoices", "2");
            repository.Add("Orders", "1");
            repository.Remove("Invoices", "1");
            // Removing from a subject that was never added must not throw or change other
            // subjects.
            repository.Remove("Unknown", "1");
            // A second instance on the same path shows that Add and Remove reached the file.
            var reread = new ValueRepository(path);
            Assert.Equal(new[] { "2" }, reread.GetAll("Invoices").ToArray());
            Assert.Equal(new[] { "1" }, reread.GetAll("Orders").ToArray());
        }

        [Fact]
        public void ValueRepositoryLeavesAFileItCannotReadAsItIs()
        {
            var path = Path.Combine(_dir, "values.xml");
            // The XML is unclosed, so the failed Add must leave exactly these characters in place.
            File.WriteAllText(path, "<root><Invoices><value>1</value>");
            Assert.ThrowsAny<System.Xml.XmlException>(() => new ValueRepository(path).Add("Invoices", "2"));
            Assert.Equal("<root><Invoices><value>1</value>", File.ReadAllText(path));
        }

        [Fact]
        public void LogFileAppendsTimestampedLinesAndExceptions()
        {
            var log = new LogFile(Path.Combine(_dir, "log.txt"));
            log.Append("started");
            log.AppendException(new InvalidOperationException("boom"), "in step");
            var lines = File.ReadAllLines(log.FilePath);
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} started$", lines[0]);
            Assert.EndsWith("EXCEPTION in step: boom", lines[1]);
        }

        [Theory]
        [InlineData("Yes", true)]
        [InlineData("TRUE", true)]
        [InlineData("1", true)]
        [InlineData("no", false)]
        public void ConfigurationValueAsBoolean(string value, bool expected)
        {
            // Yes, TRUE and 1 each read as true; no reads as false.
            Assert.Equal(expected, ConfigurationUtil.GetConfigurationValueAsBoolean(value));
        }
    }
}
