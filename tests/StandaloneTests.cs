/*
 * Runs whole sessions without the control window: one through Program.Main with command-line
 * arguments, one checking ExperimentClass on unreadable paths, and one where the test plays the
 * speller over loopback UDP. In that last test, state and selection messages go to ports 9050 and
 * 9052, the program's commands arrive on the test's socket at 9051, and each pause-off is echoed
 * back to 9050. Keys go straight to OnKeyDown. Each test then checks the single CSV in a fresh
 * data folder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    public class StandaloneTests
    {
        [Theory]
        [InlineData("mouse")]
        [InlineData("eyetracker")]
        public void SessionFromTheCommandLineRunsToItsCsvAndCloses(string mode)
        {
            string data = Session.NewDataFolder();
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            // The pointer stays here for the whole run; on a 1920 by 1040 working area that is
            // (1440, 520).
            Cursor.Position = new Point(screen.Width * 75 / 100, screen.Height / 2);

            // The CSV is read as soon as Main returns, so the test relies on Main running the
            // session to its end.
            Program.Main(new[] { "examples/MultipleChoice.xml", data, Path.Combine(data, "logs"), mode, "S01" });

            string[][] rows = Session.Csv(data);
            // A header and one row per trial, three trials; field 2 of each trial row must hold C.
            Assert.Equal(4, rows.Length);
            Assert.All(new[] { rows[1], rows[2], rows[3] }, r => Assert.Equal("C", r[2]));
        }

        [Fact]
        public void ExperimentFileThatCannotBeReadHasNoClass()
        {
            // An empty path and a path to an absent file must both give null rather than throw.
            Assert.Null(Program.ExperimentClass(""));
            Assert.Null(Program.ExperimentClass("examples/none.xml"));
        }

        /// <summary>
        /// The test plays BCI2000: it answers on loopback UDP and presses the keys that the person
        /// presses at the stimulus window.
        /// </summary>
        [Fact]
        public void P300SpellerSessionRecordsTheBciChoiceAndEnds()
        {
            string data = Session.NewDataFolder();
            // The session uses a copy with the first active setting false, so the example itself
            // is left unchanged.
            string xml = Session.Variant("examples/MultipleChoice.xml", data, "<active>true</active>", "<active>false</active>");
            List<string> commands = new List<string>();

            using (UdpClient bci = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9051)))
            using (UdpClient sender = new UdpClient())
            {
                // Without this timeout a missing command would block Receive forever; with it the
                // test fails after five seconds.
                bci.Client.ReceiveTimeout = 5000;
                ExperimentMainForm expw = new ExperimentMainForm();
                Experiment exp = new Exp_MultipleChoice(expw, data, Path.Combine(data, "logs"), "p300");
                exp.SetSubjectID("S01");
                exp.StartExperiment(xml, false, false);
                TransparentLayer tl = new TransparentLayer();
                exp.setTranspLayer(ref tl);
                exp.StartUDPListening();

                Send(sender, "Running 1\n", 9050);
                for (int trial = 0; trial < 3; trial++)
                {
                    // Each trial waits for the space prompt before the speller exchange starts.
                    Session.WaitFor(() => exp.bWaitForSpaceKey);
                    exp.OnKeyDown(expw, new KeyEventArgs(Keys.Space));
                    EchoPauseOff(bci, sender, commands, exp.PauseOff);
                    if (trial == 0)
                    {
                        // A token that is neither a letter of the speller nor a number is dropped,
                        // and the speller goes on.
                        Send(sender, "Selection k\n", 9052);
                        EchoPauseOff(bci, sender, commands, exp.PauseOff);
                    }

                    // The program must wait for the selection check before the test sends Right
                    // and then Return.
                    Send(sender, "Selection c\n", 9052);
                    Session.WaitFor(() => exp.bWaitForSelectionVerify);
                    exp.OnKeyDown(tl, new KeyEventArgs(Keys.Right));
                    exp.OnKeyDown(tl, new KeyEventArgs(Keys.Return));
                }

                // The window must already be disposed after the third trial; the leftover
                // datagrams are read so the last command can be checked.
                Assert.True(expw.IsDisposed);
                while (bci.Available > 0)
                {
                    IPEndPoint from = null;
                    commands.Add(Encoding.ASCII.GetString(bci.Receive(ref from)));
                }
            }

            Assert.Contains(commands, c => c == "PauseApplication 1\n");
            Assert.Equal("Running 0\n", commands[commands.Count - 1]);
            string[][] rows = Session.Csv(data);
            Assert.Equal("Time (ms); Reasoning Time (ms); Selection Time (ms); Choice; Value; BCI Choice; Note", string.Join("; ", rows[0]));
            Assert.Equal(4, rows.Length);
            // Every trial row must record Choice B and BCI Choice C.
            Assert.All(new[] { rows[1], rows[2], rows[3] }, r => Assert.Equal("B; C", r[3] + "; " + r[5]));
            Assert.Equal("001", rows[3][4]);
        }

        /// <summary>
        /// Reads the program's commands up to its pause-off and echoes that, as the speller does.
        /// </summary>
        static void EchoPauseOff(UdpClient bci, UdpClient sender, List<string> commands, string pauseOff)
        {
            string command;
            do
            {
                IPEndPoint from = null;
                // Every command read is kept, including those before the pause-off, for the
                // asserts at the end.
                command = Encoding.ASCII.GetString(bci.Receive(ref from));
                commands.Add(command);
            } while (command != pauseOff);
            Send(sender, command, 9050);
            // Gives the program's window messages 200 ms to handle the echo before the next step.
            Session.Pump(200);
        }

        static void Send(UdpClient sender, string text, int port)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            sender.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
        }
    }
}
