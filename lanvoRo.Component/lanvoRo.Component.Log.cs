using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;

namespace lanvoRo.Component
{
    /// <summary>
    /// Writes a run's log, one line a message, to one file shared by every source,
    /// and mails that file on request.
    /// </summary>
    public class Log
    {
        #region Enums
        public enum Level
        {
            INFORMATION,
            ERROR,
            CRITICAL
        }
        #endregion
        #region Member Variables
        private static readonly object _Lock = new object();
        private static string _FileName;
        private static Level _LoggingLevel = Level.INFORMATION;
        private static int _ErrorCount = 0;
        private static StringBuilder _RunLog = new StringBuilder();
        private string _Source;
        #endregion
        #region Constructors
        public Log(string source)
        {
            this._Source = source;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the lowest level that is written.
        /// </summary>
        public static Level LoggingLevel
        {
            get { return Log._LoggingLevel; }
            set { Log._LoggingLevel = value; }
        }

        /// <summary>
        /// Gets how many errors, critical ones included, this run has logged.
        /// </summary>
        public static int ErrorCount
        {
            get { return Log._ErrorCount; }
        }

        /// <summary>
        /// Gets the file the log is written to.
        /// </summary>
        public static string FileName
        {
            get { return Log._FileName; }
        }
        #endregion
        #region Static Methods
        public static void SetFileName(string fileName)
        {
            Log.SetFileName(fileName, false);
        }

        /// <summary>
        /// Sets the file the log is written to; with carryOver, what this run has logged so far is written into it first.
        /// </summary>
        public static void SetFileName(string fileName, bool carryOver)
        {
            lock (Log._Lock)
            {
                Log._FileName = fileName;
                if (carryOver && Log._RunLog.Length > 0)
                    File.AppendAllText(fileName, Log._RunLog.ToString());
            }
        }

        /// <summary>
        /// Mails the log file to the given address through the SMTP server of the application's configuration.
        /// </summary>
        /// <returns>true when the mail was sent.</returns>
        public static bool EmailLog(string to, string subject, string body)
        {
            try
            {
                SmtpSection settings = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                using (MailMessage message = new MailMessage(settings.From, to, subject, body))
                {
                    message.Attachments.Add(new Attachment(new MemoryStream(File.ReadAllBytes(Log._FileName)), Path.GetFileName(Log._FileName)));
                    using (SmtpClient client = new SmtpClient())
                    {
                        client.Send(message);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        #region Methods
        public void Write(Level level, string format, params object[] args)
        {
            this.WriteLine(level, string.Format(format, args));
        }

        public void Write(Level level, Exception exception)
        {
            this.WriteLine(level, exception.ToString());
        }

        private void WriteLine(Level level, string message)
        {
            lock (Log._Lock)
            {
                if (level >= Level.ERROR)
                    Log._ErrorCount++;
                if (level < Log._LoggingLevel)
                    return;

                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} [{2}] {3}{4}", DateTime.Now, level, this._Source, message, Environment.NewLine);
                Log._RunLog.Append(line);
                if (Log._FileName != null)
                    File.AppendAllText(Log._FileName, line);
            }
        }
        #endregion
    }
}
