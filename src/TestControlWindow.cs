/*
 * Runs the operator's side of a session. Start reads the experiment type from the chosen XML file,
 * builds a new stimulus form and experiment for it, and hands over the input mode, subject and a
 * dated data folder before StartExperiment. Training and Trials stay disabled until
 * PromptToStartTrials turns them on. The two update methods rewrite the trial and score labels.
 * ExperimentCompleted, called directly or through ExperimentStopped, ends the experiment, closes
 * its form and returns the buttons to the Start-only state the designer sets.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace dralaRo
{
    /// <summary>
    /// Operator's window and the program's main window. It starts a session on a new stimulus
    /// form, lets the operator start the training or the real trials and stop early, and shows a
    /// preview of the stimulus canvas with the trial number, the score and the timeouts.
    /// </summary>
    public class TestControlWindow : Form
    {
        private IContainer components = null;

        /// <summary>
        /// The constructor hands this same logger to the eye tracker, and it lasts as long as the
        /// window.
        /// </summary>
        public Logger myLog = new Logger("-.log", "logs");
        public EyeTracker myET;

        public Experiment myExp;
        public ExperimentMainForm myExpW;

        public PictureBox pictureBox1;
        public TextBox textBoxExpFile;
        public TextBox textBoxSubjectID;
        public TextBox textBoxDataPath;
        public ComboBox comboBoxInputMode;
        public CheckBox checkBoxSounds;
        public CheckBox checkBoxCountdown;
        public Button buttonStart;
        public Button buttonTraining;
        public Button buttonTrials;
        public Button buttonStop;
        public Label labelTrials;
        public Label labelFigures;
        private Label labelExpFile;
        private Label labelSubjectID;
        private Label labelDataPath;
        private Label labelInputMode;

        public TestControlWindow()
        {
            InitializeComponent();

            myET = new EyeTracker(myLog);
            // The selected index is later cast straight to Experiment.InputMode, so the list items
            // must stay in that enum's order. Index 0 is the first item, mouse emulation.
            comboBoxInputMode.SelectedIndex = 0;
        }

        /// <summary>
        /// The class comes from the XML's Type; SetDataPath gets the per-day folder, made as the
        /// standalone start makes it.
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {
            Type ExpClass = Program.ExperimentClass(textBoxExpFile.Text);
            if (ExpClass == null)
            {
                MessageBox.Show("Unknown experiment type in " + textBoxExpFile.Text);
                return;
            }

            // Start stays off for the whole session and Stop comes on. Training and Trials stay
            // off until PromptToStartTrials enables them.
            buttonStart.Enabled = false;
            buttonStop.Enabled = true;

            myExpW = new ExperimentMainForm();
            // A new form and experiment are built on every Start, so each session gets its own
            // objects. The experiment type needs a constructor that takes this window and the
            // form.
            myExp = (Experiment)Activator.CreateInstance(ExpClass, this, myExpW);

            // Builds a folder inside the data folder named by year, a dash, then month and day,
            // with a trailing separator. CreateDirectory does nothing when the folder already
            // exists, so sessions on the same day share it.
            string sDataPath = textBoxDataPath.Text + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy-MMdd") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(sDataPath);

            myExp.SetInputMode((Experiment.InputMode)comboBoxInputMode.SelectedIndex);
            myExp.SetSubjectID(textBoxSubjectID.Text);
            myExp.SetDataPath(sDataPath);
            myExp.StartExperiment(textBoxExpFile.Text, checkBoxSounds.Checked, checkBoxCountdown.Checked);
        }

        private void buttonTraining_Click(object sender, EventArgs e)
        {
            // Both buttons go off so that no second run can be started while this one is going on.
            buttonTraining.Enabled = false;
            buttonTrials.Enabled = false;
            myExp.StartTrials(true);
        }

        private void buttonTrials_Click(object sender, EventArgs e)
        {
            buttonTraining.Enabled = false;
            buttonTrials.Enabled = false;
            myExp.StartTrials(false);
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            myExp.StopExperiment();
        }

        public void PromptToStartTrials(bool trainingAvailable)
        {
            // Trials is always offered; Training is offered only when the flag is true.
            buttonTraining.Enabled = trainingAvailable;
            buttonTrials.Enabled = true;
        }

        public void updateTrialsNumbers(int current, int total)
        {
            // For example, current 2 and total 3 give "Trial 2 / 3", the exact text the tests wait
            // for.
            labelTrials.Text = "Trial " + current.ToString() + " / " + total.ToString();
        }

        public void updateTrialFigures(int score, int timeouts)
        {
            // Three spaces separate the two figures, and the tests compare this text exactly.
            labelFigures.Text = "Score: " + score.ToString() + "   Timeouts: " + timeouts.ToString();
        }

        public void ExperimentCompleted()
        {
            // The experiment ends before its form closes. The buttons then return to their
            // starting state, so Start can begin a new session.
            myExp.EndOfExperiment();
            myExpW.Close();

            buttonTraining.Enabled = false;
            buttonTrials.Enabled = false;
            buttonStop.Enabled = false;
            buttonStart.Enabled = true;
        }

        public void ExperimentStopped()
        {
            // Stopping early uses the same teardown as a normal end.
            ExperimentCompleted();
        }

        #region Windows Form Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.textBoxExpFile = new System.Windows.Forms.TextBox();
            this.textBoxSubjectID = new System.Windows.Forms.TextBox();
            this.textBoxDataPath = new System.Windows.Forms.TextBox();
            this.comboBoxInputMode = new System.Windows.Forms.ComboBox();
            this.checkBoxSounds = new System.Windows.Forms.CheckBox();
            this.checkBoxCountdown = new System.Windows.Forms.CheckBox();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonTraining = new System.Windows.Forms.Button();
            this.buttonTrials = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.labelTrials = new System.Windows.Forms.Label();
            this.labelFigures = new System.Windows.Forms.Label();
            this.labelExpFile = new System.Windows.Forms.Label();
            this.labelSubjectID = new System.Windows.Forms.Label();
            this.labelDataPath = new System.Windows.Forms.Label();
            this.labelInputMode = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // labelExpFile
            // 
            this.labelExpFile.Location = new System.Drawing.Point(12, 15);
            this.labelExpFile.Name = "labelExpFile";
            this.labelExpFile.Size = new System.Drawing.Size(90, 20);
            this.labelExpFile.Text = "Experiment file";
            // 
            // textBoxExpFile
            // 
            this.textBoxExpFile.Location = new System.Drawing.Point(105, 12);
            this.textBoxExpFile.Name = "textBoxExpFile";
            this.textBoxExpFile.Size = new System.Drawing.Size(200, 20);
            this.textBoxExpFile.TabIndex = 0;
            // 
            // labelSubjectID
            // 
            this.labelSubjectID.Location = new System.Drawing.Point(12, 41);
            this.labelSubjectID.Name = "labelSubjectID";
            this.labelSubjectID.Size = new System.Drawing.Size(90, 20);
            this.labelSubjectID.Text = "Subject ID";
            // 
            // textBoxSubjectID
            // 
            this.textBoxSubjectID.Location = new System.Drawing.Point(105, 38);
            this.textBoxSubjectID.Name = "textBoxSubjectID";
            this.textBoxSubjectID.Size = new System.Drawing.Size(200, 20);
            this.textBoxSubjectID.TabIndex = 1;
            // 
            // labelDataPath
            // 
            this.labelDataPath.Location = new System.Drawing.Point(12, 67);
            this.labelDataPath.Name = "labelDataPath";
            this.labelDataPath.Size = new System.Drawing.Size(90, 20);
            this.labelDataPath.Text = "Data folder";
            // 
            // textBoxDataPath
            // 
            this.textBoxDataPath.Location = new System.Drawing.Point(105, 64);
            this.textBoxDataPath.Name = "textBoxDataPath";
            this.textBoxDataPath.Size = new System.Drawing.Size(200, 20);
            this.textBoxDataPath.TabIndex = 2;
            this.textBoxDataPath.Text = "data";
            // 
            // labelInputMode
            // 
            this.labelInputMode.Location = new System.Drawing.Point(12, 93);
            this.labelInputMode.Name = "labelInputMode";
            this.labelInputMode.Size = new System.Drawing.Size(90, 20);
            this.labelInputMode.Text = "Input mode";
            // 
            // comboBoxInputMode
            // 
            this.comboBoxInputMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxInputMode.Items.AddRange(new object[] {
            "Mouse emulation",
            "Touch",
            "Eye tracker"});
            this.comboBoxInputMode.Location = new System.Drawing.Point(105, 90);
            this.comboBoxInputMode.Name = "comboBoxInputMode";
            this.comboBoxInputMode.Size = new System.Drawing.Size(200, 21);
            this.comboBoxInputMode.TabIndex = 3;
            // 
            // checkBoxSounds
            // 
            this.checkBoxSounds.Location = new System.Drawing.Point(105, 117);
            this.checkBoxSounds.Name = "checkBoxSounds";
            this.checkBoxSounds.Size = new System.Drawing.Size(90, 20);
            this.checkBoxSounds.TabIndex = 4;
            this.checkBoxSounds.Text = "Sounds";
            // 
            // checkBoxCountdown
            // 
            this.checkBoxCountdown.Location = new System.Drawing.Point(200, 117);
            this.checkBoxCountdown.Name = "checkBoxCountdown";
            this.checkBoxCountdown.Size = new System.Drawing.Size(105, 20);
            this.checkBoxCountdown.TabIndex = 5;
            this.checkBoxCountdown.Text = "Countdown";
            // 
            // buttonStart
            // 
            this.buttonStart.Location = new System.Drawing.Point(12, 150);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(70, 25);
            this.buttonStart.TabIndex = 6;
            this.buttonStart.Text = "Start";
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonTraining
            // 
            this.buttonTraining.Enabled = false;
            this.buttonTraining.Location = new System.Drawing.Point(88, 150);
            this.buttonTraining.Name = "buttonTraining";
            this.buttonTraining.Size = new System.Drawing.Size(70, 25);
            this.buttonTraining.TabIndex = 7;
            this.buttonTraining.Text = "Training";
            this.buttonTraining.Click += new System.EventHandler(this.buttonTraining_Click);
            // 
            // buttonTrials
            // 
            this.buttonTrials.Enabled = false;
            this.buttonTrials.Location = new System.Drawing.Point(164, 150);
            this.buttonTrials.Name = "buttonTrials";
            this.buttonTrials.Size = new System.Drawing.Size(70, 25);
            this.buttonTrials.TabIndex = 8;
            this.buttonTrials.Text = "Trials";
            this.buttonTrials.Click += new System.EventHandler(this.buttonTrials_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Enabled = false;
            this.buttonStop.Location = new System.Drawing.Point(240, 150);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(65, 25);
            this.buttonStop.TabIndex = 9;
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // labelTrials
            // 
            this.labelTrials.Location = new System.Drawing.Point(12, 190);
            this.labelTrials.Name = "labelTrials";
            this.labelTrials.Size = new System.Drawing.Size(293, 20);
            this.labelTrials.Text = "Trial 0 / 0";
            // 
            // labelFigures
            // 
            this.labelFigures.Location = new System.Drawing.Point(12, 214);
            this.labelFigures.Name = "labelFigures";
            this.labelFigures.Size = new System.Drawing.Size(293, 20);
            this.labelFigures.Text = "Score: 0   Timeouts: 0";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Black;
            this.pictureBox1.Location = new System.Drawing.Point(320, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(320, 240);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabStop = false;
            // 
            // TestControlWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(652, 264);
            this.Controls.Add(this.labelExpFile);
            this.Controls.Add(this.textBoxExpFile);
            this.Controls.Add(this.labelSubjectID);
            this.Controls.Add(this.textBoxSubjectID);
            this.Controls.Add(this.labelDataPath);
            this.Controls.Add(this.textBoxDataPath);
            this.Controls.Add(this.labelInputMode);
            this.Controls.Add(this.comboBoxInputMode);
            this.Controls.Add(this.checkBoxSounds);
            this.Controls.Add(this.checkBoxCountdown);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonTraining);
            this.Controls.Add(this.buttonTrials);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.labelTrials);
            this.Controls.Add(this.labelFigures);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "TestControlWindow";
            this.Text = "dralaRo";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
