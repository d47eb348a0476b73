/*
 * Starts a single-instance desktop client whose window hosts a web page in WebView2 and adds
 * native features the page asks for. Main first checks whether it was launched as the update
 * helper. Otherwise it takes a per-session named mutex: a second copy only signals a named event
 * and exits, while the first copy extracts the embedded WebView2 assemblies and native loader to a
 * per-user folder and runs the main form. The page drives toast notifications, screen capture and
 * self-update with JSON web messages. An update spans two processes: the running copy downloads
 * the new executable, starts it with its own process id and path, and closes; the new copy waits,
 * copies itself over that path and launches it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BravaLia
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // This runs before the mutex check because the old copy may still hold the mutex while
            // it closes, and the helper would then only signal it. TryApply returns true for every
            // three-argument --apply-update launch, even a failed one, so that process ends here.
            if (UpdateBootstrap.TryApply(args)) return;
            // Disposing at the end of this block releases the mutex, so a later launch can become
            // primary.
            using (SingleInstanceCoordinator singleInstance = new SingleInstanceCoordinator())
            {
                if (!singleInstance.IsPrimary)
                {
                    // Wakes the primary's listener thread, which restores that window; this copy
                    // then exits without a window.
                    singleInstance.ActivatePrimary();
                    return;
                }
                // Must come before RunClient is compiled and called: the DLL directory and resolve
                // handler have to be in place when the WebView2 types are first needed.
                EmbeddedRuntime.Initialize();
                RunClient(singleInstance);
            }
        }

        // Keep the WebView2 COM types behind the runtime-loader setup above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunClient(SingleInstanceCoordinator singleInstance)
        {
            // Make TLS 1.2 explicit before any HTTPS request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (MainForm form = new MainForm())
            {
                // The listener skips a signal until the form's handle exists, so an activation
                // that arrives before Application.Run creates it is dropped.
                singleInstance.StartListening(form);
                try
                {
                    Application.Run(form);
                }
                finally
                {
                    // In finally so the listener thread is stopped even if the message loop
                    // throws.
                    singleInstance.StopListening();
                }
            }
        }
    }

    /// <summary>
    /// Decides which copy is primary with a named mutex taken without waiting, and lets secondary
    /// copies wake the primary through a shared auto-reset event. Dispose must run on the thread
    /// that built the object, because ReleaseMutex only succeeds on the owning thread.
    /// </summary>
    internal sealed class SingleInstanceCoordinator : IDisposable
    {
        private readonly Mutex mutex;
        private readonly EventWaitHandle activationEvent;
        private Thread listenerThread;
        /// <summary>
        /// Volatile because the UI thread writes it and the listener thread reads it.
        /// </summary>
        private volatile bool listening;
        private bool ownsMutex;

        internal SingleInstanceCoordinator()
        {
            // Both names sit in the Local namespace, so they are shared only within the current
            // session. With AutoReset, one Set wakes the waiting listener once.
            activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
            mutex = new Mutex(false, MutexName);
            // A zero timeout tries to take the mutex without blocking. An AbandonedMutexException
            // means the last owner ended without releasing it; this thread still gets ownership,
            // so it counts as primary.
            try { ownsMutex = mutex.WaitOne(0, false); }
            catch (AbandonedMutexException) { ownsMutex = true; }
        }

        internal bool IsPrimary { get { return ownsMutex; } }

        internal void ActivatePrimary()
        {
            activationEvent.Set();
        }

        internal void StartListening(MainForm mainForm)
        {
            // Only the primary listens, and repeated calls start no second thread.
            if (!ownsMutex || listening) return;
            listening = true;
            listenerThread = new Thread(delegate ()
            {
                while (listening)
                {
                    try { activationEvent.WaitOne(); }
                    catch (ObjectDisposedException) { return; }
                    // StopListening clears the flag and then sets the event; this check makes that
                    // wake-up end the thread instead of restoring the window.
                    if (!listening) return;
                    try
                    {
                        // BeginInvoke moves the restore onto the UI thread. The catch covers a
                        // handle destroyed between this check and the call.
                        if (!mainForm.IsDisposed && mainForm.IsHandleCreated)
                            mainForm.BeginInvoke(new Action(mainForm.RestoreFromSecondInstance));
                    }
                    catch (InvalidOperationException) { }
                }
            });
            // A background thread still blocked in WaitOne does not keep the process alive after
            // Main returns.
            listenerThread.IsBackground = true;
            listenerThread.Name = "Norleren single-instance activation";
            listenerThread.Start();
        }

        internal void StopListening()
        {
            if (!listening) return;
            listening = false;
            // Wakes a listener blocked in WaitOne so it sees the cleared flag.
            activationEvent.Set();
            // Waits at most one second, then drops the reference even if the thread is still
            // running.
            if (listenerThread != null && listenerThread.IsAlive) listenerThread.Join(1000);
            listenerThread = null;
        }

        public void Dispose()
        {
            StopListening();
            // ownsMutex is cleared so a repeated Dispose does not release twice.
            if (ownsMutex) { mutex.ReleaseMutex(); ownsMutex = false; }
            mutex.Dispose();
            activationEvent.Dispose();
        }

        private const string MutexName = @"Local\BravaLia.SingleInstance.Mutex";
        private const string ActivationEventName = @"Local\BravaLia.SingleInstance.Activate";
    }

    internal static class UpdateBootstrap
    {
        /// <summary>
        /// Accepts only "--apply-update &lt;pid&gt; &lt;path&gt;", as HandOverToUpdate builds it,
        /// for example --apply-update 4312 "C:\Apps\client.exe". Any other command line returns
        /// false and normal startup continues.
        /// </summary>
        internal static bool TryApply(string[] args)
        {
            if (args == null || args.Length != 3 || args[0] != "--apply-update") return false;
            try
            {
                int parentProcessId;
                if (!int.TryParse(args[1], out parentProcessId) || parentProcessId <= 0)
                    throw new InvalidDataException("更新进程参数无效。");
                // The source is this running executable, the newly downloaded build in its
                // temporary folder.
                string source = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                string target = Path.GetFullPath(args[2]);
                if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新目标不是 EXE 文件。");
                try
                {
                    // Waits up to 60 seconds for the old process to exit and unlock its
                    // executable. GetProcessById throws ArgumentException when that process is
                    // already gone, and copying goes ahead.
                    using (Process parent = Process.GetProcessById(parentProcessId))
                        parent.WaitForExit(60000);
                }
                catch (ArgumentException) { }
                Exception lastError = null;
                // Up to 30 tries, 250 ms apart, about 7.5 seconds in all, because the target can
                // stay locked for a moment after the old process ends. A success clears lastError
                // and leaves the loop.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    try { File.Copy(source, target, true); lastError = null; break; }
                    catch (Exception exception) { lastError = exception; Thread.Sleep(250); }
                }
                // After 30 failures the last copy error goes to the message box below.
                if (lastError != null) throw lastError;
                ProcessStartInfo start = new ProcessStartInfo(target);
                start.UseShellExecute = true;
                start.WorkingDirectory = Path.GetDirectoryName(target);
                // Starts the replaced executable with no arguments, so it goes through normal
                // startup from its own folder.
                Process.Start(start);
            }
            catch (Exception error)
            {
                MessageBox.Show("Norleren 更新失败：\n" + error.Message, "Norleren 更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // True even after a failure, so Main exits instead of running a client from the
            // temporary copy.
            return true;
        }
    }

    internal static class EmbeddedRuntime
    {
        private const string RuntimeVersion = "1.0.4078.44";
        private static string runtimeDirectory;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string pathName);

        /// <summary>
        /// Creates a per-user folder named after RuntimeVersion, so builds with different runtimes
        /// keep separate files.
        /// </summary>
        internal static void Initialize()
        {
            runtimeDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "norleren",
                "Runtime",
                RuntimeVersion);
            Directory.CreateDirectory(runtimeDirectory);
            // The manifest resource names must match exactly; a missing one throws and startup
            // ends.
            ExtractResource("Norleren.Embedded.Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Core.dll");
            ExtractResource("Norleren.Embedded.Microsoft.Web.WebView2.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll");
            ExtractResource("Norleren.Embedded.WebView2Loader.dll", "WebView2Loader.dll");
            // Adds the folder to the native DLL search path so WebView2Loader.dll is found there.
            // A failure throws before any window opens.
            if (!SetDllDirectory(runtimeDirectory))
                throw new InvalidOperationException("Unable to initialize the embedded WebView2 loader.");
            // The handler is only consulted when normal probing cannot find an assembly.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
        }

        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            // Returning null for every other name leaves those loads to fail or resolve as usual.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            string path = Path.Combine(runtimeDirectory, name + ".dll");
            return Assembly.LoadFrom(path);
        }

        private static void ExtractResource(string resourceName, string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            byte[] bytes;
            using (Stream input = assembly.GetManifestResourceStream(resourceName))
            {
                if (input == null) throw new InvalidOperationException("Missing embedded runtime resource: " + resourceName);
                // The buffer is sized from the stream length, and the loop repeats because Read
                // may return fewer bytes than asked. A short stream throws.
                bytes = new byte[input.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = input.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) break;
                    offset += read;
                }
                if (offset != bytes.Length) throw new EndOfStreamException(resourceName);
            }
            string output = Path.Combine(runtimeDirectory, fileName);
            // A dependency may remain locked by an immediately preceding
            // instance. Reusing the versioned file is therefore safer than
            // exclusively recreating it in the startup path.
            if (File.Exists(output))
            {
                // A file that differs is overwritten below, which throws if another process still
                // has it locked.
                if (BytesEqual(File.ReadAllBytes(output), bytes)) return;
            }
            File.WriteAllBytes(output, bytes);
        }

        private static bool BytesEqual(byte[] first, byte[] second)
        {
            // Different lengths decide the result without comparing any bytes.
            if (first.Length != second.Length) return false;
            for (int i = 0; i < first.Length; i++)
                if (first[i] != second[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Native Windows toast-style notification. It deliberately avoids the
    /// WebView2 abstraction.
    /// </summary>
    internal sealed class MessageNotificationWindow : Form
    {
        private readonly Panel surface;
        private readonly Panel accent;
        private readonly Label kindLabel;
        private readonly Label titleLabel;
        private readonly Label bodyLabel;
        private readonly System.Windows.Forms.Timer hideTimer;
        /// <summary>
        /// Set by Present and read by the click handlers, so a click reports the most recently
        /// shown conversation.
        /// </summary>
        private long conversationId;
        internal event Action<long> NotificationClicked;

        internal MessageNotificationWindow(Bitmap brandMark)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Size = new Size(380, 112);
            // The one-pixel padding lets the form's BackColor show as a border around the docked
            // surface; Present recolours it for mentions.
            Padding = new Padding(1);
            BackColor = Color.FromArgb(78, 91, 108);

            surface = new Panel();
            surface.Dock = DockStyle.Fill;
            surface.BackColor = Color.FromArgb(31, 37, 45);
            Controls.Add(surface);

            accent = new Panel();
            accent.Dock = DockStyle.Left;
            accent.Width = 4;
            accent.BackColor = Color.FromArgb(142, 181, 230);
            surface.Controls.Add(accent);

            PictureBox avatar = new PictureBox();
            avatar.Image = brandMark;
            avatar.SizeMode = PictureBoxSizeMode.Zoom;
            avatar.Location = new Point(17, 31);
            avatar.Size = new Size(42, 42);
            surface.Controls.Add(avatar);

            kindLabel = new Label();
            kindLabel.Location = new Point(72, 12);
            kindLabel.Size = new Size(260, 18);
            kindLabel.ForeColor = Color.FromArgb(159, 193, 233);
            kindLabel.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            kindLabel.Text = "新消息";
            surface.Controls.Add(kindLabel);

            titleLabel = new Label();
            titleLabel.Location = new Point(72, 32);
            titleLabel.Size = new Size(270, 23);
            titleLabel.AutoEllipsis = true;
            titleLabel.ForeColor = Color.FromArgb(239, 242, 247);
            titleLabel.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            surface.Controls.Add(titleLabel);

            bodyLabel = new Label();
            bodyLabel.Location = new Point(72, 59);
            bodyLabel.Size = new Size(284, 38);
            bodyLabel.AutoEllipsis = true;
            bodyLabel.ForeColor = Color.FromArgb(174, 183, 194);
            bodyLabel.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            surface.Controls.Add(bodyLabel);

            Button close = new Button();
            close.Text = "×";
            close.Location = new Point(347, 5);
            close.Size = new Size(27, 27);
            close.FlatStyle = FlatStyle.Flat;
            close.FlatAppearance.BorderSize = 0;
            close.BackColor = Color.Transparent;
            close.ForeColor = Color.FromArgb(154, 164, 176);
            close.Font = new Font("Segoe UI", 12f, FontStyle.Regular);
            close.TabStop = false;
            // The close button only hides the window and raises no click event; the window is
            // reused for the next notification.
            close.Click += delegate { Hide(); };
            surface.Controls.Add(close);

            // A click on any of these surfaces opens the conversation; the close button is not
            // bound.
            BindOpen(surface);
            BindOpen(accent);
            BindOpen(avatar);
            BindOpen(kindLabel);
            BindOpen(titleLabel);
            BindOpen(bodyLabel);

            // Its interval is set by Present before every start.
            hideTimer = new System.Windows.Forms.Timer();
            hideTimer.Tick += delegate
            {
                // Stopping makes each presentation hide the window once.
                hideTimer.Stop();
                Hide();
            };
        }

        /// <summary>
        /// Along with the extended styles below, this keeps the notification from taking focus from
        /// the user's current window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE.
                parameters.ExStyle |= 0x00000080 | 0x08000000;
                return parameters;
            }
        }

        private void BindOpen(Control control)
        {
            control.Cursor = Cursors.Hand;
            control.Click += delegate
            {
                Hide();
                // Copies the delegate before the null check, so a handler removed in between is
                // not called through null.
                Action<long> handler = NotificationClicked;
                if (handler != null) handler(conversationId);
            };
        }

        internal void Present(string title, string body, long targetConversationId, bool mentioned, bool mentionAll, Rectangle workingArea)
        {
            conversationId = targetConversationId;
            // mentionAll decides only the label text; colours and timeout follow mentioned. With
            // mentionAll true and mentioned false, the all-members label shows in the normal blue
            // colours for 6 seconds.
            kindLabel.Text = mentionAll ? "全体消息" : mentioned ? "有人 @你" : "新消息";
            kindLabel.ForeColor = mentioned ? Color.FromArgb(240, 168, 184) : Color.FromArgb(159, 193, 233);
            accent.BackColor = mentioned ? Color.FromArgb(225, 154, 170) : Color.FromArgb(142, 181, 230);
            BackColor = mentioned ? Color.FromArgb(118, 88, 102) : Color.FromArgb(78, 91, 108);
            titleLabel.Text = string.IsNullOrWhiteSpace(title) ? "Norleren" : title;
            bodyLabel.Text = string.IsNullOrWhiteSpace(body) ? "收到一条新消息" : body;
            // Bottom-right with a 14-pixel margin: a working area of 1920 by 1040 at the origin
            // gives (1920 - 380 - 14, 1040 - 112 - 14) = (1526, 914).
            Location = new Point(workingArea.Right - Width - 14, workingArea.Bottom - Height - 14);
            // Restarting the timer means a new message while visible gets a full 10 seconds for
            // mentions or 6 seconds otherwise.
            hideTimer.Stop();
            hideTimer.Interval = mentioned ? 10000 : 6000;
            if (!Visible) Show();
            else Invalidate(true);
            hideTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in Controls, so it is disposed here.
            if (disposing) hideTimer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The main window: the chat page in a WebView2 control that fills it, and the native parts
    /// that the page asks for with web messages.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly WebView2 webView;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly MessageNotificationWindow notificationWindow;

        internal MainForm()
        {
            Text = "Norleren";
            Size = new Size(1100, 760);
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            Controls.Add(webView);
            // The form's icon becomes the notification's picture.
            notificationWindow = new MessageNotificationWindow(Icon.ToBitmap());
            notificationWindow.NotificationClicked += OpenConversation;
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // CoreWebView2 is null until this await finishes, so subscribing and navigating must
            // wait for it.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // The start page comes from the ServerUrl application setting.
            webView.CoreWebView2.Navigate(System.Configuration.ConfigurationManager.AppSettings["ServerUrl"]);
        }

        /// <summary>
        /// Called on the UI thread when another copy of the program was started: a minimised or
        /// hidden window comes back in its normal state and is activated.
        /// </summary>
        internal void RestoreFromSecondInstance()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// A missing number or flag in the JSON stays 0 or false in PageMessage, and a null Type
        /// matches no case.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A message of a type not handled here is left alone.
            PageMessage message = serializer.Deserialize<PageMessage>(e.WebMessageAsJson);
            switch (message.Type)
            {
                case "notify":
                    // Uses the working area of the screen that holds most of the main window.
                    notificationWindow.Present(message.Title, message.Body, message.ConversationId, message.Mentioned, message.MentionAll, Screen.FromControl(this).WorkingArea);
                    break;
                case "screenshot":
                    CaptureScreenshot();
                    break;
                case "update":
                    HandOverToUpdate(message.Url);
                    break;
            }
        }

        /// <summary>
        /// The old executable's side of an update: downloads the new build, starts it with
        /// --apply-update and closes, so that UpdateBootstrap can copy it over this executable and
        /// start it again.
        /// </summary>
        private async void HandOverToUpdate(string url)
        {
            // A fresh GUID folder keeps each download apart, while the file name stays fixed.
            string folder = Path.Combine(Path.GetTempPath(), "norleren-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string update = Path.Combine(folder, "Norleren.exe");
            using (WebClient client = new WebClient())
                await client.DownloadFileTaskAsync(new Uri(url), update);
            string executable = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The quoted path keeps spaces inside one argument, matching the three-argument check
            // in TryApply.
            ProcessStartInfo start = new ProcessStartInfo(update, "--apply-update " + Process.GetCurrentProcess().Id + " \"" + executable + "\"");
            start.UseShellExecute = true;
            start.WorkingDirectory = folder;
            Process.Start(start);
            // Closing ends Application.Run; Main then releases the mutex, and the helper's wait
            // for this process id returns.
            Close();
        }

        /// <summary>
        /// Lets the user pick and annotate a region of the whole virtual screen; a region confirmed
        /// with 完成 goes on the clipboard and to the page's message draft as a PNG data URL.
        /// </summary>
        private void CaptureScreenshot()
        {
            // The virtual screen spans all monitors and can start at negative coordinates: with a
            // left monitor at x = -1920 the bounds are (-1920, 0, 3840, 1080), copied to bitmap
            // origin (0, 0).
            Rectangle bounds = SystemInformation.VirtualScreen;
            Bitmap screenImage = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics graphics = Graphics.FromImage(screenImage))
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            // The overlay owns and disposes screenImage. Bitmaps handed to the clipboard are left
            // to it, not disposed here.
            using (ScreenshotEditorOverlay overlay = new ScreenshotEditorOverlay(screenImage, bounds))
            {
                // Bitmaps from the overlay's copy action go straight to the clipboard while the
                // overlay stays open.
                overlay.CopyRequested += Clipboard.SetImage;
                // Cancelling leaves the clipboard and the page untouched.
                if (overlay.ShowDialog(this) != DialogResult.OK) return;
                Bitmap image = overlay.TakeSelectedImage();
                Clipboard.SetImage(image);
                using (MemoryStream png = new MemoryStream())
                {
                    image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    // The serializer turns the anonymous object into
                    // {"type":"screenshot","image":"data:image/png;base64,..."}.
                    PostToPage(new { type = "screenshot", image = "data:image/png;base64," + Convert.ToBase64String(png.ToArray()) });
                }
            }
        }

        private void OpenConversation(long conversationId)
        {
            // The window is brought forward first, then the page is told which conversation to
            // open.
            RestoreFromSecondInstance();
            PostToPage(new { type = "openConversation", conversationId = conversationId });
        }

        private void PostToPage(object message)
        {
            // Needs CoreWebView2, which exists only once the await in OnLoad has finished.
            webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
        }

        protected override void Dispose(bool disposing)
        {
            // The notification window is a separate top-level form outside Controls, so it is
            // disposed explicitly.
            if (disposing) notificationWindow.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A web message from the page; only the fields of its type are set.
    /// </summary>
    internal sealed class PageMessage
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public long ConversationId { get; set; }
        public bool Mentioned { get; set; }
        public bool MentionAll { get; set; }
        public string Url { get; set; }
    }
}
