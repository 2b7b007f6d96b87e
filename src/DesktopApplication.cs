/*
 * Hosts a local web app in a maximized WinForms window through WebView2. Once the form is shown,
 * InitializeBrowserAsync picks a data directory, creates a browser profile there and checks that
 * the app's index.html exists. It then locks down the browser settings, maps a virtual host name
 * to the web root folder and navigates to it. Navigation handlers keep the view on that host, send
 * tel and wa.me links to the shell and block popups. Any failure swaps in an error panel whose
 * retry button reloads the page or repeats the whole initialization.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CyvoZa
{
    public static class DesktopApplication
    {
        /// <summary>
        /// Blocks in the WinForms message loop until MainForm closes, so the calling thread becomes
        /// the UI thread.
        /// </summary>
        public static void Run()
        {
            Application.Run(new MainForm());
        }
    }

    internal sealed class MainForm : Form
    {
        private const string AppHost = "app.welroro48.local";
        /// <summary>
        /// browser and errorPanel both dock Fill on the form, so only the one brought to the front
        /// is seen.
        /// </summary>
        private readonly WebView2 browser;
        private readonly Panel errorPanel;
        private readonly Label errorMessage;

        public MainForm()
        {
            Text = "Welroro 48 Clientes";
            BackColor = Color.FromArgb(6, 17, 31);
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(860, 600);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            browser = new WebView2
            {
                Dock = DockStyle.Fill,
                BackColor = BackColor
            };
            this.Controls.Add(browser);

            errorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackColor,
                Visible = false
            };

            errorMessage = new Label
            {
                Dock = DockStyle.Top,
                Height = 120,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13F),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "No se pudo iniciar Welroro 48 Clientes.\nComprueba tu conexión a internet."
            };

            Button retry = new Button
            {
                Text = "Reintentar conexión",
                Width = 190,
                Height = 42,
                BackColor = Color.FromArgb(255, 122, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10F),
                Anchor = AnchorStyles.None
            };
            retry.FlatAppearance.BorderSize = 0;
            // A non-null CoreWebView2 means initialization already succeeded, so a reload is
            // enough; otherwise setup is repeated, and the event handlers are therefore attached
            // only once.
            retry.Click += async delegate {
                HideError();
                if (browser.CoreWebView2 != null) browser.CoreWebView2.Reload();
                else await InitializeBrowserAsync();
            };

            Panel retryHost = new Panel { Dock = DockStyle.Fill };
            retryHost.Controls.Add(retry);
            // Centers the button horizontally on every resize, keeping it 10 pixels below the
            // panel's top edge.
            retryHost.Resize += delegate {
                retry.Left = (retryHost.ClientSize.Width - retry.Width) / 2;
                retry.Top = 10;
            };

            errorPanel.Controls.Add(retryHost);
            // The label is added after retryHost, so docking gives it the top 120 pixels before
            // the fill panel takes the rest.
            errorPanel.Controls.Add(errorMessage);
            this.Controls.Add(errorPanel);

            // Setup waits for Shown so the window handle exists and the awaited calls resume on
            // the UI thread.
            Shown += async delegate {
                await InitializeBrowserAsync();
            };
        }

        private async Task InitializeBrowserAsync()
        {
            try
            {
                // A non-blank CYVOZA_DATA_DIR overrides the default LocalApplicationData\CyvoZa
                // folder.
                string baseDirectory = Environment.GetEnvironmentVariable("CYVOZA_DATA_DIR");
                if (string.IsNullOrWhiteSpace(baseDirectory))
                {
                    baseDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "CyvoZa");
                }
                string userDataDirectory = Path.Combine(baseDirectory, "Perfil");
                string webRootDirectory = Path.Combine(baseDirectory, "App", "1.3.5");
                Directory.CreateDirectory(userDataDirectory);
                // If the web root is missing, this throws; the general catch below shows the
                // message on the error panel.
                if (!File.Exists(Path.Combine(webRootDirectory, "index.html")))
                {
                    throw new FileNotFoundException("No se encontraron los archivos de la aplicación.");
                }

                // The profile lives under the data directory, so cookies and storage follow
                // CYVOZA_DATA_DIR when it is set.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataDirectory);
                // Binds the control to the environment created with the profile folder;
                // CoreWebView2 stays null if this fails.
                await browser.EnsureCoreWebView2Async(environment);

                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
                // Appends a token to the default user agent instead of replacing it.
                browser.CoreWebView2.Settings.UserAgent += " CyvoZaDesktop/1.3.5";

                browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    AppHost,
                    webRootDirectory,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                browser.CoreWebView2.NavigationStarting += OnNavigationStarting;
                browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                browser.CoreWebView2.Navigate("https://" + AppHost + "/index.html");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowError("Este equipo necesita Microsoft Edge WebView2 Runtime. Instálalo y vuelve a abrir Welroro 48 Clientes.");
            }
            catch (Exception ex)
            {
                ShowError("No fue posible iniciar Welroro 48 Clientes.\n" + ex.Message);
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            Uri uri;
            // A URI that can't be parsed as absolute is left uncancelled.
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out uri))
            {
                return;
            }
            if (uri.Scheme == "about" || string.Equals(uri.Host, AppHost, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            args.Cancel = true;
            if (uri.Scheme == "tel" || uri.Host.Equals("wa.me", StringComparison.OrdinalIgnoreCase))
            {
                // A failed shell launch is ignored, and the navigation stays cancelled.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(args.Uri)
                    {
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess)
            {
                HideError();
                return;
            }
            // A navigation that OnNavigationStarting cancelled leaves the current page in place.
            if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                return;
            }
            // Any other failure covers the page with the error panel until a later navigation
            // succeeds.
            ShowError("No se pudo cargar Welroro 48 Clientes. Pulsa Reintentar conexión.");
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marking the request handled without supplying a new window suppresses it, so links
            // that open new windows do nothing.
            args.Handled = true;
        }

        private void ShowError(string message)
        {
            // Handlers may run off the UI thread; BeginInvoke queues the call there without
            // waiting.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(ShowError), message);
                return;
            }
            errorMessage.Text = message;
            // Both controls dock Fill, so the panel must be brought to the front as well as made
            // visible.
            errorPanel.BringToFront();
            errorPanel.Visible = true;
        }

        private void HideError()
        {
            // Called from the retry click and from a successful navigation, both of which restore
            // the browser view.
            errorPanel.Visible = false;
            browser.BringToFront();
        }
    }
}
