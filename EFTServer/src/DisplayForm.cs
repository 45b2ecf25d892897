/*
 * Shows a message window with text, an optional image and up to three positioned buttons that can
 * count down and press themselves. Callers call ShowWindow, then Update with text, an image and
 * IButton objects; HideWindow hides it again. The Buttons list set by these calls is shared by
 * InitButtons, ButtonClick, timer1_Tick and UpdateButtonProgressBar, so replacing it changes what
 * a click or a tick acts on. A message filter lets a left press on the form, panel1 or the label
 * drag the window, and closing is refused while the form is visible.
 */
using EFTServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using EFTServer.Terminal;

namespace EFTServer
{
    public partial class DisplayForm : Form, IDisplay, IMessageFilter
    {
        /// <summary>
        /// Text from the last Update; a repeat of it skips the label. ShowWindow and HideWindow
        /// reset it to null so the next Update always sets the label again.
        /// </summary>
        private string _lastText;
        private ILogging Logging;



        public DisplayForm(ILogging logging)
        {
            // Must run before the constructor adds panel1 and lblMessages to controlsToMove, or
            // null would be added in place of the controls.
            InitializeComponent();
            this.Logging = logging;

            // Add message filter so we can intercept mouse clicks / moves
            // so we can drag the form to a new location
            Application.AddMessageFilter(this);

            // Add all controls we want to be able to move here.
            this.controlsToMove.Add(this);
            // Only these three controls start a drag; presses on the buttons or the picture box
            // pass through.
            this.controlsToMove.Add(this.panel1);
            this.controlsToMove.Add(this.lblMessages);

        }

        #region Allows this form to be move by left clicking
        /// <summary>
        /// SendMessage and ReleaseCapture are used together in PreFilterMessage to start the drag.
        /// </summary>
        [DllImport("user32.dll")]

        public static extern int SendMessage(
            IntPtr hWnd, // handle to destination window 
            int Msg, // message
            int wParam, // first message parameter
            int lParam // second message parameter
        );
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public const int WM_NCLBUTTONDOWN = 0xA1;//161
        public const int WM_NCLBUTTONUP = 0xA2;//162
        public const int HT_CAPTION = 0x2;
        public const int WM_LBUTTONDOWN = 0x0201;
        public const int WM_LBUTTONUP = 0x0202;
        public const int WM_MOUSEMOVE = 0x0200;
        // Where our form can be dragged from
        private HashSet<Control> controlsToMove = new HashSet<Control>();

        public bool PreFilterMessage(ref Message m)
        {
            // Check if applicable controls were clicked.
            if (m.Msg == WM_LBUTTONDOWN && controlsToMove.Contains(Control.FromHandle(m.HWnd)))
            {
                // Tell windows to move the form when one of our controls is clicked
                // This is more reliable than implementing this ourselves.
                ReleaseCapture();
                // With the mouse capture released, WM_NCLBUTTONDOWN with HT_CAPTION makes Windows
                // treat the press as one on the title bar and run its own move loop.
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                // Stop the click from being processed by the control to prevent problems.               
                return true;
            }
            // Keeps the form inside its screen's bounds. For example, on a 1920-wide screen at 0 a
            // 300-wide form gets a Left of at most 1620.
            if (m.Msg == WM_MOUSEMOVE && controlsToMove.Contains(Control.FromHandle(m.HWnd)))
            {
                // Screen.FromControl gives the screen holding the largest part of the form, so on
                // several monitors the form is held to that one.
                var screen = Screen.FromControl(this);

                if (this.Left < screen.Bounds.Left)
                {
                    this.Left = screen.Bounds.Left;
                }
                if (this.Top < screen.Bounds.Top)
                {
                    this.Top = screen.Bounds.Top;
                }
                // The right and bottom checks run after the left and top ones, so a form wider
                // than its screen ends with its right edge on the screen edge: a 2000-wide form on
                // a 1920-wide screen at 0 gets Left -80.
                if (this.Left > screen.Bounds.Right - this.Width)
                {
                    this.Left = screen.Bounds.Right - this.Width;
                }
                if (this.Top > screen.Bounds.Bottom - this.Height)
                {
                    this.Top = screen.Bounds.Bottom - this.Height;
                }
            }
            // Every other message, and these mouse moves, still goes on to its control.
            return false;
        }
        #endregion

        /// <summary>
        /// Valid button for form
        /// </summary>
        private List<IButton> Buttons { get; set; } 

        /// <summary>
        /// Reads Visible through InvokeOnMainThread, as all other UI access in this class does.
        /// </summary>
        public bool IsVisible 
        { 
            get
            {
                return this.InvokeOnMainThread(() =>
                {
                    return this.Visible;
                });
            }
        }

        /// <summary>
        /// Capping the width at the parent's width makes the auto-sized label wrap instead of
        /// growing past the panel. With the designer sizes, a 258 by 84 parent and a 221 by 96
        /// label give Left 18 and Top -6.
        /// </summary>
        private void CenterText()
        {
            lblMessages.MaximumSize = new Size(lblMessages.Parent.Width, 0);
            lblMessages.Left = (lblMessages.Parent.Width - lblMessages.Width) / 2;
            lblMessages.Top = (lblMessages.Parent.Height - lblMessages.Height) / 2;
            // Handles queued window messages, such as paints, before the caller goes on.
            Application.DoEvents();
        }

        /// <summary>
        /// Calls InitButtons with an empty list, which hides the button panel; Update must follow
        /// to fill the window, and Update does nothing until Show has run here.
        /// </summary>
        public void ShowWindow()
        {
            Logging.WriteToLog("Display: ShowWindow");

            this.InvokeOnMainThread(() =>
            {
                _lastText = null;
                this.lblMessages.Text = "";
                Buttons = new List<IButton>();
                this.TopMost = true;
                this.TopLevel = true;
                InitButtons();
                this.Show();
                this.Activate();
                this.Update();
            });
        }

        public void HideWindow() 
        {
            Logging.WriteToLog("Display: HideWindow");

            _lastText = null;

            // Ensure they can't be clicked off
            btnCustomLeft.Max = 0;
            btnCustomMiddle.Max = 0;
            btnCustomRight.Max = 0;
            // With an empty list, timer ticks find no button to count down or fire, and clicks
            // find no button to call.
            Buttons  = new List<IButton>();

            this.InvokeOnMainThread(() =>
            {
                this.Hide();
            });
        }

        public void Update(string sText, Image image, params IButton[] buttons)
        {

            this.InvokeOnMainThread(() =>
            {
                // Calls made while the form is hidden are dropped, text included.
                if (!Visible)
                    return;

                if (sText != null && sText != _lastText)
				{
					_lastText = sText;
					// Text that is only newlines and spaces is remembered but leaves the label as
					// it was: "\n \n" becomes "" after Replace and Trim.
					if (sText.Replace("\n", "").Trim() != "")
                        this.lblMessages.Text = sText;
                }
                if (image == null)
                {
                    this.pbImage.Visible = false;
                    this.pbImage.Image = null;
                }
                else
                {
                    try
                    {
                        this.pbImage.Visible = true;
                        pbImage.Image = image;
                    }
                    catch
                    {
                    }
                }

                // The whole button set is replaced on each call, with null entries dropped. The
                // countdown lives in each IButton's Timeout, so passing the same object again
                // continues from its current value.
                Buttons = buttons != null ? new List<IButton>(buttons.Where(b => b!=null)) : new List<IButton>();
                InitButtons();
                CenterText();

                this.Update();
            });



        
        }

        private void ButtonClick(object sender, EventArgs e)
        {
            // Left is also the default, so a sender that matches no control acts as the left
            // button.
            var pos = EFTButtonPosition.Left;
            if (sender == this.btnCustomLeft)
                pos = EFTButtonPosition.Left;
            if (sender == this.btnCustomMiddle)
                pos = EFTButtonPosition.Middle;
            if (sender == this.btnCustomRight)
                pos = EFTButtonPosition.Right;
          
            
            // Only the first button at a position is used, as in InitButtons.
            var btn = Buttons.FirstOrDefault(b => b != null && b.Position == pos);
            if (btn != null)
                btn.OnClick?.Invoke(btn);
        }

        private void DisplayForm_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the three controls from Buttons: each control with a button gets Max and Value
        /// equal to its Timeout, so its bar starts full; the rest are hidden and zeroed. The panel
        /// is shown only if one or more buttons exist.
        /// </summary>
        private void InitButtons()
        {
            pnlButtons.Visible = false;

            var left = Buttons?.FirstOrDefault(b => b != null && b.Position == EFTButtonPosition.Left);
            var center = Buttons?.FirstOrDefault(b => b != null && b.Position == EFTButtonPosition.Middle);
            var right = Buttons?.FirstOrDefault(b => b != null && b.Position == EFTButtonPosition.Right);

            // Cleared so Enter or Escape does not reach a button from an earlier message. If
            // several buttons claim accept or decline, the last in left, middle, right order wins.
            AcceptButton = null;
            CancelButton = null;
            bool show = false;
            foreach (var t in new[]
            {
                (left, this.btnCustomLeft),
                (center, this.btnCustomMiddle),
                (right, this.btnCustomRight)
            })
            {
                var btn = t.Item1;
                var control = t.Item2;

                control.Value = 0;
                control.Max = 0;
                if (btn != null)
                {
                    control.Max = btn.Timeout;
                    control.Value = btn.Timeout;
                    control.Text = btn.Text;
                    control.Visible = true;
                    show = true;
                    if (btn.IsAcceptButton)
                        AcceptButton = control.Button;
                    if (btn.IsDeclineButton)
                        CancelButton = control.Button;
                }
                else
                {
                    control.Visible = false;
                    control.Value = 0;
                    control.Max = 0;
                }
            }
            if (show)
            {
                pnlButtons.Visible = true;
                // The accept button takes the focus, or Enter would press a button that a click
                // on an earlier message left focused.
                (AcceptButton as Button)?.Select();
           }
        }
        /// <summary>
        /// Sets only Value from the current Timeout and leaves Max, so each bar shrinks: a Timeout
        /// of 10 starts at Max 10 and shows Value 7 after three ticks.
        /// </summary>
        private void UpdateButtonProgressBar()
        {
            var left = Buttons?.FirstOrDefault(b => b != null && b.Position == EFTButtonPosition.Left);
            var center = Buttons?.FirstOrDefault(b => b != null && b.Position == EFTButtonPosition.Middle);
            var right = Buttons?.FirstOrDefault(b => b != null && b.Position == EFTButtonPosition.Right);

            // AcceptButton and CancelButton stay as InitButtons set them.
            foreach (var t in new[]
            {
                (left, this.btnCustomLeft),
                (center, this.btnCustomMiddle),
                (right, this.btnCustomRight)
            })
            {
                var btn = t.Item1;
                var control = t.Item2;
                
                if (btn != null)
                {
                    control.Value = btn.Timeout;
                }
                else
                {
                    control.Value = 0;
                    
                }
            }
        }

        /// <summary>
        /// Runs every 1000 ms from the designer's timer. A button with Timeout 0 never presses
        /// itself. If OnClick calls Update or HideWindow, the loop goes on over the list it started
        /// with, since those calls assign a new list.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (Buttons != null)
            {
                foreach (var btn in Buttons)
                {
                    // A Timeout of 2 becomes 1 on the first tick and 0 on the second, which calls
                    // OnClick once; later ticks skip it because the Timeout is no longer above
                    // zero.
                    if (btn.Timeout > 0 && --btn.Timeout == 0)
                    {
                        btn.OnClick?.Invoke(btn);
                    }
                }
            }
            UpdateButtonProgressBar();
        }

        /// <summary>
        /// Don't allow form to be closed while visible and maybe ever for that matter
        /// </summary>
        private void DisplayForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused only while visible; after HideWindow the form may close.
            if (this.Visible)
            {
                Logging.WriteToLog("Blocked attempt to close DisplayForm");
                e.Cancel = true;
            }
            else
                Logging.WriteToLog("Closing DisplayForm");
        }

        private void btnCustomLeft_Load(object sender, EventArgs e)
        {

        }
    }
}
