/*
 * Runs whole sessions on copies of examples whose picture setting names a file that is not there,
 * while a background answerer closes each message box, then checks that at least one box appeared
 * and that the CSV has the expected line count.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    /// <summary>
    /// A picture that cannot be read shows its error; once the operator has answered it, the
    /// session goes on to its CSV.
    /// </summary>
    public class ErrorTests : SessionTests
    {
        [Theory]
        [InlineData("examples/MultipleChoice.xml", "instructions.png", "missing.png", 4)]
        [InlineData("examples/MultipleChoice.xml", "<img></img><text>Cat", "<img>missing.png</img><text>Cat", 4)]
        [InlineData("examples/CardGambling.xml", "deck.png", "missing.png", 5)]
        public void SessionWithAMissingPictureGoesOnToItsCsv(string example, string from, string to, int rows)
        {
            string data = Session.NewDataFolder();
            string xml = Session.Variant(example, data, from, to);
            using (MessageBoxAnswerer answerer = new MessageBoxAnswerer())
            {
                Cursor.Position = new Point(0, 0);
                TestControlWindow tcw = Session.Start(xml, data);
                tcw.buttonTrials.PerformClick();
                // new int[rows - 1] holds rows − 1 zeros, so each of those trials is answered with
                // its first area; rows 4 gives three answers, plus the header makes four CSV
                // lines.
                Session.Answer(tcw.myExp, new int[rows - 1]);
                Session.WaitForEnd(tcw);
                Assert.True(answerer.Answered > 0);
            }
            Assert.Equal(rows, Session.Csv(data).Length);
        }
    }
}
