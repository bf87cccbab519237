/*
 * Checks the finer rules of single test types through the classes the control window creates.
 * These cover Wisconsin rule changes and counter resets, card gambling timeouts and its lost-all
 * message, answer areas with their own sizes, deck positions given in pixels, and smooth pursuit
 * targets and paths. Some tests call rule methods directly without starting trials. Others press
 * Trials and inspect the canvas through Lit or the ROI list. Session.Variant replaces one literal
 * piece of element text, so each replaced string must match the example file exactly.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    /// <summary>
    /// The test types' rules, each through its class as the control window starts it.
    /// </summary>
    public class RuleTests : SessionTests
    {
        /// <summary>
        /// Pixels of the stimulus canvas in r brighter than grey: the white foreground.
        /// </summary>
        static int Lit(ExperimentMainForm expw, Rectangle r)
        {
            // A pixel counts when its red channel is above 200. For example, a fully white 20 by
            // 20 square gives 400.
            int n = 0;
            expw.CopyBackCanvas();
            expw.LockCanvasUserCopy();
            for (int x = r.Left; x < r.Right; x++)
                for (int y = r.Top; y < r.Bottom; y++)
                    if (expw.CanvasUserCopy.GetPixel(x, y).R > 200)
                        n++;
            expw.UnlockCanvasUserCopy();
            return n;
        }

        [Fact]
        public void WisconsinRulePhases()
        {
            TestControlWindow tcw = Session.Start("examples/Wisconsin.xml", Session.NewDataFolder());
            Exp_Wisconsin exp = (Exp_Wisconsin)tcw.myExp;

            // Under the first rule, colour, a red card on pile 1 is right and on pile 4 is wrong.
            Assert.True(exp.CheckActualRule("circle-red-2.png", 1));
            Assert.Equal(Exp_Wisconsin.Rule.Color, exp.RuleArray[0]);
            Assert.False(exp.CheckActualRule("circle-red-2.png", 4));
            // Because the example does not reset on a wrong answer, the earlier right answer plus
            // these five make six. That sets bChangeRule and counts one finished rule.
            for (int i = 0; i < 5; i++)
                Assert.True(exp.CheckActualRule("star-yellow-4.png", 3));
            Assert.True(exp.bChangeRule);
            Assert.Equal(1, exp.CorrectRulesCounter);

            // Under the new rule, pile 2 is wrong and the card counter reads 0. Pile 1, right by
            // colour, is now also wrong, while pile 3 is right.
            Assert.False(exp.CheckActualRule("cross-red-4.png", 2));
            Assert.Equal(0, exp.CorrectCardsCounter);
            Assert.False(exp.CheckActualRule("cross-red-4.png", 1));
            Assert.True(exp.CheckActualRule("cross-red-4.png", 3));
            // The rules run in the order colour, shape, number.
            Assert.Equal(Exp_Wisconsin.Rule.Shape, exp.RuleArray[1]);
            Assert.Equal(Exp_Wisconsin.Rule.Number, exp.RuleArray[2]);
        }

        [Fact]
        public void WisconsinWrongAnswerRestartsThePhaseCountWhenSetTo()
        {
            string data = Session.NewDataFolder();
            // With the reset turned on, a wrong answer right after a correct one sets the card
            // counter back to 0.
            string xml = Session.Variant("examples/Wisconsin.xml", data, "<ResetCounterOnWrongAnswerReset>false<", "<ResetCounterOnWrongAnswerReset>true<");
            Exp_Wisconsin exp = (Exp_Wisconsin)Session.Start(xml, data).myExp;

            Assert.True(exp.CheckActualRule("circle-red-2.png", 1));
            Assert.False(exp.CheckActualRule("circle-red-2.png", 4));
            Assert.Equal(0, exp.CorrectCardsCounter);
        }

        [Fact]
        public void GamblingSessionWhoseLastTrialTimesOutSavesItsCsv()
        {
            string data = Session.NewDataFolder();
            // A timeout of 1 with the pointer in the corner makes all four trials time out, so the
            // last row is T and the score stays 0.
            string xml = Session.Variant("examples/CardGambling.xml", data, "<TrialTimeout>10<", "<TrialTimeout>1<");
            TestControlWindow tcw = Session.Start(xml, data);
            Cursor.Position = new Point(0, 0);
            tcw.buttonTrials.PerformClick();
            Session.WaitForEnd(tcw);

            string[][] rows = Session.Csv(data);
            Assert.Equal(5, rows.Length);
            Assert.Equal("T", rows[4][2]);
            Assert.Equal("Score: 0   Timeouts: 4", tcw.labelFigures.Text);
        }

        [Fact]
        public void GamblingShowsTheLostAllMessage()
        {
            string data = Session.NewDataFolder();
            // Starting money goes from 2000 to 1000, so picks of deck 1 can reach LostAllMoney.
            string xml = Session.Variant("examples/CardGambling.xml", data, "<DefaultMoney>2000<", "<DefaultMoney>1000<");
            TestControlWindow tcw = Session.Start(xml, data);
            Exp_Gambling exp = (Exp_Gambling)tcw.myExp;
            tcw.buttonTrials.PerformClick();
            Session.PointAt(exp, 1);
            Session.WaitFor(() => exp.CGStatus == Exp_Gambling.CardGamblingStatus.LostAllMoney);
            Session.Pump(200);

            // The message band starts at 10% of the width and 100 pixels below 80% of the height,
            // and is 80% wide and 40 high. For example, a 1000 by 800 screen gives x 100, y 740,
            // size 800 by 40.
            Rectangle message = new Rectangle(exp.ScreenWidth * 10 / 100, exp.ScreenHeight * 80 / 100 + 100, exp.ScreenWidth * 80 / 100, 40);
            Assert.Equal(Exp_Gambling.CardGamblingStatus.LostAllMoney, exp.CGStatus);
            Assert.True(Lit(tcw.myExpW, message) > 0);
            Cursor.Position = new Point(0, 0);
            // With the pointer away, the session goes on to a third trial after the message.
            Session.WaitFor(() => exp.TrialStartTimeList.Count == 3);
        }

        [Fact]
        public void VariableAreaAnswersAreDrawnInTheirAreas()
        {
            TestControlWindow tcw = Session.Start("tests/VariableAreas.xml", Session.NewDataFolder());
            Experiment exp = tcw.myExp;
            tcw.buttonTrials.PerformClick();

            // A 200 by 100 box centred at 30% of the width and half the height must contain lit
            // pixels.
            Assert.True(Lit(tcw.myExpW, new Rectangle(exp.ScreenWidth * 30 / 100 - 100, exp.ScreenHeight / 2 - 50, 200, 100)) > 0);
            Assert.Equal(2, exp.myROIList.myRoiList.Count);
            // The picture file is smaller than its area and is stretched over the whole area.
            RoiListElement picture = exp.myROIList.myRoiList[1];
            // All 400 pixels of the 20 by 20 square, 2 pixels in from the area's corner, must be
            // lit.
            Assert.Equal(20 * 20, Lit(tcw.myExpW, new Rectangle(picture.x0 + 2, picture.y0 + 2, 20, 20)));
        }

        [Fact]
        public void GamblingDeckPlacedInPixelsIsDrawnWhereItIsSelected()
        {
            string data = Session.NewDataFolder();
            // The deck position changes from percentages to pixels, x 200 and y 250. The pointer
            // moves away before Start so that the deck is not picked.
            string xml = Session.Variant("examples/CardGambling.xml", data, "<x>20%</x><y>35%</y>", "<x>200</x><y>250</y>");
            Cursor.Position = new Point(0, 0);
            TestControlWindow tcw = Session.Start(xml, data);
            tcw.buttonTrials.PerformClick();

            RoiListElement deck = tcw.myExp.myROIList.myRoiList[0];
            tcw.myExpW.CopyBackCanvas();
            tcw.myExpW.LockCanvasUserCopy();
            Color centre = tcw.myExpW.CanvasUserCopy.GetPixel(deck.x0 + deck.width / 2, deck.y0 + deck.height / 2);
            tcw.myExpW.UnlockCanvasUserCopy();
            // The centre of the deck's selection area must show the deck colour, RGB 0, 0, 160, so
            // the drawn deck and its hit area coincide.
            Assert.Equal(Color.FromArgb(0, 0, 160).ToArgb(), centre.ToArgb());
        }

        [Fact]
        public void SmoothPursuitImageTargetMoves()
        {
            string data = Session.NewDataFolder();
            // The circle target is replaced by an image file.
            string xml = Session.Variant("examples/SmoothPursuit.xml", data, "<TargetShape>Circle</TargetShape>", "<TargetShape>Image</TargetShape><TargetImage>target.png</TargetImage>");
            TestControlWindow tcw = Session.Start(xml, data);
            tcw.buttonTrials.PerformClick();

            // Waits, with 5 as the second argument, for the image to appear on row 310, then
            // expects it further right after Pump(300).
            Session.WaitFor(() => ExampleTests.TargetXOnRow(tcw.myExpW, 310) >= 0, 5);
            int first = ExampleTests.TargetXOnRow(tcw.myExpW, 310);
            Session.Pump(300);
            Assert.True(ExampleTests.TargetXOnRow(tcw.myExpW, 310) > first);
        }

        [Fact]
        public void SmoothPursuitRealRunStartsOnItsOwnPathAfterTraining()
        {
            TestControlWindow tcw = Session.Start("examples/SmoothPursuit.xml", Session.NewDataFolder());
            Exp_SmoothPursuit exp = (Exp_SmoothPursuit)tcw.myExp;
            tcw.buttonTraining.PerformClick();
            // During training the first path entry is the training one. After Trials it is the
            // line path, starting at x 100.
            Assert.Equal("training", exp.PosSequenceList[0].TrialID);
            Session.WaitFor(() => tcw.buttonTrials.Enabled);

            tcw.buttonTrials.PerformClick();
            Assert.Equal("line", exp.PosSequenceList[0].TrialID);
            Assert.Equal(100, exp.PosSequenceList[0].x);
        }
    }
}
