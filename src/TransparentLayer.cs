/*
 * Provides a borderless, top-most window whose back color equals its TransparencyKey, so every
 * part not drawn on is see-through and only outlines show over the windows beneath.
 * ManageHighlightSelection stores a region list, pen color and size, brings the window forward and
 * outlines the chosen region through SelectedArea, which OnPaint redraws on every paint. The
 * UpdateP3Win methods instead draw an outline straight on the window surface and hold it by
 * blocking the calling thread. The window is then pushed back, either within the same call or
 * through HideLayer_Step2.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
namespace dralaRo
{
    public class TransparentLayer : Form
    {
        private IContainer components = null;
        private Color sel_color;
        private int sel_size;

        /// <summary>
        /// Stays null until ManageHighlightSelection assigns it, so calling UpdateSelectedArea
        /// before that throws a NullReferenceException.
        /// </summary>
        private RoiList myRL ;

        public bool bSelectionHighlight = false ;
        public AreaToHighlight SelectedArea;

        /// <summary>
        /// Positions the window like the main form but does not show it; ManageHighlightSelection
        /// and the UpdateP3Win methods show it.
        /// </summary>
        public TransparentLayer()
        {
            InitializeComponent();
            this.FormBorderStyle = FormBorderStyle.None;
            
            SelectedArea = new AreaToHighlight() ;
            

            CheckAndMoveToSecondaryScreen();
        }

        /// <summary>
        /// Moves the window only when a second screen exists, taking X from the second screen's
        /// working area and Y from the primary's; with one screen the position is left unchanged.
        /// </summary>
        public void CheckAndMoveToSecondaryScreen()
        {
            Screen[] sc;
            sc = Screen.AllScreens;

            if (sc.Length > 1)
            {
                this.Left = sc[1].WorkingArea.Width;
                this.Top = sc[1].WorkingArea.Height;
                this.StartPosition = FormStartPosition.Manual;
                this.Location = sc[1].Bounds.Location;
                Point p = new Point(sc[1].WorkingArea.Location.X, sc[0].WorkingArea.Location.Y);
                this.Location = p;
            }

        }




        /// <summary>
        /// Clearing to the back color, which is the transparency key, makes the whole surface
        /// see-through. SelectedArea is not reset, so a later paint can draw the outline again.
        /// </summary>
        public void Erase()
        {
            Graphics g = this.CreateGraphics();
            g.Clear(this.BackColor);
            g.Dispose();

            this.SendToBack();

        }

        /// <summary>
        /// Copies the rectangle of region ROI_ID with the stored pen and invalidates the window, so
        /// OnPaint draws the outline.
        /// </summary>
        public void UpdateSelectedArea(int ROI_ID)
        {
            SelectedArea.x = myRL.myRoiList[ROI_ID].x0;
            SelectedArea.y = myRL.myRoiList[ROI_ID].y0;
            SelectedArea.w = myRL.myRoiList[ROI_ID].width;
            SelectedArea.h = myRL.myRoiList[ROI_ID].height;
            SelectedArea.pen_color = sel_color;
            SelectedArea.pen_size = sel_size;
            SelectedArea.toHighlight = true;

            this.Invalidate();

        }

        /// <summary>
        /// Any exception from these steps is shown in a message box instead of propagating.
        /// </summary>
        public void ManageHighlightSelection(RoiList RL, int ROI_selected, Color s_color, int size )
        {
            try
            {
                myRL = RL;
                sel_color = s_color;
                sel_size = size;

                this.TopMost = true;
                this.Show();
                this.BringToFront();
                this.WindowState = FormWindowState.Maximized;
                this.Activate();		
                
                

                UpdateSelectedArea(ROI_selected);
                this.Invalidate();

            }
            catch (Exception ex)
            {
                MessageBox.Show("ManageHighlightSelection error : " + ex.Message + " - " + ex.Source.ToString());

            }
        }



        public void SetFrontWindow()
        {
            this.TopMost = true;
            this.BringToFront();
            this.WindowState = FormWindowState.Maximized;
            this.Activate();
            this.Focus();
            this.Refresh() ;
            
        }

        public void SetInBackground()
        {
            this.TopMost = false;
            this.WindowState = FormWindowState.Normal;
            this.SendToBack();

        }


        /// <summary>
        /// Outlines SelectedArea on each paint while its flag is set; the rest of the surface keeps
        /// the transparent back color.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (SelectedArea.toHighlight)
                using (Pen pen = new Pen(SelectedArea.pen_color, SelectedArea.pen_size))
                    e.Graphics.DrawRectangle(pen, SelectedArea.x, SelectedArea.y, SelectedArea.w, SelectedArea.h);
 
            base.OnPaint(e);
        }


        /// <summary>
        /// Clears the surface, and Update then runs any pending paint before the outline is drawn
        /// directly. The calling thread blocks for 500 ms, and the outline is not retained, lasting
        /// only until HideLayer_Step2 or a repaint.
        /// </summary>
        public void UpdateP3WinSelectedArea_Step1(int x, int y, int w, int h, Color c, int size)
        {

            this.BringToFront();
            this.WindowState = FormWindowState.Maximized;
            this.TopMost = true;
            this.Show();
            Graphics g = this.CreateGraphics();            
            g.Clear(this.BackColor);            
            this.Update();
            using (Pen pen = new Pen(c, size))
                g.DrawRectangle(pen, x, y, w, h);
            
            Thread.Sleep(500);
            g.Dispose();
        }

        /// <summary>
        /// Together with Step1, this splits the show and hide of UpdateP3WinSelectedArea into two
        /// calls.
        /// </summary>
        public void HideLayer_Step2()
        {            
            this.TopMost = false;
            this.SendToBack();
            this.Refresh() ;            
        }


        /// <summary>
        /// Refresh repaints first, so only SelectedArea, if flagged, shows before the new outline
        /// is drawn. The calling thread then blocks for showtime_ms, so 1000 keeps the outline up
        /// for one second before the window is sent back.
        /// </summary>
        public void UpdateP3WinSelectedArea(int x, int y, int w, int h, Color c, int size, int showtime_ms)
        {
            base.Show();
            this.BringToFront();
            this.WindowState = FormWindowState.Maximized;
            this.TopMost = true ;

            this.Refresh() ;

            Graphics g = this.CreateGraphics() ;

            using (Pen pen = new Pen(c, size))
                g.DrawRectangle(pen, x, y, w, h);
            g.Dispose() ;

            Thread.Sleep(showtime_ms);            

            this.TopMost = false;
            this.SendToBack();
            this.Refresh() ;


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
            this.SuspendLayout();
            // 
            // TransparentLayer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.GhostWhite;
            this.ClientSize = new System.Drawing.Size(716, 424);
            this.ControlBox = false;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TransparentLayer";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "TransparentLayer";
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.GhostWhite;
            this.ResumeLayout(false);

        }
        #endregion
    }
}
