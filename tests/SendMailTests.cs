/*
 * Runs Mailer.exe under mono as a separate process and checks what it writes back. Each run feeds
 * the program its settings through one current-user registry key and points it at an SMTP server
 * script, started with python3 on a free loopback port. The tests then read the Status and
 * StatusTxt values the program leaves in that key and the .eml files the script saves. Order
 * matters: the key is written, then the script is started and its first output line awaited, then
 * the program runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace Mailer.Tests
{
    // One class, so the tests never share the one registry key at the same time.
    public class SendMailTests
    {
        const string KeyPath = @"Software\Norvarix\MailMsg";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder; the
        /// script saves mails there and the assertions count the .eml files in it.
        /// </summary>
        readonly string mails = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        // Writes the settings as the calling program does, changed by `set` (a null value is left out,
        // a null `set` writes no key), runs Mailer.exe against a fresh stand-in server and returns the key
        // as the program left it.
        RegistryKey Run(Dictionary<string, object> set)
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped so the script can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var values = new Dictionary<string, object> {
                ["Attachment"] = "", ["HtmlTxt"] = "<p>Hello</p>", ["Pass"] = "secret",
                ["Reciver"] = "anna@example.org", ["SenderAddr"] = "office@example.org", ["SenderName"] = "Office",
                ["Smtp"] = "127.0.0.1", ["Subj"] = "Report", ["UserName"] = "office", ["UseSsl"] = "False", ["Port"] = port };
            // Passing false means a missing key is not an error; deleting first keeps values from
            // an earlier run from leaking in.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            if (set != null)
            {
                // Overrides replace the defaults, and a null override drops that value, so
                // ["Port"] = null writes every setting but Port.
                foreach (var v in set) values[v.Key] = v.Value;
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                    foreach (var v in values)
                        if (v.Value != null) key.SetValue(v.Key, v.Value);
            }
            var stub = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/smtp_server.py"));
            using (var server = Start("/usr/bin/python3", $"{stub} {port} {mails} office secret"))
            {
                // Blocks until the script prints its first line, so Mailer.exe starts only after
                // the server has written output.
                server.StandardOutput.ReadLine();
                // The program gets at most 60 seconds; the finally block kills the server even
                // when this assertion fails.
                try { Assert.True(Start("mono", Path.Combine(Bin, "Mailer.exe")).WaitForExit(60000)); }
                finally { server.Kill(); }
            }
            return Registry.CurrentUser.OpenSubKey(KeyPath);
        }

        /// <summary>
        /// UseShellExecute must be false for RedirectStandardOutput, which lets Run read the
        /// script's output.
        /// </summary>
        static Process Start(string file, string args) => Process.Start(new ProcessStartInfo(file, args)
            { UseShellExecute = false, RedirectStandardOutput = true });

        [Fact]
        public void SendsMailWithAttachmentToEveryRecipient()
        {
            var attachment = Path.Combine(mails, "invoice.txt");
            File.WriteAllText(attachment, "total 12");
            var key = Run(new Dictionary<string, object> {
                ["Reciver"] = "anna@example.org;;ben@example.org;", ["Attachment"] = attachment });
            Assert.Equal(0, key.GetValue("Status"));
            Assert.Equal("נשלח בהצלחה", key.GetValue("StatusTxt"));
            Assert.Equal("", key.GetValue("Pass"));
            var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(mails, "*.eml")));
            foreach (var part in new[] { "anna@example.org", "ben@example.org", "Subject: Report", "<p>Hello</p>", "invoice.txt" })
                Assert.Contains(part, mail);
        }

        [Theory]
        [InlineData("Subj", null, 99, "פרמטרים שגויים ברגיסטרי")]
        [InlineData(null, null, 99, "פרמטרים שגויים ברגיסטרי")]
        [InlineData("Reciver", "anna@example.org;nobody@invalid", 57, "טעות בכתובת הנמען : 57")]
        [InlineData("UseSsl", "True", 58, "טעות של שרת הדואר : 58")]
        [InlineData("Smtp", "", 59, "טעות בזמן משלטח הדואר : 59")]
        [InlineData("Attachment", "/nonexistent/invoice.txt", 59, "טעות בזמן משלטח הדואר : 59")]
        [InlineData("Port", null, 59, "טעות בזמן משלטח הדואר : 59")]
        public void ReportsFailureInStatus(string name, string value, int status, string text)
        {
            // A null name writes no key at all; otherwise one default is replaced or, with a null
            // value, left out.
            var key = Run(name == null ? null : new Dictionary<string, object> { [name] = value });
            Assert.Equal(status, key.GetValue("Status"));
            Assert.Equal(text, key.GetValue("StatusTxt"));
            Assert.Empty(Directory.GetFiles(mails, "*.eml"));
        }
    }
}
