using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaLia
{
    /// <summary>
    /// Drives the program's windows on the test thread, as Program.Main prepares them.
    /// </summary>
    internal static class Ui
    {
        static Ui()
        {
            EmbeddedRuntime.Initialize();
        }

        // Called by each test class's constructor, before any test method that names a WebView2
        // type is compiled.
        internal static void Start() { }

        /// <summary>
        /// The page's messages, one a line, and a writer that collects what the client posts.
        /// </summary>
        internal static StringWriter PlayPage(params string[] messages)
        {
            Console.SetIn(new StringReader(string.Join("\n", messages)));
            StringWriter posted = new StringWriter();
            Console.SetOut(posted);
            return posted;
        }

        internal static void Pump(Func<bool> until)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Raises a control's protected event method, such as OnMouseDown, as the user's input does.
        /// </summary>
        internal static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// A left-button drag from one client point to another, as the mouse gives it.
        /// </summary>
        internal static void Drag(Control control, Point from, Point to)
        {
            Raise(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            Raise(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
            Raise(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
        }

        internal static void Click(Control root, string buttonText)
        {
            Find<Button>(root, buttonText).PerformClick();
        }

        internal static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && child.Text == text) return (T)child;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The text of a control and of all the controls inside it.
        /// </summary>
        internal static IEnumerable<string> Texts(Control control)
        {
            yield return control.Text;
            foreach (Control child in control.Controls)
                foreach (string text in Texts(child)) yield return text;
        }

        /// <summary>
        /// Runs action on the UI thread once a window of type T is open, e.g. inside a modal loop.
        /// </summary>
        internal static void WhenOpen<T>(Action<T> action) where T : Form
        {
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is T && form.Visible)
                    {
                        timer.Dispose();
                        action((T)form);
                        return;
                    }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Ends the Norleren started from path, as Mono runs it; true when there was one.
        /// </summary>
        internal static bool Kill(string path)
        {
            using (Process pkill = Process.Start("pkill", "-f \"mono[^ ]* " + path + "$\""))
            {
                pkill.WaitForExit();
                return pkill.ExitCode == 0;
            }
        }

        /// <summary>
        /// A new folder holding a copy of the built program, ready to start.
        /// </summary>
        internal static string CopyOfProgram()
        {
            string built = Path.GetDirectoryName(typeof(UpdateBootstrap).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "Norleren.exe", "Norleren.exe.config", "libkernel32stub.so" })
                File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
            return Path.Combine(folder, "Norleren.exe");
        }
    }
}
