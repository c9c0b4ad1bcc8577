/*
 * Launches an external dialer program from the configured path, passing the number as one quoted
 * "call:" argument, and reports the outcome as one of three results. Describe then turns a result,
 * plus the error text from a failed start, into a German status message. Nothing is kept between
 * calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Alarmmonitor.Class.Telephony;

/// <summary>
/// Starts PhonerLite as external dialer for a phone number.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ExternalDialer
{
    public enum Result
    {
        Started,
        NotFound,
        Failed
    }

    /// <summary>
    /// Starts PhonerLite.exe with the normal PhonerLite call argument.
    /// </summary>
    public static Result Dial(string phoneNumber, out string error)
    {
        error = null;

        // A missing executable returns NotFound without trying to start anything, and error stays
        // null.
        if (!File.Exists(Settings.PhonerLitePath))
            return Result.NotFound;

        try
        {
            // With UseShellExecute false, the path is run directly as a program rather than opened
            // through the shell. Any exception from the start is caught below and reported as
            // Failed with its message.
            Process.Start(new ProcessStartInfo
            {
                FileName = Settings.PhonerLitePath,
                Arguments = "\"call:" + phoneNumber + "\"",
                UseShellExecute = false
            });

            return Result.Started;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Any value other than Started or NotFound, Failed included, falls to the default arm. A null
    /// or blank error is replaced with a generic fallback text.
    /// </summary>
    public static string Describe(Result result, string error = null)
    {
        return result switch
        {
            Result.Started => "Starte PhonerLite Lite...",
            Result.NotFound => "PhonerLite Lite wurde nicht gefunden.",
            _ => "PhonerLite Lite konnte nicht gestartet werden: " + (string.IsNullOrWhiteSpace(error) ? "unbekannter Fehler" : error)
        };
    }
}
