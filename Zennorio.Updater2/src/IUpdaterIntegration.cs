/*
 * Declares the logging and language hooks a host gives the updater, plus the three outcomes an
 * update run can report.
 */
using System;
using System.Globalization;

namespace Zennorio.Updater2
{
    public interface IUpdaterIntegration
    {
        void LogWarning(string message, Exception exception);
        void LogError(string message, Exception exception);
        CultureInfo CurrentLanguage { get;}
    }


    public enum UpdateResult
    {
        Error,UserCancelled,SetupDownloadedAndStarted
    }
}
