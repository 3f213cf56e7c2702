namespace Zennorio.ErrorReport
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// One error report: the exception, the exception details and the e-mail that the user gave,
    /// saved as a text file.
    /// </summary>
    public class ErrorReportBuilder
    {
        private readonly Exception exception;
        private readonly string email;
        private readonly string exceptionDetails;
        private readonly DateTime createdUtc = DateTime.UtcNow;

        public ErrorReportBuilder(Exception exception, string email, string exceptionDetails)
        {
            this.exception = exception;
            this.email = email;
            this.exceptionDetails = exceptionDetails;
            // The creation time comes first, so names sort from the oldest report to the newest.
            ExpectedFileName = string.Format(CultureInfo.InvariantCulture, "ErrorReport_{0:yyyyMMdd_HHmmss_fffffff}_{1:N}.txt", createdUtc, Guid.NewGuid());
        }

        public string ExpectedFileName { get; }

        public void SaveToFile(string filePath)
        {
            var text = new StringBuilder()
                .AppendLine("Created (UTC): " + createdUtc.ToString("o", CultureInfo.InvariantCulture))
                .AppendLine("Email: " + email)
                .AppendLine("Exception: " + exception)
                .AppendLine("Details:")
                .AppendLine(exceptionDetails);
            File.WriteAllText(filePath, text.ToString(), Encoding.UTF8);
        }
    }
}
