using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    public class ControlWindowTests
    {
        [Fact]
        public void MultipleChoiceRunsFromTheControlWindowToItsCsv()
        {
            string data = Session.NewDataFolder();
            TestControlWindow tcw = Session.Start("examples/MultipleChoice.xml", data);
            Assert.True(tcw.buttonTraining.Enabled);
            Assert.True(tcw.buttonTrials.Enabled);

            tcw.buttonTrials.PerformClick();
            Session.PointAt(tcw.myExp, 2);
            Session.WaitFor(() => tcw.labelTrials.Text == "Trial 2 / 3");
            Assert.NotNull(tcw.pictureBox1.Image);
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal("Choice", rows[0][2]);
            Assert.Equal(4, rows.Length);
            Assert.Equal(new[] { "C", "001" }, new[] { rows[1][2], rows[1][3] });
            Assert.Equal(new[] { "C", "000" }, new[] { rows[2][2], rows[2][3] });
            Assert.Equal("Score: 1   Timeouts: 0", tcw.labelFigures.Text);
            tcw.Close();
        }
    }
}
