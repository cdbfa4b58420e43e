/*
 * Shows one of several caller-supplied pictures according to mouse and state flags, then paints
 * its own caption over the picture. Mouse handlers swap the Image property between tracking,
 * pressed and normal pictures, while IsPressed, IsInstalled and OnEnabledChanged swap it for
 * pressed, not-installed and disabled states, so whichever assignment runs last decides what is
 * shown. The private hover and click flags set by those handlers feed OnPaint, which picks the
 * caption colour from them and draws into a rectangle built from Margin. Setting GuideEventHandled
 * makes the mouse and click handlers return early, freezing the picture and suppressing the base
 * events.
 */
using IDTP.UI;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Util;

namespace IDTP.UI
{
    [Description("Button which uses image as background for each of 4 states: normal, pressed, tracking and disabled.")]
    public partial class ImageButton : PictureBox
    {
        private bool _isPressed;
        private bool _fitText;
        /// <summary>
        /// True between mouse enter and leave, but cleared by mouse down and click, so a pressed
        /// button stops painting in hover colour.
        /// </summary>
        private bool _hover;
        /// <summary>
        /// Set on mouse down and cleared on mouse up or click; while set, OnPaint uses the
        /// alternate colour.
        /// </summary>
        private bool _isClicked;
        private string _text;
        private Font _font = new Font("Trebuchet MS", 10, FontStyle.Regular);
        /// <summary>
        /// Defaults are read from the shared palette when each button is constructed, so
        /// reassigning a Skin.Button field later affects only buttons created afterwards.
        /// </summary>
        private Color _foreColor = Skin.Button.TextColor;
        private Color _altColor = Skin.Button.PressedTextColor;
        private Color _disabledColor = Skin.Button.DisabledTextColor;
        private Color _hoverColor = Skin.Button.HoverTextColor;
        private ContentAlignment _textAlignment = ContentAlignment.MiddleCenter;
        /// <summary>
        /// Subtracted from the left margin in OnPaint, so a positive value moves the caption left
        /// by that many pixels.
        /// </summary>
        private int _smakH;


        /// <summary>
        /// UserPaint and double buffering let OnPaint draw text over the picture without flicker;
        /// stretching fits each state picture to the control, and ResizeRedraw repaints after a
        /// resize so the text is realigned.
        /// </summary>
        public ImageButton()
        {
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SizeMode = PictureBoxSizeMode.StretchImage;
            ResizeRedraw = true;
        }

        [Category("Appearance"), Description("Image to show when mouse is over the control.")]
        public Image ImageTracking { get; set; }

        [Category("Appearance"), Description("Image to show when button is pressed.")]
        public Image ImagePressed { get; set; }

        [Category("Appearance"), Description("Image to represent button in disabled state.")]
        public Image ImageDisabled { get; set; }

        [Category("Appearance"), Description("Image to show when button is in it's normal state.")]
        public Image ImageNormal { get; set; }

        [Category("Appearance"), Description("Image to show when button is in it's NotInstalled state.")]
        public Image ImageNotInstalled { get; set; }

        [Category("Appearance"), Description("Text to draw over the control"), Browsable(true)]
        public override string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;

                // Resizing before Refresh lets the immediate repaint use the new width.
                if (_fitText)
                {
                    ResizeToText();
                }

                Refresh();
            }
        }

        [Category("Appearance"), Description("Resize control to fit text content"), Browsable(true)]
        [DefaultValue(false)]
        public bool TextFit
        {
            get { return _fitText; }
            set
            {
                _fitText = value;

                if (_fitText)
                {
                    ResizeToText();
                }
            }
        }

        [Category("Appearance"), Description("Font used to draw text"), Browsable(true)]
        public Font TextFont
        {
            get { return _font; }
            // Only stored: the font is used at the next paint and does not trigger a refit even
            // when TextFit is on.
            set { _font = value; }
        }

        [Category("Appearance"), Description("Color of the text drawn in foreground."), Browsable(true)]
        public Color TextColor
        {
            get { return _foreColor; }
            set { _foreColor = value; }
        }

        [Category("Appearance"), Description("Color of the text while mouse is over control."), Browsable(true)]
        public Color TextAlternateColor
        {
            get { return _altColor; }
            set { _altColor = value; }
        }

        [Category("Appearance"), Description("Color of the text while mouse is over control."), Browsable(true)]
        public Color TextHoverColor
        {
            get { return _hoverColor; }
            set { _hoverColor = value; }
        }

        [Category("Appearance"), Description("Color of the text drawn in foreground."), Browsable(true)]
        public Color TextDisabledColor
        {
            get { return _disabledColor; }
            set { _disabledColor = value; }
        }

        [Category("Appearance")]
        public ContentAlignment TextAlignment
        {
            get { return _textAlignment; }
            set { _textAlignment = value; }
        }

        [Category("Behavior"), Description("Defines if button behaves like header button.")]
        public bool HeaderButton
        {
            get;
            set;
        }

        [Category("Behavior"), Description("Button stays pressed after release of the mouse button"), DefaultValue(false)]
        public bool HoldPress
        {
            get;
            set;
        }

        [Category("Behavior"), Description("No tracking on button"), DefaultValue(false)]
        public bool DisableTracking
        {
            get;
            set;
        }

        [Category("Behavior"), Description("Zbog j..... slikice u desnom delu imagea moramo pomaknuti text kako bi to sve lepo izgledalo. Default je 16 zbog toga jer 115x30 dugmica ima najvise. Za ostale uzmi lenjir i meri."), DefaultValue(true)]
        public int HorizontalniPomakTexta
        {
            get
            {
                return _smakH;
            }
            set
            {
                _smakH = value;

            }
        }

        public bool IsPressed
        {
            get { return _isPressed; }
            set
            {
                // Returning early on an unchanged value keeps a repeated assignment from replacing
                // a picture set elsewhere, such as the tracking picture while hovering.
                if (_isPressed == value)
                    return;

                _isPressed = value;

                Image = (_isPressed) ? ImagePressed : ImageNormal;
            }
        }

        private bool _isInstalled = true;

        public bool IsInstalled
        {
            get
            {
                return _isInstalled;
            }
            set
            {
                if (_isInstalled == value)
                    return;

                _isInstalled = value;

                Image = (!_isInstalled) ? ImageNotInstalled : ImageNormal;
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Returns before base, so MouseEnter is not raised and neither cursor nor picture
            // change.
            if (GuideEventHandled)
                return;

            if (Enabled)
                Cursor = Cursors.Hand;

            base.OnMouseEnter(e);

            // Replaces whatever is shown, including the pressed picture; OnMouseLeave restores
            // pressed or normal from _isPressed.
            if (Enabled && !DisableTracking)
                Image = ImageTracking;

            _hover = true;
        }

        public bool GuideEventHandled { get; set; }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Reset before the guide check, so the hand cursor is cleared even while events are
            // suppressed.
            Cursor = Cursors.Default;

            if (GuideEventHandled)
                return;

            base.OnMouseLeave(e);

            if (Enabled && !DisableTracking)
                Image = (_isPressed) ? ImagePressed : ImageNormal;

            _hover = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Cursor = Cursors.Default;

            if (GuideEventHandled)
                return;

            base.OnMouseDown(e);

            Image = ImagePressed;
            _isClicked = true;
            _hover = false;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Cursor = Cursors.Default;

            if (GuideEventHandled)
                return;

            base.OnMouseUp(e);
            _isClicked = false;
        }

        protected override void OnClick(EventArgs e)
        {
            Cursor = Cursors.Default;

            if (GuideEventHandled)
                return;

            // Pressed is set before Click is raised; without HoldPress the picture and flag are
            // reset first, so Click handlers see IsPressed false, while with HoldPress the button
            // stays pressed until a caller sets IsPressed to false.
            IsPressed = true;

            if (Enabled && !HoldPress)
            {
                Image = ImageNormal;
                // Cleared through the field rather than IsPressed, skipping the setter's picture
                // swap since the normal picture was just assigned.
                _isPressed = false;
            }

            base.OnClick(e);
            _isClicked = false;
            _hover = false;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);

            // A button with no picture at all stays blank on enable or disable.
            if (Image == null)
                return;

            if (Enabled)
            {
                Image = ImageNormal;
            }
            else
            {
                Image = (ImageDisabled != null) ? ImageDisabled : ImageNormal;
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            if (string.IsNullOrWhiteSpace(_text))
                return;


            // Header buttons draw text 25 pixels higher and ignore the horizontal offset, and the
            // stored offset itself becomes 0, which the property then reports.
            var _pomak = HeaderButton == true ? 25 : 0;
            _smakH = HeaderButton == true ? 0 : _smakH;
            // With all margins 3 and an offset of 16 on a 115 by 30 button, the rectangle is x
            // -13, y 3, width 109, height 24, so centred text sits 16 pixels left of the middle.
            var rect = new Rectangle(Margin.Left - _smakH, Margin.Top - _pomak, ClientRectangle.Width - Margin.Left - Margin.Right, ClientRectangle.Height - Margin.Top - Margin.Bottom);

            if (HeaderButton == false)
            {
                // Non-header buttons therefore paint pressed text in TextColor, and the
                // overwritten field keeps that value.
                _altColor = _foreColor;
            }

            var localColor = _foreColor;

            // Alternate colour applies while the mouse button is held, or when pressed without the
            // pointer over the button; header hover colour then overrides it, and a disabled
            // button uses the disabled colour instead of any of them.
            if ((_isPressed && _hover== false) || (_isClicked))
            {
                localColor = _altColor;
            }

            if (_hover && HeaderButton == true)
            {
                localColor = _hoverColor;
            }

            using (var brush = new SolidBrush((Enabled) ? localColor : _disabledColor))
            {
                using (var format = new StringFormat())
                {
                    format.Alignment = Skin.ConvertContentAlignmentToHorizontalStringAlignment(_textAlignment);
                    format.LineAlignment = Skin.ConvertContentAlignmentToVerticalStringAlignment(_textAlignment);

                    pe.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    pe.Graphics.DrawString(_text, _font, brush, rect, format);
                }
            }
        }

        /// <summary>
        /// Measures the current text in the given font, so callers can try a font before assigning
        /// TextFont; the test is strict, so text 80 pixels wide with margins of 3 and 3 fits only
        /// when Width is at least 87.
        /// </summary>
        public bool IsTextFit(Font font)
        {
            var size = TextRenderer.MeasureText(_text, font);
            return size.Width + Margin.Left + Margin.Right < Width;
        }

        /// <summary>
        /// Width becomes measured text plus left and right margins, exactly the value IsTextFit
        /// rejects with the same font because its comparison is strict; height is left unchanged.
        /// </summary>
        private void ResizeToText()
        {
            var size = TextRenderer.MeasureText(_text, _font);
            Width = size.Width + Margin.Left + Margin.Right;
        }
    }

}
