/*
 * Central palette of colours, fonts and a few layout settings, grouped into nested static classes
 * by the kind of control they style, plus two helpers that split a ContentAlignment into the
 * horizontal and vertical StringAlignment used by text formatting. All members are static fields
 * initialised once, in textual order, when the class is first touched. Several fields copy another
 * field's value at that moment, so later reassignment of the source does not flow to the copy.
 * Apart from one string, none of the fields are readonly, so any code in the assembly can restyle
 * controls by assigning them before those controls read the values; ImageButton reads the Button
 * group in its field initialisers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Util;

namespace IDTP.UI
{
    /// <summary>
    /// Internal, so only this assembly can read or reassign the palette even though every member is
    /// public.
    /// </summary>
    internal static partial class Skin
    {
        /// <summary>
        /// Three-argument Color.FromArgb makes each of these fully opaque, with alpha 255 and the
        /// given red, green and blue.
        /// </summary>
        public static Color WhiteText = Color.FromArgb(255, 255, 255);
        public static Color BlackText = Color.FromArgb(0, 0, 0);
        public static Color OrangeText = Color.FromArgb(245, 183, 15);
        public static Color BlueLightText = Color.FromArgb(151, 192, 219);
        public static Color RedLightText = Color.FromArgb(249, 78, 78);
        public static Color GreenText = Color.FromArgb(36, 194, 81);

        public static Color BlueLight = Color.FromArgb(40, 167, 239);
        public static Color BlueLightHower = Color.FromArgb(20,61,90);
        public static Color VersionTextColor = Color.FromArgb(78, 120, 152);

        public static Color BlueMediumLight = Color.FromArgb(23, 77, 112);
        public static Color BlueMediumDark = Color.FromArgb(19, 52, 75);
        public static Color BlueDark = Color.FromArgb(17, 41, 59);

        public static Color BlueSearchText = Color.FromArgb(151, 192, 219);
        
        public static Color LightBlueBackground = Color.FromArgb(234, 244, 250);
        public static Color LightBlueLines = Color.FromArgb(219, 237, 248);

        /// <summary>
        /// Holds the same value as LightBlueBackground but is a separate field, so reassigning one
        /// leaves the other unchanged.
        /// </summary>
        public static Color MainBackground = Color.FromArgb(234, 244, 250);
        public static Color ListBackground = Color.FromArgb(244, 248, 251);

        public static Color BlueButtonPressed = Color.FromArgb(36, 150, 214);
        public static Color BlueButtonHover = Color.FromArgb(43, 179, 255);
        public static Color ButtonSelected = Color.FromArgb(23, 78, 113);

        /// <summary>
        /// Source for many fields below and in the nested classes; Color is a struct, so each of
        /// them copies the value at initialisation rather than tracking this field.
        /// </summary>
        public static Color GlobalTextColor = Color.White;
        public static Color TenebrisTextColor = Color.Black;

        public static Color HeaderButton = Color.White;

        public static Color PhoneNumberColor = Color.Black;
        public static Color LightTextColor = Color.White;
        public static Color HighlightColor = Color.FromArgb(255, 114, 38);
        public static Color RegisterButtonColor = Color.White;

        public static Color ScrStatusAltTextColor = Color.Black;
        public static Color BtnCloseColor = Color.Transparent;
        public static Color ComboBackAndBorderColor = Color.FromArgb(75, 162, 205);
        public static Color LabelDisabledTextColor = Color.FromArgb(126, 187, 201);
        public static Color LineColor = Color.FromArgb(93, 172, 210);
        public static Color OverlayThreats = Color.FromArgb(255, 114, 38);
        /// <summary>
        /// Must stay above the next field: static initialisers run top to bottom, so moving it
        /// lower would let OverlayPart2AndNeedLicense read it while it is still null. It is the
        /// only readonly member here.
        /// </summary>
        public static readonly string ScreenBeforeCleanHtmlColor = "#83D0F7".ToLower();
        /// <summary>
        /// ColorTranslator.FromHtml parses the hexadecimal string form into a Color.
        /// </summary>
        public static Color OverlayPart2AndNeedLicense = ColorTranslator.FromHtml(ScreenBeforeCleanHtmlColor);
        /// <summary>
        /// Copies GlobalTextColor now; assigning GlobalTextColor later leaves this and
        /// ScanSpinnerColor unchanged.
        /// </summary>
        public static Color OverLayColor = GlobalTextColor;
        public static Color OverLayButton = Color.White;
        public static Color FlatAppearanceMouseOverBackColor = Color.FromArgb(255, 64, 64);
        public static Color FlatAppearanceMouseOverBackColorSettings = Color.WhiteSmoke;
        public static Color PopAboutTextColor = Color.FromArgb(75, 162, 205);
        public static Color TrackingWelcomeTextColor = Color.FromArgb(98, 115, 140);
        /// <summary>
        /// Two-argument FromArgb keeps the named colour's red, green and blue and replaces alpha
        /// with 60 of 255, about 24 percent opaque.
        /// </summary>
        public static Color TrackingOpacityColor = Color.FromArgb(60, Color.LightSlateGray);
        public static Color TrackingTitleColor = Color.FromArgb(75, 162, 205);
        public static Color WizardsTextColor = Color.FromArgb(98, 115, 140);
        public static Color ScanSpinnerColor = GlobalTextColor;
        public static Color TooltipBackColor = Color.FromArgb(232, 232, 232);
        public static Color GrayBorderColor = Color.FromArgb(122, 131, 145);
        public static Color UnderlineColor = Color.FromArgb(213, 97, 29);
        public static Color DetailsLink = Color.FromArgb(213, 97, 29);
        public static Color TrialScanPanelsTextColor = Color.FromArgb(245, 183, 15);

        public static Color ReviewLinksTextColor = Color.FromArgb(75, 162, 205);



        /// <summary>
        /// Holds one shared Font created at initialisation; every control that uses it draws with
        /// the same object, so disposing it through any one of them would break the others.
        /// </summary>
        public static class FontCustom
        {
            public static Font LctpFont = new Font("Trebuchet MS", 18, FontStyle.Bold);

        }
        /// <summary>
        /// TextColorValues reflects TenebrisTextColor only as it was when this nested class was
        /// initialised.
        /// </summary>
        public static class ScanElements
        {
            public static Color BackColorUserControl = Color.WhiteSmoke;

            public static Color TextColorValues = Skin.TenebrisTextColor;
            public static Color TextColorItems = Color.FromArgb(134, 139, 150);
            public static Color BordersAndBackColorAroundImages = Color.FromArgb(230, 232, 237);
            public static Color BackColorAroundValues = Color.FromArgb(247, 248, 249);
        }
        /// <summary>
        /// Five of the six colours copy GlobalTextColor, so they start identical and differ only
        /// once reassigned; ColorBlue is the one fixed value.
        /// </summary>
        public static class LabelCtpColor
        {
            public static Color ColorNeutral = Skin.GlobalTextColor;
            public static Color ColorGreen = Skin.GlobalTextColor;
            public static Color ColorOrange = Skin.GlobalTextColor;
            public static Color ColorOrangeDark = Skin.GlobalTextColor;
            public static Color ColorBlue = Color.FromArgb(93, 172, 210);
            public static Color ColorRed = Skin.GlobalTextColor;
            /// <summary>
            /// A shared Brush rather than a Color; like the font above, users must not dispose it.
            /// </summary>
            public static Brush ColorRedCryptedText = new SolidBrush(Skin.GlobalTextColor);
        }
        public static class Popup
        {
            public static Color ColorBackground = Color.FromArgb(255, 64, 64);
            public static Color PasswordPopupDomainBackColor = Color.FromArgb(74, 104, 112);
        }
        public static class List
        {
            public static Color BackgroundColor = Color.Transparent;
            public static Color HeaderColor = Color.FromArgb(93, 172, 210);
            public static Color HeaderClickedColor = Color.FromArgb(93, 172, 210);
            public static Color BorderColor = Color.FromArgb(129, 190, 220);
            public static Color ItemColor = Color.Black;
            public static Color GridColor = Color.FromArgb(129, 190, 220);
            public static Color SelectionColor = Color.FromArgb(100, 181, 219);
            public static Color SelectedTextColor = Skin.GlobalTextColor;
            /// <summary>
            /// Copies GridColor, which must stay declared earlier in this class, because a field
            /// initialiser that reads a later static field gets its default, Color.Empty.
            /// HotTrackingColor and SelectedItemColor depend on the same ordering.
            /// </summary>
            public static Color ColorGridColorHorizontal = GridColor;
            /// <summary>
            /// A float so it can be passed straight to a Pen width.
            /// </summary>
            public static float GridLineWidth = 1.0f;
            public static Color AsteriksColor = Color.FromArgb(245, 183, 15);
            public static Color BackColor = Color.FromArgb(93, 172, 210);
            public static Color LighterGridColor = Color.FromArgb(129, 190, 220);
            public static Color LighterHeaderColor = Color.FromArgb(93, 172, 210);
            public static Color LighterBorderColor = Color.FromArgb(129, 190, 220);
            public static Color LighterHeaderTextColor = Color.White;
            public static Color LighterItemColor = Skin.GlobalTextColor;
            public static Color SelectedItemColor = LighterHeaderColor;
            public static Color BlackTextColor = Color.Black;
            public static Color HotTrackingColor = HeaderColor;
        }
        /// <summary>
        /// Two independent sets of border, channel and thumb colours, one with a 2 suffix; nothing
        /// in this class chooses between them, so callers pick a set by name.
        /// </summary>
        public static partial class ScrollBar
        {
            public static Color BorderColor2 = Color.FromArgb(244, 245, 247);
            public static Color ChannelColor2 = Color.FromArgb(244, 245, 247);
            public static Color ThumbColor2 = Color.FromArgb(200, 203, 212);
            public static Color BorderColor = Color.Transparent;
            public static Color ChannelColor = Color.FromArgb(151, 192, 219);
            public static Color ThumbColor = Color.FromArgb(219, 237, 248);

        }
        /// <summary>
        /// Mixes layout switches with colours. Many entries copy LabelDisabledTextColor,
        /// GlobalTextColor or TenebrisTextColor from the outer class; reading them triggers the
        /// outer class's initialisation first, so the copies see assigned values regardless of
        /// which class is touched first.
        /// </summary>
        public static class Calendar
        {
            public static Color BorderColor = Color.FromArgb(221, 236, 240);
            public static Color TodayColor = Color.FromArgb(74, 104, 112);
            public static bool ShowToday = false;
            public static bool ShowWeekdays = true;
            public static int FirstDayOfWeek = 2;
            public static Color BackgroundColor = Color.WhiteSmoke;
            public static Color DayBackgroundColor = Color.WhiteSmoke;
            public static Color DayBorderColor = Color.Black;
            public static Color DayDateColor = LabelDisabledTextColor;
            public static Color DayTextColor = Skin.GlobalTextColor;
            public static Color DisabledBackColor = LabelDisabledTextColor;
            public static Color DisabledDateColor = Skin.GlobalTextColor;
            public static Color DisabledTextColor = LabelDisabledTextColor;
            public static Color FocusBackColor = Color.FromArgb(125, 164, 201);
            public static Color FocusBorderColor = Color.FromArgb(125, 164, 201);
            public static Color FocusDateColor = Color.Black;
            public static Color FocusTextColor = Color.Black;
            public static Color SelectedBackColor = Color.FromArgb(224, 232, 246);
            public static Color SelectedBorderColor = LabelDisabledTextColor;
            public static Color SelectedDateColor = Skin.TenebrisTextColor;
            public static Color SelectedTextColor = Skin.GlobalTextColor;
            public static Color TrailingBackColor = LabelDisabledTextColor;
            public static Color TrailingDateColor = Color.FromArgb(183, 201, 206);
            public static Color TrailingTextColor = Color.DarkGray;
            public static Color WeekendBackColor = Color.WhiteSmoke;
            public static Color WeekendDateColor = Color.MidnightBlue;
            public static Color WeekendTextColor = Skin.GlobalTextColor;
            public static Color WeekdaysColor = Color.FromArgb(230, 239, 249);
            public static Color WeekdaysBorderColor = Color.FromArgb(230, 239, 249);
            public static Color WeekdaysTextColor = Skin.TenebrisTextColor;
            public static Color WeeknumbersBackColor = LabelDisabledTextColor;
            public static Color WeeknumbersBorderColor = LabelDisabledTextColor;
            public static Color WeeknumbersTextColor = Skin.GlobalTextColor;
            public static Color FooterBackColor = Color.FromArgb(230, 239, 249);
            public static Color FooterTextColor = Skin.TenebrisTextColor;
            public static Color HeaderBackColor = Color.FromArgb(230, 239, 249);
            public static Color HeaderTextColor = Skin.TenebrisTextColor;
        }
        /// <summary>
        /// Default caption colours for ImageButton, which reads TextColor, PressedTextColor,
        /// HoverTextColor and DisabledTextColor in its field initialisers. Normal, pressed and
        /// hover all start white, so unless they are reassigned a button's states differ in
        /// picture, not caption colour.
        /// </summary>
        public static class Button
        {
            public static Color TextColor = Color.White;
            public static Color DarkTextColor = Color.Black;
            public static Color DarkPressedTextColor = Color.Black;
            public static Color DarkHoverTextColor = Color.Black;
            public static Color ScanTextColor = Color.White;
            public static Color CleanTextColor = Color.White;
            public static Color PressedTextColor = Color.White;
            public static Color DisabledTextColor = Color.FromArgb(179, 179, 179);
            public static Color DisabledTextColorOrangeButton = Color.FromArgb(179, 179, 179);
            public static Color HoverTextColor = Color.White;
        }
        public static class CheckBox
        {
            public static Color NormalColor = Skin.GlobalTextColor;
            public static Color AlternateColor = Skin.GlobalTextColor;

            public static Color ForeColorDisabled = LabelDisabledTextColor;
        }

        public static partial class ComboBox
        {
            public static Color BorderColor = GlobalTextColor;
        }
        public static class RadioButton
        {
            /// <summary>
            /// Alpha 10 over the given colour, so the back colour is almost fully transparent and
            /// the parent shows through.
            /// </summary>
            public static Color BackColor = Color.FromArgb(10, Color.FromArgb(93, 172, 210));
            public static Color BorderColor = Color.FromArgb(230, 232, 237);
            public static Color CheckedBackColor = Color.FromArgb(100, 181, 219);
            public static Color MouseDownBackColor = Color.FromArgb(100, 181, 219);
            /// <summary>
            /// Four-argument FromArgb: alpha 60 first, then red, green and blue.
            /// </summary>
            public static Color MouseOverBackColor = Color.FromArgb(60, 100, 181, 219);
        }

        public static class SanboxAddButton
        {
            public static Color BackColor = Color.FromArgb(74, 104, 112);
            public static Color BorderColor = Color.FromArgb(129, 190, 220);
            /// <summary>
            /// Same light grey at alpha 40 for mouse down and 80 for mouse over, so hover shows
            /// more strongly than press.
            /// </summary>
            public static Color MouseDownBackColor = Color.FromArgb(40, 240, 240, 240);
            public static Color MouseOverBackColor = Color.FromArgb(80, 240, 240, 240);
        }
        public static class CustomFields
        {
            public static Color TextColor = Skin.GlobalTextColor;
            public static Color BackColor = Color.Transparent;
            public static Color HighlightColor = Skin.GlobalTextColor;
        }
        public static class DimForm
        {
            public static Color DimColor = Color.Black;
        }
        public static class ProgressBar
        {
            public static Color BorderColor = Color.FromArgb(75, 162, 205);
            public static Color BackColor = Color.FromArgb(230, 232, 237);
            public static Color ProgressColor = Color.FromArgb(75, 162, 205);
        }
        public static class Banner
        {
            public static Color SuccessColor = Color.FromArgb(135, 189, 66);
            public static Color FailedColor = Color.FromArgb(245, 183, 15);

        }
        public static class TextBox
        {
            public static Color TextColor = Color.Black;
            public static Color LightTextColor = Color.White;
            public static Color BackColor = Color.FromArgb(213, 227, 24);
            public static Color PopupBackColor = Color.FromArgb(231, 241, 243);
            public static Color BackColorCategory = Color.FromArgb(231, 241, 243);
            public static Color BackColorRegister = Color.FromArgb(231, 241, 243);
            public static Color BorderColor = Color.FromArgb(56, 139, 181);
            public static Color SelectionColor = Color.FromArgb(129, 190, 220);


        }

        public static class UserGuide
        {
            public static Color TextColor = Color.Black;
            public static Color FocusedColor = Color.FromArgb(235, 171, 26);
            public static Color BackColorUserGuide = Color.FromArgb(235, 236, 238);
        }



        /// <summary>
        /// Maps the row of a ContentAlignment: Top to Near, Middle to Center, Bottom to Far. Any
        /// value outside the nine named members, such as a combination of flags, matches no case
        /// and keeps the initial Near. Example: BottomCenter gives Far, putting the text against
        /// the bottom of the layout rectangle.
        /// </summary>
        public static StringAlignment ConvertContentAlignmentToVerticalStringAlignment(ContentAlignment alignment)
        {
            var stringAlignment = StringAlignment.Near;

            switch (alignment)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.TopCenter:
                case ContentAlignment.TopRight:
                    stringAlignment = StringAlignment.Near;
                    break;

                case ContentAlignment.MiddleLeft:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.MiddleRight:
                    stringAlignment = StringAlignment.Center;
                    break;

                case ContentAlignment.BottomLeft:
                case ContentAlignment.BottomCenter:
                case ContentAlignment.BottomRight:
                    stringAlignment = StringAlignment.Far;
                    break;
            }

            return stringAlignment;
        }

        /// <summary>
        /// Same pattern for the column: Left to Near, Center to Center, Right to Far, with Near for
        /// unmatched values. Used together with the vertical helper, MiddleRight gives Far here and
        /// Center there, so in left-to-right layout the text hugs the right edge and is centred in
        /// height.
        /// </summary>
        public static StringAlignment ConvertContentAlignmentToHorizontalStringAlignment(ContentAlignment alignment)
        {
            var stringAlignment = StringAlignment.Near;

            switch (alignment)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.BottomLeft:
                    stringAlignment = StringAlignment.Near;
                    break;

                case ContentAlignment.TopCenter:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.BottomCenter:
                    stringAlignment = StringAlignment.Center;
                    break;

                case ContentAlignment.TopRight:
                case ContentAlignment.MiddleRight:
                case ContentAlignment.BottomRight:
                    stringAlignment = StringAlignment.Far;
                    break;
            }

            return stringAlignment;
        }
    }

}
