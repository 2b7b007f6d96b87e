/*
 * Drives MainForm through the WebView2 control defined in this program, which shows each loaded
 * page as plain text. CYVOZA_DATA_DIR points the form at a fresh temp folder, and Page writes
 * files there. Start then builds the form, and Click and Retry act on what it shows. xUnit makes a
 * new instance for each test, so every test gets its own folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CyvoZa.Tests
{
    public class MainFormTests : IDisposable
    {
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private MainForm form;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("CYVOZA_DATA_DIR", dataDir);
        }

        public void Dispose()
        {
            form.Dispose();
            Application.DoEvents();
            // Any non-null value here makes CoreWebView2Environment.CreateAsync throw, so it is
            // cleared before later tests run.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            Directory.Delete(dataDir, true);
        }

        private WebView2 Browser => form.Controls.OfType<WebView2>().Single();
        private Panel ErrorPanel => form.Controls.OfType<Panel>().Single();
        /// <summary>
        /// Show replaces the browser's children with one Label or LinkLabel, and a LinkLabel is a
        /// Label, so Single finds the current page.
        /// </summary>
        private Label ShownPage => Browser.Controls.OfType<Label>().Single();
        private string ErrorText => ErrorPanel.Controls.OfType<Label>().Single().Text;

        private void Page(string name, string html)
        {
            // The start test expects this version at the end of the user agent and index.html
            // served from app.welroro48.local.
            string folder = Path.Combine(dataDir, "App", "1.3.5");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), html);
        }

        private void Start()
        {
            form = new MainForm();
            form.Show();
            Application.DoEvents();
        }

        private void Click(string label)
        {
            LinkLabel page = (LinkLabel)ShownPage;
            // Finds the link whose Start and Length span the given text. Single fails on zero or
            // several matches.
            LinkLabel.Link link = page.Links.Cast<LinkLabel.Link>().Single(l => page.Text.Substring(l.Start, l.Length) == label);
            // OnLinkClicked is protected, so reflection raises LinkClicked without mouse input.
            // The page's handler then passes the anchor attributes to CoreWebView2.Follow.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(page, new object[] { new LinkLabelLinkClickedEventArgs(link) });
        }

        private void Retry()
        {
            // The retry button is the single Button in the single Panel inside the error panel.
            ErrorPanel.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single().PerformClick();
        }

        [Fact]
        public void StartLoadsTheAppPageFromTheDataDir()
        {
            Page("index.html", "<h1>Inicio</h1>");
            Start();

            Assert.Contains("Inicio", ShownPage.Text);
            Assert.False(ErrorPanel.Visible);
            Assert.True(Directory.Exists(Path.Combine(dataDir, "Perfil")));
            Assert.EndsWith(" CyvoZaDesktop/1.3.5", Browser.CoreWebView2.Settings.UserAgent);
            string loaded = null;
            // Reload navigates to the current address again, so the captured Uri is the address
            // loaded at start.
            Browser.CoreWebView2.NavigationStarting += (s, e) => loaded = e.Uri;
            Browser.CoreWebView2.Reload();
            Assert.Equal("https://app.welroro48.local/index.html", loaded);
        }

        [Fact]
        public void MissingInstallShowsItsMessage()
        {
            Start();

            Assert.True(ErrorPanel.Visible);
            Assert.Equal("No fue posible iniciar Welroro 48 Clientes.\nNo se encontraron los archivos de la aplicación.", ErrorText);
        }

        [Fact]
        public void MissingRuntimeShowsItsMessage()
        {
            Page("index.html", "<h1>Inicio</h1>");
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", dataDir);
            Start();

            Assert.True(ErrorPanel.Visible);
            Assert.StartsWith("Este equipo necesita Microsoft Edge WebView2 Runtime.", ErrorText);
        }

        [Fact]
        public void OutsideLinkIsCancelledWhileAnAppLinkLoads()
        {
            Page("index.html", "<a href=\"https://example.com/\">Fuera</a> <a href=\"dos.html\">Dos</a>");
            Page("dos.html", "<h1>Segunda</h1>");
            Start();

            // A cancelled navigation completes with OperationCanceled and skips Show, so the first
            // page stays and the error panel must stay hidden.
            Click("Fuera");
            Assert.Contains("Fuera", ShownPage.Text);
            Assert.False(ErrorPanel.Visible);
            Click("Dos");
            Assert.Contains("Segunda", ShownPage.Text);
        }

        [Fact]
        public void PopUpOpensNothing()
        {
            Page("index.html", "<a href=\"dos.html\" target=\"_blank\">Ventana</a>");
            Page("dos.html", "<h1>Segunda</h1>");
            Start();

            // A target=_blank link raises NewWindowRequested first. The page stays unchanged only
            // if the form marks the request Handled; otherwise dos.html would load.
            Click("Ventana");
            Assert.Contains("Ventana", ShownPage.Text);
        }

        [Fact]
        public void FailedLoadShowsTheErrorUntilALaterLoadSucceeds()
        {
            Page("index.html", "<a href=\"falta.html\">Falta</a>");
            Start();

            // falta.html is absent, so Navigate shows an empty page and completes with IsSuccess
            // false.
            Click("Falta");
            Assert.True(ErrorPanel.Visible);
            Assert.Equal("No se pudo cargar Welroro 48 Clientes. Pulsa Reintentar conexión.", ErrorText);
            Browser.CoreWebView2.Navigate("https://app.welroro48.local/index.html");
            Assert.False(ErrorPanel.Visible);
        }

        [Fact]
        public void RetryStartsAgainOrReloadsThePage()
        {
            // No files exist yet, so start fails. Retry must then start again and load the newly
            // written index.html.
            Start();
            Page("index.html", "<a href=\"falta.html\">Falta</a>");
            Retry();
            Assert.Contains("Falta", ShownPage.Text);
            Assert.False(ErrorPanel.Visible);

            Click("Falta");
            // The app is running this time, so Retry must reload the failed address, which now
            // exists.
            Page("falta.html", "<h1>Ahora</h1>");
            Retry();
            Assert.Contains("Ahora", ShownPage.Text);
            Assert.False(ErrorPanel.Visible);
        }
    }
}
