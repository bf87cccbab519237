/*
 * Shows the experiment on a borderless, maximized window, placed on the second screen when one
 * exists, by painting an off-screen Canvas bitmap in OnPaint. Drawing methods such as
 * UpdateTargetCoord, CopyImage, HightlightBorder and ClearScreen write into Canvas under
 * CanvasMutex. They then either invalidate or leave the repaint to the caller. CanvasUserCopy is a
 * second buffer that CopyCanvas and CopyBackCanvas exchange with Canvas. Two AreaToHighlight
 * records are outlined over Canvas at each paint when HighlightEnabled and their toHighlight flags
 * are set, and the calibrating and SmoothPursuitMode flags decide what OnPaint draws. A speller
 * window found by its title can be reparented into this form and released again before closing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Media;
using System.Runtime.InteropServices;

namespace dralaRo
{
    public class ExperimentMainForm : Form
    {
        private IContainer components = null;
        [DllImport("User32.dll")]
        public static extern IntPtr FindWindow(String ClassName, String WindowName);
        [DllImport("User32.dll")]
        public static extern IntPtr SetParent(IntPtr ChildWinHdl, IntPtr ParentWinHdl);

        /// <summary>
        /// Handle of the speller window found by title; zero when FindWindow found none.
        /// </summary>
        private IntPtr hWnd_P3Speller;
 
        public bool bMultiMonitor = false;
        public bool calibrating = false ;
        public bool SmoothPursuitMode=false ;
        public bool HighlightEnabled=false ;

        public int TargetPosX = 0;
        public int TargetPosY = 0;

        /// <summary>
        /// X of the second screen's working area when two or more screens exist, else 0; for
        /// example, a second screen to the right of a 1920-wide primary gives 1920.
        /// </summary>
        public int offset = 0;

        /// <summary>
        /// These are static, so all instances share them and each constructed form assigns new
        /// ones; GraphMutex is taken around reads of ImageTarget, CanvasMutex around Canvas and
        /// CanvasUserCopyMutex around CanvasUserCopy.
        /// </summary>
        public static Mutex GraphMutex;
        public static Mutex CanvasMutex;
        public static Mutex CanvasUserCopyMutex;

        /// <summary>
        /// Outlined over Canvas by OnPaint rather than drawn into the bitmap, so clearing
        /// toHighlight removes an outline at the next paint.
        /// </summary>
        public AreaToHighlight SelectedArea;
        public AreaToHighlight InROIArea;

        /// <summary>
        /// Off-screen image of the whole display, sized to the chosen screen's working area;
        /// OnPaint copies it to the window unscaled at 0,0.
        /// </summary>
        private Bitmap Canvas;
        /// <summary>
        /// Buffer of the same size as Canvas, exchanged with it by CopyCanvas and CopyBackCanvas.
        /// </summary>
        public Bitmap CanvasUserCopy;

        public System.Timers.Timer PersistenceTimer;

        public Image ImageTarget;
        public Image ImageMask;
        public int TargetSize;
        public int myHandle;
        private bool choice_performed=false ;

        public bool P300SpellerMode=false ;

        public Panel TransparentPanel;

        private int curr_ID;
        private int min_ID;
        private int max_ID;
        private Color sel_color;
        private int sel_size;

        /// <summary>
        /// Region list read by UpdateSelHighlight at index curr_ID.
        /// </summary>
        public RoiList myRL ;


        /// <summary>
        /// CheckAndMoveToSecondaryScreen creates Canvas and CanvasUserCopy, which OnPaint needs,
        /// and it also shows the form.
        /// </summary>
        public ExperimentMainForm()
        {
            InitializeComponent();
 	
            this.FormBorderStyle = FormBorderStyle.None;
            CheckAndMoveToSecondaryScreen();

            SelectedArea = new AreaToHighlight();
            InROIArea = new AreaToHighlight();

            PersistenceTimer = new System.Timers.Timer();

            CanvasMutex = new Mutex();
            CanvasUserCopyMutex = new Mutex();

            GraphMutex = new Mutex();

            PrepareTransparentLayer();

            // Reading Handle creates the window handle if it does not exist yet; the value is kept
            // as a 32-bit integer.
            myHandle = this.Handle.ToInt32();
        }



        #region Component Designer generated code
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
            // ExperimentMainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(683, 407);
            this.ControlBox = false;
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "ExperimentMainForm";
            this.Text = "ExperimentMainForm";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Sizes the panel to the working area of the second screen (index 1) when more than one
        /// screen exists, and to the only screen otherwise. Its back color has alpha 0, and it
        /// starts hidden and behind the form's other controls.
        /// </summary>
        private void PrepareTransparentLayer()
        {
            Screen[] sc;
            sc = Screen.AllScreens;
            int s = sc.Length > 1 ? 1 : 0;

            TransparentPanel = new Panel() ;

            TransparentPanel.BackColor = Color.FromArgb(0,0,0,0);

       
            TransparentPanel.Parent = this;
            TransparentPanel.Width = sc[s].WorkingArea.Width;
            TransparentPanel.Height = sc[s].WorkingArea.Height;
            TransparentPanel.Top = 0;
            TransparentPanel.Left = 0;

            TransparentPanel.Visible=false;

            TransparentPanel.SendToBack();


        }

        /// <summary>
        /// Drawing made through CreateGraphics is not retained, so this clear, like anything drawn
        /// this way, lasts only until the panel next repaints.
        /// </summary>
        public void EraseTransparentPanel()
        {
            Graphics g = TransparentPanel.CreateGraphics();
            
            g.Clear(TransparentPanel.BackColor);

            g.Dispose();

        }

        /// <summary>
        /// Outlines region curr_ID of myRL on the panel with sel_color and sel_size after clearing
        /// the panel to the form's back color, then repaints the form at once with Refresh.
        /// </summary>
        public void UpdateSelHighlight()
        {
           int x =  myRL.myRoiList[curr_ID].x0;
           int y = myRL.myRoiList[curr_ID].y0;
           int w = myRL.myRoiList[curr_ID].width;
           int h = myRL.myRoiList[curr_ID].height;


           Graphics g = TransparentPanel.CreateGraphics();
           g.Clear(this.BackColor);
           using (Pen pen = new Pen(sel_color, sel_size))
               g.DrawRectangle(pen, x, y, w, h);

            g.Dispose() ;

            this.Refresh();
        }

        public void SetSmoothPursuitMode(bool flag)
        {
            SmoothPursuitMode = flag ;
        }

        public void SetP300SpellerMode(bool flag)
        {
            P300SpellerMode = flag ;

        }


        /// <summary>
        /// Windows destroys child windows together with their parent, so the speller window is made
        /// top-level again before this form closes.
        /// </summary>
        public void EndOfExperiment()
        {
            hWnd_P3Speller = FindWindow(null, "BCI2000 P3 Speller");
            // FindWindow returns zero when no window has that title, and the reparenting is then
            // skipped.
            if ((int)hWnd_P3Speller > 0)
            {
                SetParent(hWnd_P3Speller, IntPtr.Zero);
            }

            Thread.Sleep(100);
  
            Close();
        }



        public void LockCanvas()
        {
            CanvasMutex.WaitOne();
        }

        public void UnlockCanvas()
        {
            CanvasMutex.ReleaseMutex();
        }

        public void LockCanvasUserCopy()
        {
            CanvasUserCopyMutex.WaitOne();
        }

        public void UnlockCanvasUserCopy()
        {
            CanvasUserCopyMutex.ReleaseMutex();
        }

        /// <summary>
        /// Lock order is CanvasUserCopy then Canvas, as in CopyBackCanvas and in the callers that
        /// hold CanvasUserCopy already.
        /// </summary>
        public void CopyCanvas()
        {
            CanvasUserCopyMutex.WaitOne();
            CanvasMutex.WaitOne();

            // Copies the whole user copy onto Canvas at the origin; no repaint is requested.
            Graphics g = Graphics.FromImage(Canvas);
            g.DrawImageUnscaled(CanvasUserCopy, 0, 0);
            g.Dispose();

            CanvasMutex.ReleaseMutex();

            CanvasUserCopyMutex.ReleaseMutex();
        }

        /// <summary>
        /// Draws img unscaled at Canvas's top-left corner. Parts beyond the canvas are clipped, and
        /// areas it does not cover keep their pixels. The caller must invalidate to show the
        /// result.
        /// </summary>
        public void CopyImage(Image img)
        {
            CanvasMutex.WaitOne();

            Graphics g = Graphics.FromImage(Canvas);
            g.DrawImageUnscaled(img, 0, 0);
            g.Dispose();

            CanvasMutex.ReleaseMutex();
        }

        /// <summary>
        /// Takes CanvasUserCopy first, then Canvas, the same order as CopyCanvas.
        /// </summary>
        public void CopyBackCanvas()
        {
            CanvasUserCopyMutex.WaitOne();

            // Copies in the reverse direction of CopyCanvas, from Canvas into the user copy.
            Graphics g = Graphics.FromImage(CanvasUserCopy);

            CanvasMutex.WaitOne();
            g.DrawImageUnscaled(Canvas, 0, 0);
            CanvasMutex.ReleaseMutex();

            g.Dispose();
            CanvasUserCopyMutex.ReleaseMutex();
        }

        /// <summary>
        /// With two or more screens, the final Location takes X from the second screen's working
        /// area and Y from the primary's, overwriting the earlier Left, Top and Location writes.
        /// For example, a 1920-wide primary at 0,0 with a second screen to its right gives location
        /// 1920,0 and offset 1920, and both bitmaps get the second screen's working-area size.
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
                offset = sc[1].WorkingArea.Location.X;
                Point p = new Point(sc[1].WorkingArea.Location.X, sc[0].WorkingArea.Location.Y);
                this.Location = p;
                bMultiMonitor = true;
                Canvas = new Bitmap(sc[1].WorkingArea.Width, sc[1].WorkingArea.Height);
                CanvasUserCopy = new Bitmap(sc[1].WorkingArea.Width, sc[1].WorkingArea.Height);

            }
            else
            {
                Canvas = new Bitmap(sc[0].WorkingArea.Width, sc[0].WorkingArea.Height);
                CanvasUserCopy = new Bitmap(sc[0].WorkingArea.Width, sc[0].WorkingArea.Height);
                offset = 0;
                bMultiMonitor = false;
            }
            WindowState = FormWindowState.Maximized;

            this.Show();

        }


     

        /// <summary>
        /// Only clears the flag; the outline vanishes when the form next repaints.
        /// </summary>
        public void TurnOffInROIArea()
        {
            InROIArea.toHighlight = false;
        }

        public void TurnOffSelectedArea()
        {
            SelectedArea.toHighlight = false;
        }

        /// <summary>
        /// Stores the rectangle and pen and turns the in-ROI outline on. Nothing is invalidated
        /// here, so it appears at the next paint and only while HighlightEnabled is true.
        /// </summary>
        public void UpdateInROIArea(int _x, int _y, int _w, int _h, Color _c, int _size, int Persistence_ms)
        {
            InROIArea.x = _x;
            InROIArea.y = _y;
            InROIArea.w = _w;
            InROIArea.h = _h;
            InROIArea.pen_color = _c;
            InROIArea.pen_size = _size;
            if (Persistence_ms > 0)
            {
            }
            InROIArea.toHighlight = true;
        }

        public void UpdateSelectedArea(int _x, int _y, int _w, int _h, Color _c, int _size)
        {
            SelectedArea.x = _x;
            SelectedArea.y = _y;
            SelectedArea.w = _w;
            SelectedArea.h = _h;
            SelectedArea.pen_color = _c;
            SelectedArea.pen_size = _size;
            SelectedArea.toHighlight = true;
        }



        /// <summary>
        /// The 30-pixel pen is centred on a rectangle inset by 15, so the stroke covers the outer
        /// 30 pixels of the form, from 0 to 30 on the left and from Width-30 to Width on the right.
        /// The band goes into Canvas and Invalidate repaints the whole form.
        /// </summary>
        public void HightlightBorder()
        {
            CanvasMutex.WaitOne();
            Graphics g = Graphics.FromImage(Canvas);
            using (Pen pen = new Pen(Color.White, 30))
                g.DrawRectangle(pen, 15, 15, this.Width - 30, this.Height - 30);
            g.Dispose();
            Invalidate();
            CanvasMutex.ReleaseMutex();
        }

        /// <summary>
        /// Repaints the same band in the back color; without an Invalidate here, the change shows
        /// only at the next repaint.
        /// </summary>
        public void ClearHighlightBorder()
        {
            CanvasMutex.WaitOne();
            Graphics g = Graphics.FromImage(Canvas);
            using (Pen pen = new Pen(this.BackColor, 30))
                g.DrawRectangle(pen, 15, 15, this.Width - 30, this.Height - 30);
            g.Dispose();
            CanvasMutex.ReleaseMutex();
        }

        public void SetFrontWindow()
        {
            this.TopMost = true;
            this.BringToFront();
            WindowState = FormWindowState.Maximized;
            this.Activate();
            this.Focus();
            this.Refresh();
        }

        /// <summary>
        /// Drops TopMost and leaves the maximized state so that other windows can cover the form.
        /// </summary>
        public void SetInBackground()
        {
            this.TopMost = false;
            WindowState = FormWindowState.Normal;
            this.SendToBack();

        }

        /// <summary>
        /// Builds two size-by-size images: ImageMask filled with bkg, and ImageTarget, a bkg square
        /// with an inscribed frg disc; size 40 gives a 40-pixel-diameter circle.
        /// </summary>
        public void PrepareMaskAndTarget(int size, Color bkg, Color frg)
        {
            TargetSize = size;

            ImageMask = new Bitmap(size, size);
            Graphics g = Graphics.FromImage(ImageMask);
            g.Clear(bkg);
            g.Dispose();

            ImageTarget = new Bitmap(size, size);
            g = Graphics.FromImage(ImageTarget);
            g.Clear(bkg);
            g.FillEllipse(new SolidBrush(frg), 0, 0, size, size);
            g.Dispose();
        }

        /// <summary>
        /// Redraws the target inside the box from xmin,ymin to xmax,ymax. A bkg patch of the box's
        /// size erases the old target, the target goes in at x,y relative to the box, and only the
        /// box is invalidated. For example, a box 100..300 by 50..150 with x,y = 180,90 gives a 200
        /// by 100 patch with the target at 80,40, placed at 100,50. xmax must exceed xmin and ymax
        /// must exceed ymin, or the Bitmap constructor throws.
        /// </summary>
        public void UpdateTargetCoord(int x, int y, int xmax, int xmin, int ymax, int ymin, Color bkg)
        {
            int w = xmax - xmin;
            int h = ymax - ymin;

            Bitmap b = new Bitmap(w, h);
            Graphics g2 = Graphics.FromImage(b);
            g2.Clear(bkg);

            GraphMutex.WaitOne();
            g2.DrawImageUnscaled(ImageTarget, x - xmin, y - ymin);
            GraphMutex.ReleaseMutex();

            g2.Dispose();

            LockCanvas();
            Graphics g = Graphics.FromImage(Canvas);
            g.DrawImageUnscaled(b, xmin, ymin);
            g.Dispose();
            UnlockCanvas();
            b.Dispose();

            Rectangle tmp_r = new Rectangle(xmin, ymin, w, h);
            Invalidate(tmp_r);
        }

 
        /// <summary>
        /// Fills Canvas with bkgrnd and turns both outlines off; the caller must invalidate to show
        /// the result.
        /// </summary>
        public void ClearScreen(Color bkgrnd)
        {
            CanvasMutex.WaitOne();
            Graphics g = Graphics.FromImage(Canvas);
            g.Clear(bkgrnd);
            g.Dispose();
            CanvasMutex.ReleaseMutex();

            TurnOffInROIArea();
            TurnOffSelectedArea();
        }

        /// <summary>
        /// Same as the overload above, but uses the form's black back color.
        /// </summary>
        public void ClearScreen()
        {
            CanvasMutex.WaitOne();
            Graphics g = Graphics.FromImage(Canvas);
            g.Clear(this.BackColor);
            g.Dispose();
            CanvasMutex.ReleaseMutex();

            TurnOffInROIArea();
            TurnOffSelectedArea();
        }

        /// <summary>
        /// Makes the speller window a child of this form, so it is drawn inside the form until
        /// EndOfExperiment releases it.
        /// </summary>
        public void HijackP3SpellerGraphics()
        {
            IntPtr hWnd = this.Handle;
            hWnd_P3Speller = FindWindow(null, "BCI2000 P3 Speller");
            if ((int)hWnd_P3Speller > 0)
            {
                SetParent(hWnd_P3Speller, hWnd );
            }

        }


        /// <summary>
        /// While calibrating, nothing is painted, base.OnPaint included. In smooth pursuit mode,
        /// Canvas and the outlines are skipped but base.OnPaint still runs. Otherwise Canvas is
        /// copied first and the outlines are drawn over it, with the selected one drawn last.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (!calibrating)
            {
                if (!SmoothPursuitMode)
                {
                    CanvasMutex.WaitOne();
                    e.Graphics.DrawImageUnscaled(Canvas, 0, 0);
                    CanvasMutex.ReleaseMutex();

                    if (HighlightEnabled)
                    {
                        if (InROIArea.toHighlight)
                            using (Pen pen = new Pen(InROIArea.pen_color, InROIArea.pen_size))
                                e.Graphics.DrawRectangle(pen, InROIArea.x, InROIArea.y, InROIArea.w, InROIArea.h);
                        if (SelectedArea.toHighlight)
                            using (Pen pen = new Pen(SelectedArea.pen_color, SelectedArea.pen_size))
                                e.Graphics.DrawRectangle(pen, SelectedArea.x, SelectedArea.y, SelectedArea.w, SelectedArea.h);
                    }
                }

                base.OnPaint(e);
            }
        }
    }
}
