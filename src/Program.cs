using System;
using System.Windows.Forms;
using System.Xml;

namespace dralaRo
{
    public static class Program
    {
        /// <summary>
        /// With no arguments the control window runs. Otherwise a standalone session runs:
        /// EXPERIMENT.xml DATA_FOLDER LOG_FOLDER INPUT_MODE SUBJECT [sound] [countdown]
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();

            if (args.Length == 0)
            {
                Application.Run(new TestControlWindow());
                return;
            }

            Type ExpClass = ExperimentClass(args[0]);
            if (ExpClass == null)
            {
                MessageBox.Show("Unknown experiment type in " + args[0]);
                return;
            }

            ExperimentMainForm myExpW = new ExperimentMainForm();
            Experiment myExp = (Experiment)Activator.CreateInstance(ExpClass, myExpW, args[1], args[2], args[3]);
            myExp.SetSubjectID(args[4]);
            myExp.StartExperiment(args[0], Array.IndexOf(args, "sound", 5) > 0, Array.IndexOf(args, "countdown", 5) > 0);

            // In speller mode the first datagram from BCI2000 starts the trials.
            if (myExp.ExpInputMode == Experiment.InputMode.P300Speller)
            {
                TransparentLayer myTL = new TransparentLayer();
                myExp.setTranspLayer(ref myTL);
                myExp.StartUDPListening();
            }
            else
            {
                myExp.StartTrials(false);
            }

            Application.Run(myExpW);
        }

        /// <summary>
        /// The experiment class that the XML's Type names; null for any other type, or for a file
        /// that cannot be read.
        /// </summary>
        public static Type ExperimentClass(string ExpFileName)
        {
            XmlDocument xml_settings = new XmlDocument();
            try
            {
                xml_settings.Load(ExpFileName);
            }
            catch (Exception)
            {
                return null;
            }

            switch (xml_settings.SelectSingleNode("Experiment/Type").InnerText)
            {
                case "Saccade":
                    return typeof(Exp_Saccade);
                case "MultipleChoice":
                    return typeof(Exp_MultipleChoice);
                case "VisualSearch":
                    return typeof(Exp_VisualSearch);
                case "SmoothPursuit":
                    return typeof(Exp_SmoothPursuit);
                case "CardGambling":
                    return typeof(Exp_Gambling);
                case "Wisconsin":
                    return typeof(Exp_Wisconsin);
                default:
                    return null;
            }
        }
    }
}
