using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace dralaRo.Tests
{
    /// <summary>
    /// Runs sessions as the operator does: the control window's fields and buttons, the pointer
    /// on an answer, and a wait that pumps the window messages that the experiment's timer threads
    /// invoke.
    /// </summary>
    public static class Session
    {
        static Session()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "examples")))
                dir = Path.GetDirectoryName(dir);
            Directory.SetCurrentDirectory(dir);
        }

        public static string NewDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dralaRo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static TestControlWindow Last;

        public static TestControlWindow Start(string xml, string dataFolder, Experiment.InputMode mode = Experiment.InputMode.MouseEmulation)
        {
            TestControlWindow tcw = Last = new TestControlWindow();
            tcw.Show();
            tcw.textBoxExpFile.Text = xml;
            tcw.textBoxSubjectID.Text = "S01";
            tcw.textBoxDataPath.Text = dataFolder;
            tcw.comboBoxInputMode.SelectedIndex = (int)mode;
            tcw.buttonStart.PerformClick();
            return tcw;
        }

        public static void WaitFor(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Pump(int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            WaitFor(() => DateTime.Now > end);
        }

        /// <summary>
        /// A copy of an example with the first place of a setting changed, written where the test's data goes.
        /// </summary>
        public static string Variant(string xml, string dataFolder, string from, string to)
        {
            string copy = Path.Combine(dataFolder, Path.GetFileName(xml));
            string text = File.ReadAllText(xml);
            int at = text.IndexOf(from);
            Assert.True(at >= 0);
            File.WriteAllText(copy, text.Substring(0, at) + to + text.Substring(at + from.Length));
            return copy;
        }

        /// <summary>
        /// Puts the pointer on the centre of area roi of the trial on screen.
        /// </summary>
        public static void PointAt(Experiment exp, int roi)
        {
            WaitFor(() => exp.myROIList.myRoiList.Count > roi);
            RoiListElement r = exp.myROIList.myRoiList[roi];
            Cursor.Position = new Point(r.x0 + r.width / 2, r.y0 + r.height / 2);
        }

        /// <summary>
        /// Answers the trial on screen and the ones after it with the areas rois, each once its
        /// trial has started.
        /// </summary>
        public static void Answer(Experiment exp, params int[] rois)
        {
            int started = exp.TrialStartTimeList.Count;
            for (int i = 0; i < rois.Length; i++)
            {
                WaitFor(() => exp.TrialStartTimeList.Count == started + i);
                PointAt(exp, rois[i]);
            }
        }

        /// <summary>
        /// Waits for the session's end: the CSV is written and the control window is ready again.
        /// </summary>
        public static void WaitForEnd(TestControlWindow tcw, int seconds = 60)
        {
            WaitFor(() => tcw.myExp.exp_status == Experiment.ExperimentStatus.Ending && tcw.buttonStart.Enabled, seconds);
        }

        /// <summary>
        /// The CSV rows split into fields, header first.
        /// </summary>
        public static string[][] Csv(string dataFolder)
        {
            string[] files = Directory.GetFiles(dataFolder, "*.csv", SearchOption.AllDirectories);
            Assert.Single(files);
            return Array.ConvertAll(File.ReadAllLines(files[0]), l => Array.ConvertAll(l.Split(';'), f => f.Trim()));
        }
    }

    /// <summary>
    /// Answers each message box that the program shows while it lives, as the operator does with
    /// its button, and counts them.
    /// </summary>
    public class MessageBoxAnswerer : IDisposable
    {
        public int Answered;
        volatile bool bStop;
        Thread answerer;

        public MessageBoxAnswerer()
        {
            List<Form> seen = new List<Form>();
            answerer = new Thread(() =>
            {
                while (!bStop)
                {
                    Thread.Sleep(50);
                    try
                    {
                        foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>()))
                            if (f.GetType().Name == "MessageBoxForm" && !seen.Contains(f))
                            {
                                f.BeginInvoke(new MethodInvoker(f.Close));
                                seen.Add(f);
                                Answered++;
                            }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            });
            answerer.IsBackground = true;
            answerer.Start();
        }

        public void Dispose()
        {
            bStop = true;
            answerer.Join();
        }
    }

    /// <summary>
    /// Ends what a test left running, so that the next one starts on a quiet screen.
    /// </summary>
    public class SessionTests : IDisposable
    {
        public void Dispose()
        {
            TestControlWindow tcw = Session.Last;
            Session.Last = null;
            if (tcw == null)
                return;
            if (tcw.buttonStop.Enabled)
                tcw.buttonStop.PerformClick();
            tcw.Close();
        }
    }
}
