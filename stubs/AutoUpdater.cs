// Replacement for the Autoupdater.NET.Official package, which is not served here. It has no window:
// Start checks the appcast (<item><version>…</version><url>…</url></item>) on a background thread,
// and when its version is newer than the program's it downloads the file at url into DownloadPath,
// starts it and ends the program. Mandatory is kept; without a window nothing could skip the update
// anyway. A failed check is silent and the program goes on.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static string DownloadPath { get; set; }

        public static bool Mandatory { get; set; }

        public static void Start(string appCastUrl)
        {
            new Thread(() =>
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        XmlDocument appCast = new XmlDocument();
                        appCast.LoadXml(client.DownloadString(appCastUrl));
                        Version version = new Version(appCast.SelectSingleNode("//item/version").InnerText.Trim());
                        if (version <= Assembly.GetEntryAssembly().GetName().Version)
                        {
                            return;
                        }
                        string url = appCast.SelectSingleNode("//item/url").InnerText.Trim();
                        string file = Path.Combine(DownloadPath, Path.GetFileName(new Uri(url).LocalPath));
                        Directory.CreateDirectory(DownloadPath);
                        client.DownloadFile(url, file);
                        Process.Start(file);
                        Environment.Exit(0);
                    }
                }
                catch
                {
                }
            }) { IsBackground = true }.Start();
        }
    }
}
