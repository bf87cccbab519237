using System;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;

namespace dralaRo
{
	public class Exp_VisualSearch : Experiment
	{
		public Exp_VisualSearch(TestControlWindow _tcw, ExperimentMainForm _expw)
			: base(_tcw, _expw)
		{
		}

		public Exp_VisualSearch(ExperimentMainForm _expw, string datapath, string logpath, string sInputMode)
			:
			base(_expw, datapath, logpath, sInputMode)
		{
		}

		//----------------------------------------------------------------------
		// overriding UpdateCanvas method
		//----------------------------------------------------------------------

		/// <summary>
		/// Called before displaying an image. 
		/// </summary>
		public override void UpdateCanvas()
		{
			String stimulus = "";

			myExpW.LockCanvasUserCopy();
			Graphics userGraphics = Graphics.FromImage(myExpW.CanvasUserCopy);

			userGraphics.Clear(bkgrnd);

			// Get the filename of the next image to be displayed
			if (bTrainingMode)
				stimulus = TrainingTrials.Item(ActualTrialNumber).Attributes["Filename"].Value + ".bmp";
			else
				stimulus = Trials.Item(ActualTrialNumber).Attributes["Filename"].Value + ".bmp";

			if (stimulus != "")
			{
				Image img = Image.FromFile(sImagePath + stimulus);
				userGraphics.DrawImageUnscaled(img, 0, 0);
				img.Dispose();
			}

			userGraphics.Dispose();
			myExpW.CopyCanvas();		// copies the user canvas into the experiment canvas

			myExpW.UnlockCanvasUserCopy();
			myExpW.Invalidate();

			// Regions are rebuilt for the same trial index as the picture just drawn.
			UpdateVariableROIList();
		}
		#region Response selection handler
		/// <summary>
		/// Handles all the steps needed for a valid selection.
		/// </summary>
		public override void SelectionHandler()
		{
			// These are read before ROI_Selected is reset below.
			string name = myROIList.myRoiList[ROI_Selected].sItem;	// Get the name of the ROI selected	
			int code = myROIList.myRoiList[ROI_Selected].iValue;	// Get the code of the ROI selected
			myResultList.Add(new ResultListElement(code, name, ""));// Add result to resultsList
			myLog.Log("Target selected: " + name);
			if (bUseSounds)
			{
				SPSelection.Play();
			}
			bROISelected = false;
			ROI_Selected = RoiList.NO_ROI;

			if(bEyelinkConnected)
				ET.SendCommand("TRIAL_RESULT 0");

				if(bTrainingMode)
				{
					ActualTrialNumber++;
					if(ActualTrialNumber < TrainingTrials.Count)
						DoNextTrial();
					else
						FromTrainingToTrials();
				}
				else
				{
				
					ActualTrialNumber++;
					if(ActualTrialNumber < Trials.Count)
						DoNextTrial();
					else
					{	ActualTrialNumber = Trials.Count-1;
						EndOfTrials = true;
						EndOfTest(); 
					}
				}
		}

		#endregion
		public override void UpdateVariableROIList()
		{
			// The list is cleared on every call, so no region from the previous trial carries
			// over.
			myROIList.myRoiList.Clear();
			if (!bConstantRois)
			{
				// Get the relevant ROIs (x, y, width and height) and stuff them into myROIlist
				//	using the myROIList.AddElement method to register their name, bound rectangle 
				//	and code.
				if (this.ExperimentType == _ExperimentType.VisualSearch)
				{
					int x, y, wid, hei;
					string image;
					if (bTrainingMode)
						image = TrainingTrials.Item(ActualTrialNumber).Attributes["Filename"].Value + ".xml";
					else
						image = Trials.Item(ActualTrialNumber).Attributes["Filename"].Value + ".xml";
					XmlDocument targets = new XmlDocument();
					targets.Load(sImagePath + image);
					XmlNode node = targets.SelectSingleNode("Targets/MainTarget");
					wid = Int32.Parse(node.Attributes["MaxWidth"].Value);
					hei = Int32.Parse(node.Attributes["MaxHeight"].Value);
					// x0 and y0 give the target's centre, so half the size is taken off to get the
					// top-left corner. For example, x0=400 and MaxWidth=60 give x=370. With
					// integer division, an odd width of 61 also gives an offset of 30.
					x = Int32.Parse(node.Attributes["x0"].Value) - wid / 2;
					y = Int32.Parse(node.Attributes["y0"].Value) - hei / 2;
					// The main target is logged with code 1, and each distractor with code 0.
					myROIList.AddElement(x, y, wid, hei, true, "", "T",1);
					XmlNodeList confounder_nodes = targets.SelectNodes("Targets/ConfounderTargets/ConfounderTarget");
					int i;
					for (i = 0; i < confounder_nodes.Count; i++)
					{
						// Distractor regions reuse the main target's MaxWidth and MaxHeight, so
						// every region in a trial has the same size.
						x = Int32.Parse(confounder_nodes.Item(i).Attributes["x0"].Value) - wid / 2;
						y = Int32.Parse(confounder_nodes.Item(i).Attributes["y0"].Value) - hei / 2;
						myROIList.AddElement(x, y, wid, hei, true, "", "C",0);
					}
				}
			}
		}
	}
}
