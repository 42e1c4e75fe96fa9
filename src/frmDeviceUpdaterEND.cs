/*
 * A borderless closing window that shows the current dongle and headset firmware versions and lets
 * the user exit. Either constructor runs the designer layout, and the Theme constructor also swaps
 * the background and fonts and sets changedTheme. On Shown, the version labels get text appended
 * from Common.updateInfo. The close button sets Common.IsExiting and closes the form. The window
 * is dragged by recording a mouse-down point and shifting Left/Top on left-button moves, and
 * changedTheme decides whether the lime border paints and whether progress-bar drags move the
 * window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Diagnostics;
using System.Windows.Forms;
using CustomProgressBar;

namespace CustomerFirmwareUpdater
{
    internal class frmDeviceUpdaterEND : Form
    {
        private IContainer components;
        private Label labelHeader;
        private MyButton buttonClose;
        private Label labelCongratulation;
        private Label label1;
        private Label labelDongleVer;
        private Label labelHeadsetCurFWver;

        /// <summary>
        /// Mouse-down position in the sender's client coordinates; MouseMove shifts the form by the
        /// offset from it, so the grabbed point stays under the cursor.
        /// </summary>
        private Point lastPoint;
        /// <summary>
        /// Set only by ChangeTheme; when true the Paint handler skips the lime border and the
        /// progress-bar handlers forward drags.
        /// </summary>
        private bool changedTheme;
        private Theme myTheme;

        /// <summary>
        /// Releases the designer's components container only on an explicit dispose, then lets Form
        /// release the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region （设计模式）表单窗体画面初始化

        /// <summary>
        /// ApplyResources supplies each control's localized text, size and position, so the
        /// property order here only matters where a later line overrides a resource value.
        /// TransparencyKey DeepPink makes that colour in the background see-through, giving a
        /// shaped window without a frame.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmDeviceUpdaterEND));
            this.labelHeader = new System.Windows.Forms.Label();
            this.labelCongratulation = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.labelDongleVer = new System.Windows.Forms.Label();
            this.labelHeadsetCurFWver = new System.Windows.Forms.Label();
            this.buttonClose = new CustomerFirmwareUpdater.MyButton();
            this.SuspendLayout();
            // 
            // labelHeader
            // 
            resources.ApplyResources(this.labelHeader, "labelHeader");
            this.labelHeader.BackColor = System.Drawing.Color.Transparent;
            this.labelHeader.Name = "labelHeader";
            // 
            // labelCongratulation
            // 
            this.labelCongratulation.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.labelCongratulation, "labelCongratulation");
            this.labelCongratulation.Name = "labelCongratulation";
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // labelDongleVer
            // 
            resources.ApplyResources(this.labelDongleVer, "labelDongleVer");
            this.labelDongleVer.BackColor = System.Drawing.Color.Transparent;
            this.labelDongleVer.Name = "labelDongleVer";
            // 
            // labelHeadsetCurFWver
            // 
            resources.ApplyResources(this.labelHeadsetCurFWver, "labelHeadsetCurFWver");
            this.labelHeadsetCurFWver.BackColor = System.Drawing.Color.Transparent;
            this.labelHeadsetCurFWver.Name = "labelHeadsetCurFWver";
            // 
            // buttonClose
            // 
            resources.ApplyResources(this.buttonClose, "buttonClose");
            this.buttonClose.BackColor = System.Drawing.Color.White;
            this.buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_normal;
            this.buttonClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.buttonClose.EnabledSet = true;
            this.buttonClose.FlatAppearance.BorderSize = 0;
            this.buttonClose.ForeColor = System.Drawing.Color.White;
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.TabStop = false;
            this.buttonClose.UseVisualStyleBackColor = false;
            this.buttonClose.CursorChanged += new System.EventHandler(this.buttonClose_CursorChanged);
            this.buttonClose.Click += new System.EventHandler(this.buttonUpdate_Click);
            this.buttonClose.Leave += new System.EventHandler(this.buttonClose_Leave);
            this.buttonClose.MouseEnter += new System.EventHandler(this.buttonClose_MouseEnter);
            this.buttonClose.MouseLeave += new System.EventHandler(this.buttonClose_MouseLeave);
            this.buttonClose.MouseHover += new System.EventHandler(this.buttonClose_MouseHover);
            this.buttonClose.ChangeUICues += new System.Windows.Forms.UICuesEventHandler(this.buttonClose_ChangeUICues);
            // 
            // frmDeviceUpdaterEND
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.PSD_08;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.labelDongleVer);
            this.Controls.Add(this.labelHeadsetCurFWver);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelCongratulation);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.labelHeader);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "frmDeviceUpdaterEND";
            this.TransparencyKey = System.Drawing.Color.DeepPink;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmDeviceUpdaterMain_FormClosing);
            this.Load += new System.EventHandler(this.Form_DeviceUpdater_Load);
            this.Shown += new System.EventHandler(this.frmDeviceUpdaterMain_Shown);
            this.Click += new System.EventHandler(this.frmDeviceUpdaterMain_Click);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.frmDeviceUpdaterMain_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form_DeviceUpdater_MouseMove);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Loads the font from a file relative to the working directory; any failure, including a
        /// missing file, is swallowed and the designer fonts stay. Headings use 14 pt and the other
        /// text 12 pt.
        /// </summary>
        private void SetFont()
        {
            try
            {
                PrivateFontCollection pfcIxtelinF5Reg = new PrivateFontCollection();
                pfcIxtelinF5Reg.AddFontFile("IxtelinF5-Reg.otf");
                labelHeader.Font = new Font(pfcIxtelinF5Reg.Families[0], 14, FontStyle.Regular);
                labelCongratulation.Font = new Font(pfcIxtelinF5Reg.Families[0], 14, FontStyle.Regular);
                label1.Font = new Font(pfcIxtelinF5Reg.Families[0], 12, FontStyle.Regular);
                labelDongleVer.Font = new Font(pfcIxtelinF5Reg.Families[0], 12, FontStyle.Regular);
                labelHeadsetCurFWver.Font = new Font(pfcIxtelinF5Reg.Families[0], 12, FontStyle.Regular);
                buttonClose.Font = new Font(pfcIxtelinF5Reg.Families[0], 12, FontStyle.Regular);
            }
            catch (Exception)
            {            
            }
        }

        /// <summary>
        /// productName is not used; no theme is applied, so changedTheme stays false.
        /// </summary>
        public frmDeviceUpdaterEND(string productName)
        {
            InitializeComponent();
        }

        public frmDeviceUpdaterEND(Theme theme)
        {
            InitializeComponent();
            ChangeTheme(theme);
        }

        /// <summary>
        /// The form Font becomes CustomFont or DefaultFont depending on UseCustomFontAlways.
        /// </summary>
        private void ChangeTheme(Theme theme)
        {
            changedTheme = true;
            myTheme = theme;
            this.BackgroundImage = theme.Background;
            this.BackgroundImageLayout = ImageLayout.None;

            Font curFont;

            if (theme.UseCustomFontAlways)
            {
                curFont = theme.CustomFont;
            }
            else
            {
                curFont = theme.DefaultFont;
            }

            this.Font = curFont;

            Font pscHeaderFont;
            // Only direct children are visited. For example, with UseCustomFontAlways false,
            // labelHeader gets the custom family at 10 pt regular and every other child gets
            // DefaultFont.
            foreach (Control subControl in this.Controls)
            {
                if (subControl.Name == "labelHeader")
                {
                    if (!theme.UseCustomFontAlways)
                    {
                        pscHeaderFont = new Font(theme.CustomFont.FontFamily,
                                            10,
                                            FontStyle.Regular);
                    }
                    else
                    {
                        pscHeaderFont = new Font(theme.CustomFont.FontFamily,11);

                    }

                    labelHeader.ForeColor = theme.HeaderForeColor;
                    subControl.Font = pscHeaderFont;
                }
                else
                {
                    subControl.Font = curFont;
                }
            }
        }

        protected void Form_DeviceUpdater_Load(object sender, EventArgs e)
        {

        }

        protected void Form_DeviceUpdater_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        /// <summary>
        /// Draws only for an unthemed form. The pen width of 2 is overwritten to 3 before drawing.
        /// The rectangle spans Width-1 by Height-1 so its right and bottom edges land on the
        /// window's last pixels.
        /// </summary>
        protected void Form_DeviceUpdater_Paint(object sender, PaintEventArgs e)
        {
            if (this.changedTheme)
            {
                return;
            }

            Brush screenBrush = Brushes.Lime;

            Pen screenPen = new Pen(screenBrush);
            screenPen.Width = 2;

            Graphics grph = Graphics.FromHwnd(this.Handle);
            screenPen.Width = 3;
            grph.DrawRectangle(screenPen, 0, 0, this.Width - 1, this.Height - 1);

            screenPen.Dispose();
        }

        protected void OnDeviceStarted()
        {
            // The result of IsUpdateFinished is discarded here.
            Common.updateInfo.IsUpdateFinished();
        }

        protected void OnDeviceRemove()
        {
        }

        protected void Form_DeviceUpdater_MouseDown(object sender, MouseEventArgs e)
        {
            Trace.WriteLine(String.Format("MouseDown at: {0},{1}.", e.X, e.Y));
            lastPoint = new Point(e.X, e.Y);
        }

        protected void Form_DeviceUpdater_MouseMove(object sender, MouseEventArgs e)
        {
            // Example: down at (10,5), then a left-button move reported at (14,8), gives Left += 4
            // and Top += 3.
            if (e.Button == MouseButtons.Left)
            {
                Left += e.X - lastPoint.X;
                Top += e.Y - lastPoint.Y;
            }
        }

        /// <summary>
        /// The header and progress-bar handlers forward to the form handlers. Down and move come
        /// from the same control, so the offset stays consistent even though coordinates are
        /// control-relative.
        /// </summary>
        protected void labelHeader_MouseDown(object sender, MouseEventArgs e)
        {
            Form_DeviceUpdater_MouseDown(sender, e);
        }

        protected void labelHeader_MouseMove(object sender, MouseEventArgs e)
        {
            Form_DeviceUpdater_MouseMove(sender, e);
        }

        protected void progressBar_MouseDown(object sender, MouseEventArgs e)
        {
            Form_DeviceUpdater_MouseDown(sender, e);
        }

        protected void progressBar_MouseMove(object sender, MouseEventArgs e)
        {
            Form_DeviceUpdater_MouseMove(sender, e);
        }

        private void frmDeviceUpdaterMain_Click(object sender, EventArgs e)
        {
        }

        private void btnExit_MouseLeave(object sender, EventArgs e)
        {   
        }

        private void btnExit_MouseHover(object sender, EventArgs e)
        {
        }

        private void frmDeviceUpdaterMain_MouseDown(object sender, MouseEventArgs e)
        {
            Form_DeviceUpdater_MouseDown(sender, e);
        }

        /// <summary>
        /// Progress-bar drags move the window only after a theme has been applied.
        /// </summary>
        private void customProgressBar_MouseDown(object sender, MouseEventArgs e)
        {
            if (!this.changedTheme)
            {
                return;
            }
            Form_DeviceUpdater_MouseDown(sender, e);
        }

        private void customProgressBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.changedTheme)
            {
                return;
            }
            Form_DeviceUpdater_MouseMove(sender, e);
        }


        private void frmDeviceUpdaterMain_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        /// <summary>
        /// The fetched versions are appended to the resource text rather than replacing it, so a
        /// second Shown would append them again.
        /// </summary>
        private void frmDeviceUpdaterMain_Shown(object sender, EventArgs e)
        {
            this.buttonClose.Enabled = true;
            // Grey RGB(118,118,118) for both version lines.
            this.labelDongleVer.ForeColor = Color.FromArgb(118, 118, 118);
            this.labelHeadsetCurFWver.ForeColor = Color.FromArgb(118, 118, 118);

            labelDongleVer.Text += Common.updateInfo.GetCurDongleFirmwareVersion();
            labelHeadsetCurFWver.Text += Common.updateInfo.GetCurFirmwareVersion();


            Refresh();
        }

        /// <summary>
        /// IsExiting is set before Close, so it already holds when any FormClosing handler runs.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            Common.IsExiting = true;
            Close();
        }

        /// <summary>
        /// Hover and MouseEnter show the hover image; MouseLeave and focus Leave restore the normal
        /// image.
        /// </summary>
        private void buttonClose_MouseHover(object sender, EventArgs e)
        {
            buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_hover;
        }

        private void buttonClose_MouseLeave(object sender, EventArgs e)
        {
            buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_normal;
        }

        private void buttonClose_ChangeUICues(object sender, UICuesEventArgs e)
        {
            // Reacts only to focus-cue changes. A focused button shows the hover image, and an
            // unfocused one shows the normal image.
            if (e.ChangeFocus)
            {
                if (buttonClose.Focused)
                {
                    buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_hover;
                    return;
                }
                buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_normal;
            }
        }

        private void buttonClose_MouseEnter(object sender, EventArgs e)
        {
            buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_hover;
        }

        private void buttonClose_Leave(object sender, EventArgs e)
        {
            buttonClose.BackgroundImage = global::CustomerFirmwareUpdater.Properties.Resources.button_close_normal;
        }

        /// <summary>
        /// Shows a message box naming the event whenever this handler runs.
        /// </summary>
        private void buttonClose_SizeChanged(object sender, EventArgs e)
        {
            MessageBox.Show("buttonClose_SizeChanged");
        }

        private void buttonClose_Resize(object sender, EventArgs e)
        {
            MessageBox.Show("buttonClose_Resize");
        }


        private void buttonClose_CursorChanged(object sender, EventArgs e)
        {
        }
    }
}
