/*
 * Drives the multiple-choice test end to end through the control window's own buttons and checks
 * the CSV it writes, the trial label and the score line. Each test makes a new data folder and
 * starts a session on an example or test XML, sometimes a copy edited by Session.Variant. It then
 * presses Trials or Training, points at answers or keeps the pointer away, and waits for the
 * session to end. Rows are read back with the header as row 0, so each row count is one more than
 * the recorded answers, and column 2 holds the choice.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    public class ControlWindowTests : SessionTests
    {
        [Fact]
        public void MultipleChoiceRunsFromTheControlWindowToItsCsv()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/MultipleChoice.xml", data);
            // Start alone leaves both run buttons enabled for this example.
            Assert.True(tcw.buttonTraining.Enabled);
            Assert.True(tcw.buttonTrials.Enabled);

            tcw.buttonTrials.PerformClick();
            // The pointer stays on answer 2 for the whole run, so each trial selects it again.
            Session.PointAt(tcw.myExp, 2);
            Session.WaitFor(() => tcw.labelTrials.Text == "Trial 2 / 3");
            // By the second trial the preview box has received a canvas image.
            Assert.NotNull(tcw.pictureBox1.Image);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal("Choice", rows[0][2]);
            // The header plus three trials make four rows. Only the first trial scores 001, which
            // matches the score of 1 below.
            Assert.Equal(4, rows.Length);
            Assert.Equal(new[] { "C", "001" }, new[] { rows[1][2], rows[1][3] });
            Assert.Equal(new[] { "C", "000" }, new[] { rows[2][2], rows[2][3] });
            Assert.Equal("Score: 1   Timeouts: 0", tcw.labelFigures.Text);
        }

        [Fact]
        public void TrialWithTwoSelectionsGoesOnAfterItsFirst()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("tests/MultipleSelections.xml", data);
            // The XML decides the class, so the cast gives access to its per-trial selection
            // count.
            Exp_MultipleChoice exp = (Exp_MultipleChoice)tcw.myExp;
            tcw.buttonTrials.PerformClick();
            Session.PointAt(exp, 0);
            // Waiting for the first selection before giving the next answer keeps the trial's two
            // selections in order.
            Session.WaitFor(() => exp.ActTrialNumOfSelections == 1);
            Session.Answer(exp, 1, 0);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(3, rows.Length);
            Assert.Equal(new[] { "B", "003" }, new[] { rows[1][2], rows[1][3] });
            // One trial with two selections yields two rows, B and then A.
            Assert.Equal(new[] { "A", "001" }, new[] { rows[2][2], rows[2][3] });
        }

        [Fact]
        public void TrialThatTimesOutAfterOneOfItsSelectionsLeavesTheNextItsOwnQuota()
        {
            string data = Session.NewDataFolder();
            // The first edit writes a copy into the data folder with a timeout of 2. The second
            // edit changes that copy to ask for two selections per trial.
            Session.Variant("tests/MultipleSelections.xml", data, "<TrialTimeout>10<", "<TrialTimeout>2<");
            string xml = Session.Variant(Path.Combine(data, "MultipleSelections.xml"), data, "<SelectionsPerTrial>1<", "<SelectionsPerTrial>2<");
            TestControlWindow tcw = Session.Start(xml, data);
            Exp_MultipleChoice exp = (Exp_MultipleChoice)tcw.myExp;
            tcw.buttonTrials.PerformClick();
            Session.PointAt(exp, 0);
            Session.WaitFor(() => exp.ActTrialNumOfSelections == 1);
            // With one of two selections made, moving the pointer away lets the trial time out. A
            // second start time shows that the next trial has begun.
            Cursor.Position = new System.Drawing.Point(0, 0);
            Session.WaitFor(() => exp.TrialStartTimeList.Count == 2);
            Session.PointAt(exp, 0);
            Session.WaitFor(() => exp.SumVal > 0);
            Session.PointAt(exp, 1);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(3, rows.Length);
            // The timed-out trial leaves a single T row. The next trial, needing its own two
            // selections, records B.
            Assert.Equal(new[] { "T", "B" }, new[] { rows[1][2], rows[2][2] });
        }

        [Fact]
        public void TrainingThenScoreScreenThenRealTrials()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/MultipleChoice.xml", data);
            tcw.buttonTraining.PerformClick();
            Session.Answer(tcw.myExp, 0, 0);
            // Training ends on a results screen with training mode off and the Trials button
            // enabled again.
            Session.WaitFor(() => tcw.myExp.exp_status == Experiment.ExperimentStatus.DisplayTrainingResults && tcw.buttonTrials.Enabled);
            Assert.Equal(1, tcw.myExp.TrialScore);
            Assert.False(tcw.myExp.bTrainingMode);

            // The pointer moves off the answers so that nothing is selected before the real trials
            // begin.
            Cursor.Position = new System.Drawing.Point(0, 0);
            tcw.buttonTrials.PerformClick();
            // The label is already updated when the click returns, before any answer is given.
            Assert.Equal("Trial 1 / 3", tcw.labelTrials.Text);
            Session.Answer(tcw.myExp, 2, 0, 1);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            // One training answer and three real ones give six rows in all, and the score line
            // shows 3.
            Assert.Equal(6, rows.Length);
            Assert.Equal("Score: 3   Timeouts: 0", tcw.labelFigures.Text);
        }

        [Fact]
        public void TrialWithNoSelectionTimesOut()
        {
            string data = Session.NewDataFolder();
            // A timeout of 1 and the pointer parked in the corner make the first trial end with no
            // selection.
            string xml = Session.Variant("examples/MultipleChoice.xml", data, "<TrialTimeout>10<", "<TrialTimeout>1<");
            TestControlWindow tcw = Session.Start(xml, data);
            Cursor.Position = new System.Drawing.Point(0, 0);
            tcw.buttonTrials.PerformClick();
            Session.WaitFor(() => tcw.myExp.ActualTrialNumber == 1);
            Session.PointAt(tcw.myExp, 0);
            Session.WaitFor(() => tcw.myExp.ActualTrialNumber == 2);
            Session.PointAt(tcw.myExp, 1);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            // The timed-out trial is written as T with value 000 and a Timeout note. It counts
            // toward the timeout figure, not the score.
            Assert.Equal(new[] { "T", "000", "Timeout" }, new[] { rows[1][2], rows[1][3], rows[1][4] });
            Assert.Equal(4, rows.Length);
            Assert.Equal("Score: 2   Timeouts: 1", tcw.labelFigures.Text);
        }

        [Fact]
        public void StopEndsTheSessionAndSavesWhatWasCollected()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/MultipleChoice.xml", data);
            tcw.buttonTrials.PerformClick();
            Session.Answer(tcw.myExp, 0);
            Session.WaitFor(() => tcw.myExp.TrialStartTimeList.Count == 2);
            // Stop is pressed while the second trial is running.
            tcw.buttonStop.PerformClick();

            // When the click returns the session is already torn down: Start is enabled again, the
            // stimulus form is hidden, and only the first trial's answer is in the CSV.
            Assert.True(tcw.buttonStart.Enabled);
            Assert.False(tcw.myExpW.Visible);
            string[][] rows = Session.Csv(data);
            Assert.Equal(2, rows.Length);
            Assert.Equal(new[] { "A", "000" }, new[] { rows[1][2], rows[1][3] });
        }
    }
}
