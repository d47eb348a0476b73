/*
 * Covers startup and single-instance behaviour. It checks that MainForm fills itself with a web
 * view that navigates to the configured ServerUrl, and that a second SingleInstanceCoordinator is
 * not primary but can bring back the first one's hidden window. It also checks how
 * UpdateBootstrap.TryApply tells update arguments from other ones, copies itself over a target and
 * starts that target, and reports bad arguments in a titled box.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BravaLia
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            Ui.Start();
        }

        [Fact]
        public void StartOpensTheServerUrlInTheWebView()
        {
            // With no messages, the web view's input ends at once, and its output goes to a fresh
            // writer.
            Ui.PlayPage();
            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.Equal("Norleren", form.Text);
                Control webView = form.Controls[0];
                Assert.Equal(DockStyle.Fill, webView.Dock);
                string serverUrl = ConfigurationManager.AppSettings["ServerUrl"];
                Assert.StartsWith("http://localhost", serverUrl);
                // The web view's Text becomes the address given to Navigate, so pumping until it
                // matches waits for the asynchronous start.
                Ui.Pump(() => webView.Text == serverUrl);
            }
        }

        [Fact]
        public void SecondLaunchRestoresTheHiddenWindow()
        {
            Ui.PlayPage();
            // The primary is created first so that it holds the single-instance handle before the
            // second one asks.
            using (SingleInstanceCoordinator primary = new SingleInstanceCoordinator())
            using (MainForm form = new MainForm())
            {
                Assert.True(primary.IsPrimary);
                form.Show();
                // Listening starts only once the form is shown, and the form is then hidden so
                // that restoring it can be seen.
                primary.StartListening(form);
                form.Hide();
                // Mono's named handles are process-local, so the second launch is another thread.
                bool secondIsPrimary = true;
                Thread second = new Thread(delegate ()
                {
                    using (SingleInstanceCoordinator coordinator = new SingleInstanceCoordinator())
                    {
                        secondIsPrimary = coordinator.IsPrimary;
                        // Asks the primary to show its window. The primary restores it on the UI
                        // thread, which is why events are pumped until the form is visible.
                        coordinator.ActivatePrimary();
                    }
                });
                second.Start();
                second.Join();
                Assert.False(secondIsPrimary);
                Ui.Pump(() => form.Visible);
            }
        }

        [Fact]
        public void UpdateCopiesItselfOverTheTargetAndStartsIt()
        {
            string program = typeof(UpdateBootstrap).Assembly.Location;
            string target = Ui.CopyOfProgram();
            File.WriteAllText(target, "old build");
            int finished;
            // Starting and awaiting a short process gives the id of a process that has already
            // ended, so TryApply has nothing to wait for.
            using (Process process = Process.Start("true"))
            {
                process.WaitForExit();
                finished = process.Id;
            }

            // The arguments are the flag, the id of the process to wait for, and the path to
            // overwrite.
            Assert.True(UpdateBootstrap.TryApply(new[] { "--apply-update", finished.ToString(), target }));

            Assert.Equal(File.ReadAllBytes(program), File.ReadAllBytes(target));
            // Kill succeeds only once pkill finds the started copy, so pumping both waits for the
            // start and ends it.
            Ui.Pump(() => Ui.Kill(target));
        }

        [Fact]
        public void OtherArgumentsAreNotAnUpdate()
        {
            Assert.False(UpdateBootstrap.TryApply(new string[0]));
            // Arguments that lack the target path, or that use another flag, are not treated as an
            // update.
            Assert.False(UpdateBootstrap.TryApply(new[] { "--apply-update", "1" }));
            Assert.False(UpdateBootstrap.TryApply(new[] { "--update", "1", "x.exe" }));
        }

        [Fact]
        public void BadUpdateArgumentsShowTheFailure()
        {
            string shown = null;
            // The timer closes the box from inside its modal loop and records the box's title.
            Ui.WhenOpen<Form>(box => { shown = box.Text; box.Close(); });
            // A non-numeric process id still counts as an update request, so the result is true
            // and the failure is shown instead.
            Assert.True(UpdateBootstrap.TryApply(new[] { "--apply-update", "abc", "x.exe" }));
            Assert.Equal("Norleren 更新", shown);
        }
    }
}
