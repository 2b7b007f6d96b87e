// Stand-in for the Microsoft.Web.WebView2 control and its Edge runtime, for builds other than Windows
// (the real control crashes under Mono and the runtime can't be had). It holds only the members that
// MainForm calls. It maps hosts to folders, raises the navigation events and shows a loaded page as plain
// text with its <a href> links clickable. It renders no HTML, runs no scripts and reaches no network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        // Each page gets a new label, a LinkLabel only when it has links: Mono's LinkLabel keeps the
        // index of its focused link when its links change, and fails on mouse moves when it has none.
        internal void Show(string html)
        {
            html = Regex.Replace(html, @"<(head|script)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            StringBuilder text = new StringBuilder();
            List<LinkLabel.Link> links = new List<LinkLabel.Link>();
            int last = 0;
            foreach (Match a in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                text.Append(PlainText(html.Substring(last, a.Index - last)));
                string label = PlainText(a.Groups[2].Value);
                links.Add(new LinkLabel.Link(text.Length, label.Length, a.Groups[1].Value));
                text.Append(label);
                last = a.Index + a.Length;
            }
            text.Append(PlainText(html.Substring(last)));
            Label page = links.Count == 0 ? new Label() : new LinkLabel();
            page.Dock = DockStyle.Fill;
            page.BackColor = System.Drawing.Color.White;
            page.UseMnemonic = false;
            page.Text = text.ToString();
            LinkLabel linked = page as LinkLabel;
            if (linked != null)
            {
                linked.Links.Clear();
                links.ForEach(link => linked.Links.Add(link));
                linked.LinkClicked += (sender, e) => CoreWebView2.Follow((string)e.Link.LinkData);
            }
            Controls.Clear();
            Controls.Add(page);
        }

        private static string PlainText(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", ""), @"\s*\n\s*", "\n"));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        // The stand-in is its own runtime: a runtime folder named by the caller or by
        // WEBVIEW2_BROWSER_EXECUTABLE_FOLDER is one it cannot run.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if ((browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER")) != null)
            {
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in the given folder.");
            }
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (" + Environment.OSVersion + ") WebView2Stub";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Uri address;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                // As the runtime does, a cancelled navigation completes unsuccessfully.
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            address = new Uri(uri);
            string folder;
            string file = folders.TryGetValue(address.Host, out folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'))
                : null;
            bool found = file != null && File.Exists(file);
            view.Show(found ? File.ReadAllText(file) : "");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = found });
        }

        public void Reload()
        {
            Navigate(address.AbsoluteUri);
        }

        // A link with target="_blank" asks for a new window first; unless a handler took the request,
        // the stand-in, having no other window, loads it here.
        internal void Follow(string attributes)
        {
            string href = Regex.Match(attributes, @"href\s*=\s*[""']?([^""'\s>]*)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (Regex.IsMatch(attributes, @"target\s*=\s*[""']?_blank", RegexOptions.IgnoreCase))
            {
                CoreWebView2NewWindowRequestedEventArgs request = new CoreWebView2NewWindowRequestedEventArgs();
                NewWindowRequested?.Invoke(this, request);
                if (request.Handled) return;
            }
            Navigate(new Uri(address, WebUtility.HtmlDecode(href)).AbsoluteUri);
        }
    }
}
