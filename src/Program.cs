/*
 * Hosts one web shop in a WebView2 window, keeping shop-host pages inside it and handing other
 * links to the system. The constructor builds the browser and a hidden offline panel, then Load
 * runs Init. Init creates the WebView2 environment before any navigation; if that fails, it offers
 * the runtime download and closes the window. After that, navigation and new-window events go
 * through IsShop and Open, and NavigationCompleted shows or hides the offline panel, whose retry
 * button loads Home again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

static class Program
{
    const string Home = "https://shop.storefront.example/shop";

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new Shell());
    }

    class Shell : Form
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 web =
            new() { Dock = DockStyle.Fill };
        readonly Panel offline = new() { Dock = DockStyle.Fill, Visible = false, BackColor = Color.White };

        public Shell()
        {
            Text = "AldeLio";
            Width = 1150; Height = 800;
            MinimumSize = new(480, 600);
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var msg = new Label {
                Text = "Can't reach AldeLio.\nPlease check your internet connection.",
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 14)
            };
            var retry = new Button {
                Text = "Try again", Dock = DockStyle.Bottom, Height = 48,
                Font = new Font("Segoe UI", 11)
            };
            // The null-conditional covers a click while CoreWebView2 is still null, before Init
            // finishes or after it fails.
            retry.Click += (_, _) => { offline.Visible = false; web.CoreWebView2?.Navigate(Home); };
            offline.Controls.Add(msg);
            offline.Controls.Add(retry);
            // Both controls fill the form; the panel is added first, so it sits above the browser
            // in z-order and covers the page when visible.
            Controls.Add(offline);
            Controls.Add(web);

            Load += async (_, _) => await Init();
        }

        async Task Init()
        {
            try
            {
                var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeLio");
                // Browser profile data goes under the user's local application data folder rather
                // than the default location.
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: dataDir);
                await web.EnsureCoreWebView2Async(env);
            }
            catch
            {
                if (MessageBox.Show("AldeLio needs the Microsoft WebView2 Runtime (free).\n" +
                    "Open the download page?", "AldeLio", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
                Close();
                return;
            }

            var c = web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            // Appends a token to the existing agent string, so requests still carry the default
            // agent.
            c.Settings.UserAgent += " AldeLioWin/1.0";
            c.DocumentTitleChanged += (_, _) => Text = string.IsNullOrWhiteSpace(c.DocumentTitle) ? "AldeLio" : c.DocumentTitle;

            // target=_blank links (Telegram, contacts) -> open their real app/browser
            c.NewWindowRequested += (_, e) => { e.Handled = true; Open(e.Uri, c); };

            // keep the shop inside; anything else -> system app
            c.NavigationStarting += (_, e) => {
                // Non-shop URIs other than about:, blob: and data: are cancelled and passed to
                // Open with no view, so they can only go to the system.
                if (!IsShop(e.Uri) && !e.Uri.StartsWith("about:") && !e.Uri.StartsWith("blob:") && !e.Uri.StartsWith("data:"))
                { e.Cancel = true; Open(e.Uri, null); }
            };

            c.NavigationCompleted += (_, e) => {
                // An OperationCanceled failure, such as a navigation the handler above cancelled,
                // leaves the panel hidden.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    offline.Visible = true;
                else offline.Visible = false;
            };

            c.Navigate(Home);
        }

        /// <summary>
        /// For example, a.storefront.example matches by suffix, while evilstorefront.example fails
        /// because the suffix needs the leading dot; unparseable or relative strings return false.
        /// </summary>
        static bool IsShop(string uri) =>
            Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
            (u.Host == "shop.storefront.example" || u.Host.EndsWith(".storefront.example"));

        static void Open(string uri, CoreWebView2 c)
        {
            // With a null view, a shop URI is dropped.
            if (IsShop(uri)) { c?.Navigate(uri); return; }
            try {
                // The "http" prefix also matches https; other schemes are ignored, and launch
                // failures are swallowed.
                if (uri.StartsWith("http") || uri.StartsWith("tg:") || uri.StartsWith("mailto:") || uri.StartsWith("viber:"))
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            } catch { }
        }
    }
}
