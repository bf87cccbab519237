/*
 * Runs each example from the control window with the pointer and checks what it records. Answers
 * are given by index through the Session helpers. Pixel checks read a copy of the stimulus canvas,
 * and the CSV is read back with its header as row 0. The saccade and smooth pursuit tests pump
 * messages for set amounts so that each pointer move lands at the intended point of a trial.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    /// <summary>
    /// Each example run from the control window with the mouse, to its result.
    /// </summary>
    public class ExampleTests : SessionTests
    {
        [Fact]
        public void VisualSearchRecordsTargetAndConfounder()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/VisualSearch.xml", data);
            tcw.buttonTrials.PerformClick();
            Session.Answer(tcw.myExp, 0, 1);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(3, rows.Length);
            // Answer 0 gives T with 001, and answer 1 gives C with 000.
            Assert.Equal(new[] { "T", "001" }, new[] { rows[1][2], rows[1][3] });
            Assert.Equal(new[] { "C", "000" }, new[] { rows[2][2], rows[2][3] });
        }

        [Fact]
        public void SaccadeRecordsDirectionLatencyAndTrial()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/Saccade.xml", data);
            Exp_Saccade exp = (Exp_Saccade)tcw.myExp;
            // The pointer starts at the screen centre, so each later jump is 300 pixels to the
            // right of it.
            Cursor.Position = new Point(exp.ScreenWidth / 2, exp.ScreenHeight / 2);
            tcw.buttonTrials.PerformClick();

            // After Pump(800) the pointer jumps right. The wait then checks that trial 1 is
            // running and that no threshold crossing time is stored yet.
            Session.Pump(500 + 300);
            Cursor.Position = new Point(exp.ScreenWidth / 2 + 300, exp.ScreenHeight / 2);
            Session.WaitFor(() => exp.ActualTrialNumber == 1 && exp.SaccadeThreshCrossTime == DateTime.MinValue);
            // A jump during the fixation delay is not the answer; the one after the onset is.
            Session.Pump(500 + 300);
            // The pointer returns to the centre and, after a further pump, jumps right again.
            Cursor.Position = new Point(exp.ScreenWidth / 2, exp.ScreenHeight / 2);
            Session.Pump(400 + 300);
            Cursor.Position = new Point(exp.ScreenWidth / 2 + 300, exp.ScreenHeight / 2);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(3, rows.Length);
            // Column 2 holds the trial code, column 3 the latency and column 4 the trial
            // description. Both latencies must lie between 1 and 1000.
            Assert.Equal(new[] { "S", "500-S-R" }, new[] { rows[1][2], rows[1][4] });
            Assert.Equal(new[] { "A", "700-A-L" }, new[] { rows[2][2], rows[2][4] });
            Assert.InRange(int.Parse(rows[1][3]), 1, 1000);
            Assert.InRange(int.Parse(rows[2][3]), 1, 1000);
            Assert.Equal("Score: 2   Timeouts: 0", tcw.labelFigures.Text);
        }

        [Fact]
        public void SmoothPursuitMovesTheTargetAlongItsPathAndEnds()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/SmoothPursuit.xml", data);
            ExperimentMainForm expw = tcw.myExpW;
            tcw.buttonTrials.PerformClick();

            // Waits for the white target to show on row 310. It must start between x 100 and 520
            // and lie further right after Pump(300).
            Session.WaitFor(() => TargetXOnRow(expw, 310) >= 0);
            int first = TargetXOnRow(expw, 310);
            Session.Pump(300);
            int later = TargetXOnRow(expw, 310);
            Assert.InRange(first, 100, 520);
            Assert.True(later > first);

            Session.WaitForEnd(tcw);
            // The pursuit run writes no CSV anywhere under the data folder.
            Assert.Empty(Directory.GetFiles(data, "*.csv", SearchOption.AllDirectories));
        }

        /// <summary>
        /// Left edge of the white target on a row of the stimulus canvas, -1 when it is not there.
        /// </summary>
        public static int TargetXOnRow(ExperimentMainForm expw, int y)
        {
            // The back canvas is copied before the copy is locked, so the scan reads a fresh copy.
            // The lock is released in finally even if the scan throws.
            expw.CopyBackCanvas();
            expw.LockCanvasUserCopy();
            try
            {
                // Returns the first column whose red channel is above 200. For example, a target
                // whose left edge is at column 412 returns 412. Only red is tested, so a bright
                // red pixel also counts.
                for (int x = 0; x < expw.CanvasUserCopy.Width; x++)
                    if (expw.CanvasUserCopy.GetPixel(x, y).R > 200)
                        return x;
                return -1;
            }
            finally
            {
                expw.UnlockCanvasUserCopy();
            }
        }

        [Fact]
        public void CardGamblingRecordsEachCardOfTheChosenDeck()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/CardGambling.xml", data);
            // This example offers no training, so Start leaves Training disabled.
            Assert.False(tcw.buttonTraining.Enabled);
            tcw.buttonTrials.PerformClick();
            Session.PointAt(tcw.myExp, 0);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(5, rows.Length);
            // One selection of deck 0 records four cards, one row each, with the amounts 50, 100,
            // -50 and -150 written in padded form.
            Assert.Equal(new[] { "050", "100", "-050", "-150" }, new[] { rows[1][3], rows[2][3], rows[3][3], rows[4][3] });
            // Every row except the header names deck A.
            Assert.All(rows, r => Assert.Equal(r == rows[0] ? "Choice" : "A", r[2]));
        }

        [Fact]
        public void WisconsinScoresByRuleAndChangesIt()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/Wisconsin.xml", data);
            tcw.buttonTrials.PerformClick();
            // Eight answers give eight rows after the header.
            Session.Answer(tcw.myExp, 1, 3, 4, 2, 3, 1, 3, 4);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(9, rows.Length);
            // The first six answers all score 001 under the colour rule.
            for (int i = 1; i <= 6; i++)
                Assert.Equal("001; Colour", rows[i][3] + "; " + rows[i][4]);
            // After those six, the rule is shape, and answers 3 and 4 score 001 under it.
            Assert.Equal(new[] { "3", "001", "Shape" }, new[] { rows[7][2], rows[7][3], rows[7][4] });
            Assert.Equal(new[] { "4", "001", "Shape" }, new[] { rows[8][2], rows[8][3], rows[8][4] });
        }
    }
}
