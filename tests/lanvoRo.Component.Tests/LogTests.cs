/*
 * These tests cover Log, whose level, error count, file name and run log are static and shared by
 * every instance in the process. For that reason each test sets the file name itself and checks
 * error counts only as a difference.
 */
using System;
using System.IO;
using Xunit;

namespace lanvoRo.Component.Tests
{
    public class LogTests
    {
        private readonly string _Directory = TestFiles.NewDirectory();

        [Fact]
        public void LevelsAreFilteredErrorsCountedAndTheRunCarriedIntoANewFile()
        {
            string first = Path.Combine(this._Directory, "first.log");
            string second = Path.Combine(this._Directory, "second.log");
            // With no file set, the first line goes only to the in-memory run log; the carry-over
            // then writes it into first.
            Log.SetFileName(null);
            Log log = new Log("Test");
            log.Write(Log.Level.INFORMATION, "before a file");
            Log.SetFileName(first, true);
            // ErrorCount covers the whole process, so only the increase from here is checked: the
            // ERROR and CRITICAL lines add 2, and the filtered INFORMATION line adds nothing.
            int errors = Log.ErrorCount;

            Log.LoggingLevel = Log.Level.ERROR;
            log.Write(Log.Level.INFORMATION, "left {0}", "out");
            log.Write(Log.Level.ERROR, "kept {0}", 1);
            log.Write(Log.Level.CRITICAL, new InvalidOperationException("broken"));
            // LoggingLevel is static, so it is restored for the later lines and for other tests.
            Log.LoggingLevel = Log.Level.INFORMATION;
            string firstText = File.ReadAllText(first);
            Log.SetFileName(second, true);
            log.Write(Log.Level.INFORMATION, "after the move");

            Assert.Equal(errors + 2, Log.ErrorCount);
            Assert.Contains("INFORMATION [Test] before a file", firstText);
            Assert.DoesNotContain("left out", firstText);
            Assert.Contains("ERROR [Test] kept 1", firstText);
            Assert.Contains("CRITICAL [Test] System.InvalidOperationException: broken", firstText);
            Assert.Equal(second, Log.FileName);
            // The second carry-over writes the whole run log again, so everything that first holds
            // appears in second.
            Assert.Contains(firstText, File.ReadAllText(second));
            Assert.Contains("INFORMATION [Test] after the move", File.ReadAllText(second));
        }

        [Fact]
        public void TheLogIsMailedThroughTheConfiguredServer()
        {
            string fileName = Path.Combine(this._Directory, "mailed.log");
            Log.SetFileName(fileName);
            new Log("Test").Write(Log.Level.ERROR, "a line to mail");
            // 40 base64 characters encode exactly 30 bytes, so this prefix matches the start of
            // the attachment's encoding whatever follows, even though the file grows after the
            // mail is sent.
            string attached = Convert.ToBase64String(File.ReadAllBytes(fileName)).Substring(0, 40);

            // No server listens yet, so sending fails and EmailLog returns false instead of
            // throwing.
            bool sentWithoutServer = Log.EmailLog("support@localhost", "Test problem report", "Package info: N/A");
            bool sent;
            string received;
            using (LocalServer smtp = new LocalServer(2525, "-m aiosmtpd -n -l 127.0.0.1:2525"))
            {
                sent = Log.EmailLog("support@localhost", "Test problem report", "Package info: N/A");
                new Log("Test").Write(Log.Level.INFORMATION, "the log goes on after the mail");
                // Gives the server time to print the message before its output is read.
                System.Threading.Thread.Sleep(500);
                received = smtp.Output;
            }

            Assert.False(sentWithoutServer);
            Assert.True(sent);
            Assert.Contains("Subject: Test problem report", received);
            Assert.Contains("mailed.log", received);
            Assert.Contains(attached, received);
        }
    }
}
