// Stand-in for the Autoupdater.NET.Official library, which no package registry here serves. It
// offers only the members that EvveVex sets and calls: Start downloads the update file, an XML
// <item><version>...</version><url>...</url></item>, compares that version with the running
// program's and, when it is newer, asks the user and opens the download address in the browser.
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Kept for the caller's setting; the update is opened in the browser, so nothing runs
        /// elevated.
        /// </summary>
        public static bool RunUpdateAsAdmin { get; set; }
        public static bool ShowRemindLaterButton { get; set; }
        public static bool ReportErrors { get; set; }
        public static bool Synchronous { get; set; }
        public static string AppTitle { get; set; } = string.Empty;

        public static void Start(string appCast)
        {
            // The settings are read now, so a later change by the caller does not reach this check.
            var reportErrors = ReportErrors;
            if (Synchronous)
            {
                Check(appCast, reportErrors);
            }
            else
            {
                Task.Run(() => Check(appCast, reportErrors));
            }
        }

        private static void Check(string appCast, bool reportErrors)
        {
            try
            {
                var item = XDocument.Parse(Http.GetStringAsync(appCast).GetAwaiter().GetResult()).Root!;
                var version = Version.Parse(item.Element("version")!.Value.Trim());
                var downloadUrl = item.Element("url")!.Value.Trim();
                var installed = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

                if (version <= installed)
                {
                    if (reportErrors)
                    {
                        MessageBox.Show($"You are using the latest version ({installed}).", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                var answer = MessageBox.Show(
                    $"Version {version} is available; you are using {installed}.\n\nDownload it now?" +
                    (ShowRemindLaterButton ? "\n\nChoose Cancel to be reminded later." : ""),
                    AppTitle,
                    ShowRemindLaterButton ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);
                if (answer == DialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo { FileName = downloadUrl, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                if (reportErrors)
                {
                    MessageBox.Show($"Could not check for updates:\n\n{ex.Message}", AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
