using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Util;

namespace IDTP.UI
{
  public enum FeatureButtonTypeEnum
  {
    ButtonNone,
    ButtonVpn,
    ButtonTracking,
    ButtonDarkWeb,
    ButtonAv,
    ButtonDocuments,
    ButtonPrivacy
  }

  [Description( "Button which uses image as background for each of 4 states: normal, pressed, tracking and disabled." )]
  public class ImageButton : PictureBox
  {
    private bool _isPressed = false, _fitText = false, _hover = false, _isClicked = false;
    private string _text;
    private int _smakH;

    private Font _font = new Font( "Trebuchet MS", 10F, FontStyle.Regular );
    private Color _foreColor = Skin.Button.TextColor;
    private Color _altColor = Skin.Button.PressedTextColor;
    private Color _disabledColor = Skin.Button.DisabledTextColor;
    private Color _hoverColor = Skin.Button.HoverTextColor;
    private ContentAlignment _textAlignment = ContentAlignment.MiddleCenter;

    public ImageButton()
    {
      SetStyle( ControlStyles.UserPaint, true );
      SetStyle( ControlStyles.OptimizedDoubleBuffer, true );
      // Each state picture is stretched to the full control size.
      SizeMode = PictureBoxSizeMode.StretchImage;
      ResizeRedraw = true;
    }

    [Category( "Appearance" )]
    [Description( "Image to show when mouse is over the control." )]
    public Image ImageTracking { get; set; }

    [Category( "Appearance" )]
    [Description( "Image to show when button is pressed." )]
    public Image ImagePressed { get; set; }

    [Category( "Appearance" )]
    [Description( "Image to represent button in disabled state." )]
    public Image ImageDisabled { get; set; }

    [Category( "Appearance" )]
    [Description( "Image to show when button is in it's normal state." )]
    public Image ImageNormal { get; set; }

    [Category( "Appearance" )]
    [Description( "Text to draw over the control" )]
    [Browsable( true )]
    public override string Text
    {
      get { return _text; }
      set
      {
        _text = value;
        // Only the width follows the text. The height is left unchanged.
        if( _fitText ) ResizeToText();
        Refresh();
      }
    }

    [Category( "Appearance" )]
    [Description( "Resize control to fit text content" )]
    [Browsable( true )]
    [DefaultValue( false )]
    public bool TextFit
    {
      get { return _fitText; }
      set
      {
        _fitText = value;
        if( _fitText ) ResizeToText();
        Refresh();
      }
    }

    [Category( "Appearance" )]
    [Description( "Font used to draw text" )]
    [Browsable( true )]
    public Font TextFont
    {
      get { return _font; }
      set
      {
        _font = value;
        Refresh();
      }
    }

    [Category( "Appearance" )]
    [Description( "Color of the text drawn in foreground." )]
    [Browsable( true )]
    public Color TextColor
    {
      get { return _foreColor; }
      set
      {
        _foreColor = value;
        Refresh();
      }
    }

    [Category( "Appearance" )]
    [Description( "Color of the text while mouse is pressed control." )]
    [Browsable( true )]
    public Color TextAlternateColor
    {
      get { return _altColor; }
      set
      {
        _altColor = value;
        Refresh();
      }
    }

    [Category( "Appearance" )]
    [Description( "Color of the text while mouse is over control." )]
    [Browsable( true )]
    public Color TextHoverColor
    {
      get { return _hoverColor; }
      set
      {
        _hoverColor = value;
        Refresh();
      }
    }

    [Category( "Appearance" )]
    [Description( "Color of the text drawn in foreground." )]
    [Browsable( true )]
    public Color TextDisabledColor
    {
      get { return _disabledColor; }
      set
      {
        _disabledColor = value;
        Refresh();
      }
    }

    [Category( "Appearance" )]
    public ContentAlignment TextAlignment
    {
      get { return _textAlignment; }
      set
      {
        _textAlignment = value;
        Refresh();
      }
    }

    [Category( "Behavior" )]
    [Description( "Defines if button behaves like header button." )]
    public bool HeaderButton { get; set; }

    [Category( "Behavior" )]
    [Description( "Button stays pressed after release of the mouse button" )]
    [DefaultValue( false )]
    public bool HoldPress { get; set; }

    [Category( "Behavior" )]
    [Description( "Zbog j..... slikice u desnom delu imagea moramo pomaknuti text kako bi to sve lepo izgledalo. Default je 16 zbog toga jer 115x30 dugmica ima najvise. Za ostale uzmi lenjir i meri." )]
    [DefaultValue( true )]
    public int HorizontalniPomakTexta
    {
      get { return _smakH; }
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
        // Setting the same value skips the image swap and the repaint.
        if( _isPressed == value ) return;
        _isPressed = value;
        Image = _isPressed ? ImagePressed : ImageNormal;
        Refresh();
      }
    }

    protected override void OnMouseEnter( EventArgs e )
    {
      // While a guide or account lookup is running, the mouse is ignored before the base call, so
      // MouseEnter, MouseDown, MouseUp and Click are not raised to handlers either.
      if( GuideEventHandled ) return;
      if( VpnGetUSerInfoRunning ) return;
      base.OnMouseEnter( e );

      if( Enabled ) Image = ImageTracking;

      _hover = true;
    }

    public bool GuideEventHandled { get; set; }

    public bool VpnGetUSerInfoRunning { get; set; }

    protected override void OnMouseLeave( EventArgs e )
    {
      if( GuideEventHandled ) return;
      if( VpnGetUSerInfoRunning ) return;
      base.OnMouseLeave( e );

      // Leaving restores the held-press picture if the button stays pressed, otherwise the normal
      // one.
      if( Enabled ) Image = _isPressed ? ImagePressed : ImageNormal;

      _hover = false;
    }

    protected override void OnMouseDown( MouseEventArgs e )
    {
      if( GuideEventHandled ) return;
      if( VpnGetUSerInfoRunning ) return;
      base.OnMouseDown( e );

      Image = ImagePressed;
      _isClicked = true;
      _hover = false;
    }

    protected override void OnMouseUp( MouseEventArgs e )
    {
      if( GuideEventHandled ) return;
      if( VpnGetUSerInfoRunning ) return;
      base.OnMouseUp( e );
      _isClicked = false;
    }

    protected override void OnClick( EventArgs e )
    {
      if( GuideEventHandled ) return;
      if( VpnGetUSerInfoRunning ) return;
      // Goes through the setter to swap in ImagePressed and repaint. Without HoldPress the field
      // is then cleared directly, so only the pressed picture is shown and no pressed state is
      // kept. If the button was already pressed, the setter returns at once and nothing repaints.
      IsPressed = true;
      if( Enabled && !HoldPress )
      {
        Image = ImageNormal;
        _isPressed = false;
      }

      base.OnClick( e );
      _isClicked = false;
      _hover = false;
    }

    protected override void OnEnabledChanged( EventArgs e )
    {
      base.OnEnabledChanged( e );

      // A button with no current image keeps none. When disabled without an ImageDisabled, it
      // falls back to ImageNormal.
      if( Image == null ) return;
      if( Enabled ) Image = ImageNormal;
      else Image = ImageDisabled ?? ImageNormal;
    }

    protected override void OnPaint( PaintEventArgs pe )
    {
      base.OnPaint( pe );

      // Null, empty or whitespace-only text draws only the picture.
      if( string.IsNullOrWhiteSpace( _text ) ) return;

      var pomakTeksta = HeaderButton ? 25 : 0;
      // This overwrites the field, so once HeaderButton is set the HorizontalniPomakTexta value is
      // gone, even if HeaderButton is later cleared.
      _smakH = HeaderButton ? 0 : _smakH; // izmestao nadole kako bi se video lepo.

      // Header buttons draw 25 pixels higher and get no horizontal shift.
      var textBounds = new RectangleF( Margin.Left - _smakH, Margin.Top - pomakTeksta, ClientRectangle.Width - Margin.Right - Margin.Right,
                                       ClientRectangle.Height - Margin.Top - Margin.Bottom );

      // For non-header buttons the alternate color is overwritten with the text color, so pressed
      // text looks like normal text and a TextAlternateColor set on these buttons is lost.
      if( !HeaderButton ) _altColor = _foreColor;
      var colorToUse = _foreColor; // ovo nam je boja teksta kad nema nikog eventa.

      // A held press shows the alternate color only when the mouse is not over the button, while a
      // press in progress always does. For header buttons, hover color wins over both.
      if( (_isPressed && !_hover) || _isClicked ) colorToUse = _altColor;
      if( _hover && HeaderButton ) colorToUse = _hoverColor;

      Brush brush = new SolidBrush( Enabled ? colorToUse : _disabledColor );
      if( !HeaderButton )
      {

        using( var format = new StringFormat() )
        {
          format.Alignment = _textAlignment.ConvertContentAlignmentToHorizontalStringAlignment();
          format.LineAlignment = _textAlignment.ConvertContentAlignmentToVerticalStringAlignment();
          pe.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

          // Tries whole point sizes from the font size down to 7. A 10.5pt font starts at 10. When
          // nothing fits, the 7pt font is used anyway.
          var currentFont = GetAdjustedFont( pe.Graphics, _text, _font, (int)textBounds.Width, (int)_font.Size, 7, true );

          pe.Graphics.DrawString( _text, currentFont, brush, textBounds, format );
        }
      }
      else
      {
        var rect = new Rectangle( ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width, ClientRectangle.Height );

        var flags = TextFormatFlags.TextBoxControl | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        // Hyphens get extra handling only when the widest space-separated word is at least the
        // control width.
        if( !IsTextFit( _font ) && _text.Contains( "-" ) )
        {
          var dashedWord = string.Empty;

          try
          {
            var pattern = "-";

            // Puts a space after every hyphen so WordBreak can wrap there, e.g. "Anti-Virus"
            // becomes "Anti- Virus".
            dashedWord = Regex.Split( _text, pattern ).Aggregate( ( partialPhrase, word ) => $"{partialPhrase}{pattern} {word}" );
          }
          catch( Exception ) {}

          // Falls back to the raw text when the split yields nothing but whitespace.
          TextRenderer.DrawText( pe.Graphics, !string.IsNullOrWhiteSpace( dashedWord ) ? dashedWord : _text, _font, rect, Enabled ? colorToUse : _disabledColor, flags );
        }
        else TextRenderer.DrawText( pe.Graphics, _text, _font, rect, Enabled ? colorToUse : _disabledColor, flags );
      }
    }

    private void ResizeToText()
    {
      var size = TextRenderer.MeasureText( _text, _font );
      // Margins are added on both sides of the measured text width.
      Width = size.Width + Margin.Left + Margin.Right;
    }

    /// <summary>
    /// Measures each space-separated word on its own. The text fits only if the widest word is
    /// strictly narrower than the control.
    /// </summary>
    public bool IsTextFit( Font font )
    {
      var splittedWords = _text.Split( new[] {' '} );

      var size = new Size();

      foreach( var splittedWord in splittedWords )
      {
        var wordSize = TextRenderer.MeasureText( splittedWord, font );

        if( wordSize.Width > size.Width )
          size = wordSize;
      }

      return size.Width < Width;
    }

    public Font GetAdjustedFont( Graphics g, string graphicString, Font originalFont, int containerWidth, int maxFontSize, int minFontSize, bool smallestOnFail )
    {
      Font testFont = null;
      for( var adjustedSize = maxFontSize; adjustedSize >= minFontSize; adjustedSize-- )
      {
        // A new Font is created for every size tried.
        testFont = new Font( originalFont.Name, adjustedSize, originalFont.Style );
        var adjustedSizeNew = g.MeasureString( graphicString, testFont );

        // Rounded measured width must be strictly less than the container width, so an exact fit
        // moves on to the next smaller size.
        if( containerWidth > Convert.ToInt32( adjustedSizeNew.Width ) )
          return testFont;
      }
      if( smallestOnFail )
      {
        return testFont;
      }
      return originalFont;
    }
  }
}
