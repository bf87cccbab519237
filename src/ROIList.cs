/*
 * Tracks rectangular areas of interest and decides when a gaze point has stayed in one long enough
 * to count as a selection. Each area keeps a circular buffer of hit flags whose size is
 * NumStepForSelection. IsSustainedInROI writes a flag into each area it reaches and returns the
 * first active area whose flag sum reaches the threshold, copying that area's geometry, item and
 * value into GD_AreaSelected. IsInRoi is a plain hit test that keeps no dwell state.
 */
using System.Collections.Generic;

namespace dralaRo
{
    public class RoiListElement
    {
        public int x0, y0, x1, y1, width, height;
        /// <summary>
        /// Per-sample flags in a circular buffer: 1 inside, 0 outside, -1 after a clear; their sum
        /// is compared with the threshold.
        /// </summary>
        public int[] ROISelectedArray;
        public int RoiSelArrayCounter = 0;
        int RoiSelArraySize = 0;
        int ROISelArrayThreshold = 0;
        public string sItem = "";
        public string sID = "";
        public int iValue = 0;
        public bool bActive = false;

        public RoiListElement(int _x0, int _y0, int _width, int _height, int _ROISelArraySize, int _ROISelArrayThreshold,
                              bool _active, string _ID, string _item, int _value)
        {
            x0 = _x0;
            y0 = _y0;
            width = _width;
            height = _height;
            x1 = _x0 + width;
            y1 = _y0 + height;
            bActive = _active;
            sID = _ID;
            sItem = _item;
            iValue = _value;

            // The buffer starts as all zeros, so from a fresh area any ROISelArrayThreshold hits
            // within the window select it.
            ROISelectedArray = new int[_ROISelArraySize];
            RoiSelArraySize = _ROISelArraySize;
            ROISelArrayThreshold = _ROISelArrayThreshold;
        }

        public bool CheckIfSustainedInROI()
        {
            int val = 0;
            for (int i = 0; i < RoiSelArraySize; i++)
                val += ROISelectedArray[i];

            if (val >= ROISelArrayThreshold)
                return true;
            else return false;
        }

        /// <summary>
        /// Filling with -1 makes every slot not yet rewritten count against the sum. With size 10
        /// and threshold 8, k straight hits give 2k - 10, so nine hits are needed before the same
        /// area can be selected again.
        /// </summary>
        public void ClearROISelectedArray()
        {
            for (int i = 0; i < RoiSelArraySize; ++i)
                ROISelectedArray[i] = -1;
        }
    }

    public class RoiList
    {
        /// <summary>
        /// NO_ROI means no area; MAIN_ROI is index 0, the first element of the list.
        /// </summary>
        public const int NO_ROI = -1;
        public const int MAIN_ROI = 0;

        public List<RoiListElement> myRoiList;
        public int NumStepForSelection;
        public int ThrForSelection;
        public AreaOfInterestData GD_AreaCovered;
        public AreaOfInterestData GD_AreaSelected;
        public int ROI_to_highlight = RoiList.NO_ROI;

        public RoiList(int _NumStepForSelection, int _thrForSelectionPerc)
        {
            myRoiList = new List<RoiListElement>();
            NumStepForSelection = _NumStepForSelection;
            // Integer percentage of the window, rounded down: 10 steps at 75% gives 750 / 100 = 7
            // hits.
            ThrForSelection = NumStepForSelection * _thrForSelectionPerc / 100;
            GD_AreaCovered = new AreaOfInterestData();
            GD_AreaSelected = new AreaOfInterestData();
        }

        /// <summary>
        /// Only elements added afterwards get the new size and threshold; existing elements keep
        /// the values they were built with.
        /// </summary>
        public void UpdateParameters(int _NumStepForSelection, int _thrForSelectionPerc)
        {
            NumStepForSelection = _NumStepForSelection;
            ThrForSelection = NumStepForSelection * _thrForSelectionPerc / 100;
        }

        public void AddElement(int _x0, int _y0, int width, int height, bool _active, string _ID, string _item, int _value)
        {
            RoiListElement act_roi = new RoiListElement(_x0, _y0, width, height, NumStepForSelection, ThrForSelection, _active, _ID, _item, _value);
            myRoiList.Add(act_roi);
        }


        public void Clear()
        {
            ROI_to_highlight = RoiList.NO_ROI;
            myRoiList.Clear();
        }

        /// <summary>
        /// Call once per gaze sample. The returned index counts every element, active or not, so it
        /// equals the list position. On a selection the method returns at once, leaving the
        /// counters of the selected and later areas unadvanced for this sample.
        /// </summary>
        public int IsSustainedInROI(int _x, int _y)
        {
            int index = RoiList.MAIN_ROI;
            ROI_to_highlight = RoiList.NO_ROI;

            foreach (RoiListElement roi_elem in myRoiList)
            {
                // Bounds are inclusive on both sides: an area with x0 100 and width 50 accepts x
                // from 100 to 150, which is 51 pixels.
                if ((_x >= roi_elem.x0) && (_x <= roi_elem.x1) && (_y >= roi_elem.y0) && (_y <= roi_elem.y1) && (roi_elem.bActive))
                {
                    ROI_to_highlight = index;
                    GD_AreaCovered.x = roi_elem.x0;
                    GD_AreaCovered.y = roi_elem.y0;
                    GD_AreaCovered.w = roi_elem.width;
                    GD_AreaCovered.h = roi_elem.height;
                    GD_AreaCovered.item = roi_elem.sItem;
                    GD_AreaCovered.value = roi_elem.iValue;

                    // The hit is written before the check, so the current sample counts toward the
                    // threshold.
                    roi_elem.ROISelectedArray[roi_elem.RoiSelArrayCounter] = 1;

                    if (roi_elem.CheckIfSustainedInROI())
                    {
                        roi_elem.ClearROISelectedArray();
                        GD_AreaSelected.x = roi_elem.x0;
                        GD_AreaSelected.y = roi_elem.y0;
                        GD_AreaSelected.w = roi_elem.width;
                        GD_AreaSelected.h = roi_elem.height;
                        GD_AreaSelected.item = roi_elem.sItem;
                        GD_AreaSelected.value = roi_elem.iValue;
                        return index;
                    }
                }
                else
                {
                    roi_elem.ROISelectedArray[roi_elem.RoiSelArrayCounter] = 0;
                }


                // The counter wraps at the element's own buffer size, which an area made before
                // UpdateParameters keeps.
                if (++roi_elem.RoiSelArrayCounter >= roi_elem.ROISelectedArray.Length)
                    roi_elem.RoiSelArrayCounter = 0;

                index++;
            }

            return RoiList.NO_ROI;
        }

        /// <summary>
        /// Returns the first active area containing the point, without touching any dwell buffer;
        /// where areas overlap, the earlier one in the list wins.
        /// </summary>
        public int IsInRoi(int _x, int _y)
        {
            int index = RoiList.MAIN_ROI;
            ROI_to_highlight = RoiList.NO_ROI;

            foreach (RoiListElement roi_elem in myRoiList)
            {
                if ((_x >= roi_elem.x0) && (_x <= roi_elem.x1) && (_y >= roi_elem.y0) && (_y <= roi_elem.y1) && (roi_elem.bActive))
                {
                    ROI_to_highlight = index;                    
                    return index;
                } 
                index++;
            }

            return RoiList.NO_ROI;
        }
    }

    public class AreaOfInterestData
    {
        public int x, y, w, h;
        public string item;
        public int value;

        public AreaOfInterestData()
        {
        }
    }
}
