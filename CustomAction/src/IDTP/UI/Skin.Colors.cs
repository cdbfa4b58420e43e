using System.Drawing;
using System;

namespace IDTP.UI
{
    static partial class Skin
    {
        #region Colors

        /// <summary>
        /// Text box font and the form before clean
        /// </summary>
        public static Color GlobalWhiteColor = Color.FromArgb(250, 255, 255);
        /// <summary>
        /// Backcolor of Titles, labels.....
        /// </summary>
        public static Color GlobalLightBlueColor = Color.Black;
        /// <summary>
        /// HTML button color, First line params (Backcolor)
        /// </summary>
        public static Color GlobalNormalBlueColor = Color.FromArgb(21, 104, 224);
        /// <summary>
        /// Button border dark blue color and derived
        /// </summary>
        public static Color GlobalDarkBlueColor = Color.Black;
        /// <summary>
        /// Svi pressed buttons
        /// </summary>
        public static Color GlobalPressedBlueColor = Color.FromArgb(30, 130, 184);
        /// <summary>
        /// Svetlo plava boja
        /// </summary>
        public static Color GlobalBlueColor = Color.FromArgb(82, 135, 166);
        /// <summary>
        /// Red / Warning status color
        /// </summary>
        public static Color GlobalRedColor = Color.FromArgb(199, 40, 26);
        /// <summary>
        /// VPN menu spec color
        /// </summary>
        public static Color MenuTextWhite = Color.FromArgb(235, 255, 255);
        /// <summary>
        /// VPN menu spec color
        /// </summary>
        public static Color SelectedVPNMenu = Color.FromArgb(214, 233, 247);
        /// <summary>
        /// Zelena boja koja se pojavila u verzijama iznad 3.1.51.0 a takodje se koristi u polju Avupdates, Duplicates i sl.
        /// </summary>
        public static Color OnaNovaZelenaStoSePojavilaNaAvUpdates = Color.FromArgb(96, 184, 71);
        /// <summary>
        /// Boja bordera kod padajucih menija
        /// </summary>
        public static Color ComboBorderColor = Color.White;
        /// <summary>
        /// Overlay: Click for details
        /// </summary>
        public static Color OverlayClickText = Color.FromArgb(0, 176, 84);
        /// <summary>
        /// Vpn notes
        /// </summary>
        public static Color PopVpnColor = Color.FromArgb(244, 107, 28);
        /// <summary>
        /// In UserGuide link that is focused
        /// </summary>
        public static Color UserGuideFocused = Color.FromArgb(244, 107, 28);
        /// <summary>
        /// Corner text, User email
        /// </summary>
        public static Color TrialTextColor = Color.FromArgb(244, 107, 28);
        /// <summary>
        /// ProgressBar PercentLabel,
        /// </summary>
        public static Color GlobalGreenTextColor = Color.FromArgb(244, 107, 28);
        public static Color ResultDarkWebBorderColor = Color.FromArgb(206, 216, 221);
        public static Color WelcomeScreenColor = Color.White;
        public static Color SidePanelBackColor = Color.FromArgb(206, 216, 221);
        public static Color UserGuideLinks = Color.FromArgb(17, 53, 107);
        public static Color GlobalBlackTextColor = Color.FromArgb(22, 22, 23);
        /// <summary>
        /// AntiPhishing Slot
        /// </summary>
        public static Color ApDisabled = Color.FromArgb(183, 32, 36);
        /// <summary>
        /// AntiPhishing Slot
        /// </summary>
        public static Color ApEnabled = Color.FromArgb(96, 184, 71);
        /// <summary>
        /// Green HTML button colors
        /// </summary>
        public static Color GreenNormalColor = Color.FromArgb(47, 191, 98);
        public static Color GreenHoverColor = Color.FromArgb(57, 201, 108);
        public static Color GreenPressedColor = Color.FromArgb(37, 181, 88);
        /// <summary>
        /// Blue HTML button colors
        /// </summary>
        public static Color BlueNormalColor = Color.FromArgb(21, 104, 224);
        public static Color BlueHoverColor = Color.FromArgb(31, 114, 234);
        public static Color BluePressedColor = Color.FromArgb(11, 94, 214);
        /// <summary>
        /// Red HTML button colors
        /// </summary>
        public static Color RedNormalColor = Color.FromArgb(199, 40, 26);
        public static Color RedHoverColor = Color.FromArgb(209, 50, 36);
        public static Color RedPressedColor = Color.FromArgb(189, 30, 16);
        /// <summary>
        /// Progress bar
        /// </summary>
        public static Color ProgressColor = Color.FromArgb(47, 191, 98);

        public static Color BackColorAllForms = Color.White;
        #endregion

        public static class RegisterScreensHtmlColors
        {
            public static readonly string HtmlLabelHighlightLabelNameColor = "#11356b".ToLower();
            public static readonly string HtmlLabelTextColor = "#f46b1c".ToLower();
            public static Color OverlayPart2AndNeedLicense = System.Drawing.ColorTranslator.FromHtml(HtmlLabelHighlightLabelNameColor);
        }

        public static class ColorsForCalvetroCustomControls
        {
            public static Color ColorNormal = Color.FromArgb(21, 104, 224);
            public static Color ColorHover = Color.FromArgb(57, 128, 230);
            public static Color ColorPress = Color.FromArgb(21, 104, 224);
        }

        public static partial class ScrollBar
        {
            public static Color BorderColorVpn = Color.FromArgb(140, 101, 110, 121);
            public static Color ChannelColorVpn = Color.FromArgb(40, Color.White);
            public static Color ThumbColorVpn = Color.FromArgb(80, 151, 159, 170);
        }

        public static partial class ComboBox
        {
            public static Color BlueNormal = Color.FromArgb(47, 166, 222);
            public static Color BlueHover = Color.FromArgb(74, 188, 240);

            public static Color DisabledBorderColor = Color.FromArgb(149, 162, 176);
        }
        public static class DarkWebColors
        {
            public static Color TextBoxColor = Color.FromArgb(255, 15, 46, 92);

            public static Color CheckBoxTextColorChecked = Color.Black;

            public static Color CheckBoxTextColorUnChecked = Color.Black;

            public static Color CheckBoxBackColorChecked = Color.White;

            public static Color CheckBoxBackColorUnChecked = Color.Transparent;

            public static Color GlobalColor = ColorTranslator.FromHtml("#11356B");

            public static Color DarkWebGreen = ColorTranslator.FromHtml("#f46b1c");

            public static Color DarkWebYellow = ColorTranslator.FromHtml("#ffb127");
        }

        public static class VpnColors
        {
            public static Color BordersAndBackColorAroundImages = Color.White;

            public static Color TextColorItems = Color.Black;

            public static Color BackColorAroundValues = Color.White;

            public static Color BackColorUserControl = Color.White;
        }

        public static class DarkWebVerifyProColors
        {
            public static Color GrayColor = Color.FromArgb(149, 162, 176);

            public static Color OrangeColor = Color.FromArgb(43, 147, 209);

            public static Color BorderAndLinesColor = Color.FromArgb(213, 223, 227);
        }
    }
}
