/*
 * Fills an about window with the app version, runtime, operating system, process bitness, assembly
 * file time and licensed customer. Clicks open web pages in the browser or open the licenses and
 * disclaimer windows. Closing only hides the window, so the same instance can be shown again with
 * its data already filled in.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Alarmmonitor.Class.Security;

namespace Alarmmonitor.Form.SettingsUI;

public partial class FormAbout
{
    public FormAbout()
    {
        InitializeComponent();
        PopulateAppInfo();
    }

    /// <summary>
    /// A closed WPF window cannot be shown again, so the close is cancelled and the window is
    /// hidden instead, which keeps the instance reusable.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    private void PopulateAppInfo()
    {
        // App-Version
        Assembly asm = Assembly.GetExecutingAssembly();
        VersionText.Text = asm.GetName().Version?.ToString() ?? "";

        // .NET
        RuntimeText.Text = RuntimeInformation.FrameworkDescription;

        // Letztes Update = Änderungsdatum der DLL
        try
        {
            var fi = new FileInfo(asm.Location);
            // This is the time the executing assembly's file was last written, shown day first. If
            // the file info cannot be read, for example because Location is empty, the text falls
            // back to n/a.
            BuildDateText.Text = fi.LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss");
        }
        catch
        {
            BuildDateText.Text = "n/a";
        }
        
        // Application version
        var version = Assembly.GetExecutingAssembly().GetName().Version;

        VersionText.Text = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "v0.0.0";
        
        // .NET-Version + Betriebssystem
        RuntimeText.Text = RuntimeInformation.FrameworkDescription;
        OperatingSystemText.Text = RuntimeInformation.OSDescription;

        // Prozessarchitektur (x86 / x64)
        ProcessBitnessText.Text = Environment.Is64BitProcess
            ? "x64"
            : "x86";

        // Lizenz-Kunde
        var payload = License.Payload;
        // A missing payload or customer becomes Unknown, so the n/a branch below is reached only
        // when a customer is present but blank.
        string customer = payload?.Customer ?? "Unknown";
        CustomerText.Text = string.IsNullOrWhiteSpace(customer)
            ? "n/a"
            : "Licensed to " + customer;

        ProductText.Text = "Copyright 2026 Jordan Sample, AlbeLor";

        LicenseStatusText.Text = "License information";
    }
    
    // ReadMe-Link
    private void ReadMeLink_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is required because Process.Start defaults to false on .NET Core, and a
        // URL cannot be started as an executable; the shell passes it to the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://code.example/alarmmonitor#readme",
            UseShellExecute = true
        });
    }
    
    // Repo-Link
    private void GitHubLink_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://code.example/alarmmonitor",
            UseShellExecute = true
        });
    }

    // Open Licences
    private void OpenLicences_Click(object sender, RoutedEventArgs e)
    {
        // Each click creates a new window, so repeated clicks open several separate copies.
        FormLicenses w = new FormLicenses();
        w.Show();
    }
    
    // Open Disclaimer
    private void OpenDisclaimer_Click(object sender, RoutedEventArgs e)
    {
        FormDisclaimer w = new FormDisclaimer();
        w.Show();
    }
    
    // Support WebSite
    private void SupportSite_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://support.example/alarmmonitor/",
            UseShellExecute = true
        });
    }
    
    // Support PayPal
    private void SupportDonate_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://www.paypal.com/donate/?react=true&business=PAYPAL_BUSINESS_ID_PLACEHOLDER&react=true",
            UseShellExecute = true
        });
    }
    
    // Release Notes
    private void ReleaseNotes_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://support.example/alarmmonitor/releasenotes/",
            UseShellExecute = true
        });
    }
} 
