/*
 * Runs the multiple-choice example with eye tracker and touch input instead of the mouse. The eye
 * tracker test runs with calibration both done and skipped. Besides the CSV, it checks that
 * exactly one EDF file arrives in the data folder and that the file contains trial and
 * interest-area messages.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace dralaRo.Tests
{
    public class InputTests : SessionTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EyeTrackerGazeSelectsAndTheDataFileArrives(bool skipCalibration)
        {
            string data = Session.NewDataFolder();
            string xml = Session.Variant("examples/MultipleChoice.xml", data, "<SkipETCalibration>false<", "<SkipETCalibration>" + skipCalibration.ToString().ToLower() + "<");
            TestControlWindow tcw = Session.Start(xml, data, Experiment.InputMode.Eyetracker);
            Assert.True(tcw.myExp.bEyelinkConnected);
            tcw.buttonTrials.PerformClick();
            Session.Answer(tcw.myExp, 2, 0, 1);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(4, rows.Length);
            Assert.Equal("Score: 3   Timeouts: 0", tcw.labelFigures.Text);
            string[] edf = Directory.GetFiles(data, "*.edf", SearchOption.AllDirectories);
            Assert.Single(edf);
            string record = File.ReadAllText(edf[0]);
            Assert.Contains(" TRIALID 2", record);
            Assert.Contains(" !V IAREA RECTANGLE 3 ", record);
        }

        [Fact]
        public void TouchSelectsOnlyWhileTheScreenIsPressed()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/MultipleChoice.xml", data, Experiment.InputMode.Touch);
            tcw.buttonTrials.PerformClick();
            Session.PointAt(tcw.myExp, 2);
            Session.Pump(1000);
            // Resting on an answer without pressing selects nothing.
            Assert.Empty(tcw.myExp.myResultList);

            // xdotool holds button 1 down for the rest of the run. The release is in finally, so a
            // failed wait never leaves the button held.
            Process.Start("xdotool", "mousedown 1").WaitForExit();
            try
            {
                Session.WaitForEnd(tcw);
            }
            finally
            {
                Process.Start("xdotool", "mouseup 1").WaitForExit();
            }

            string[][] rows = Session.Csv(data);
            Assert.Equal(4, rows.Length);
            // While the screen is pressed on answer 2, all three trials record C.
            Assert.All(new[] { rows[1], rows[2], rows[3] }, r => Assert.Equal("C", r[2]));
        }
    }
}
