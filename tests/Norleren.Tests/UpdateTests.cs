/*
 * Starts a copy of the program under mono and sends it, on standard input, an update message
 * pointing at a file URL of a second copy with extra bytes. It expects the client to exit, the
 * target file to end up holding the new build's bytes, and a program started from the target to be
 * running afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BravaLia
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateMessageHandsOverToTheDownloadedBuildWhichReplacesAndRestartsThisOne()
        {
            string target = Ui.CopyOfProgram();
            // Another build: the same program with other bytes at its end.
            string served = Path.Combine(Path.GetDirectoryName(Ui.CopyOfProgram()), "Norleren.exe");
            File.AppendAllText(served, "another build");
            byte[] newBuild = File.ReadAllBytes(served);

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + target + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            using (Process client = Process.Start(start))
            {
                // A single line on standard input is one web message from the page.
                client.StandardInput.WriteLine("{\"type\":\"update\",\"url\":\"" + new Uri(served).AbsoluteUri + "\"}");
                client.StandardInput.Flush();
                Assert.True(client.WaitForExit(20000));
            }

            // The files are compared repeatedly until the downloaded build has replaced the
            // target.
            Ui.Pump(() => File.ReadAllBytes(target).SequenceEqual(newBuild));
            // Waits for the restarted target to be running, then ends it.
            Ui.Pump(() => Ui.Kill(target));
        }
    }
}
