/*
 * Declares the kinds of feature button and lets an ImageButton shrink a font step by step until a
 * string fits a given width.
 */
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

  public partial class ImageButton
  {
    public bool VpnGetUSerInfoRunning { get; set; }

    /// <summary>
    /// Steps whole sizes down from maxFontSize to minFontSize and returns the first whose rounded
    /// measured width is strictly below containerWidth. With max 12, min 8 and width 100, a 12pt
    /// width of 104 fails and an 11pt width of 96 is returned.
    /// </summary>
    public Font GetAdjustedFont( Graphics g, string graphicString, Font originalFont, int containerWidth, int maxFontSize, int minFontSize, bool smallestOnFail )
    {
      Font testFont = null;
      for( var adjustedSize = maxFontSize; adjustedSize >= minFontSize; adjustedSize-- )
      {
        testFont = new Font( originalFont.Name, adjustedSize, originalFont.Style );
        var adjustedSizeNew = g.MeasureString( graphicString, testFont );

        if( containerWidth > Convert.ToInt32( adjustedSizeNew.Width ) )
          return testFont;
      }
      // With the original size already below minFontSize no size was tried, so the original
      // font is kept.
      if( smallestOnFail && testFont != null )
      {
        // After a full run testFont holds the minFontSize font, which did not fit.
        return testFont;
      }
      return originalFont;
    }
  }
}
