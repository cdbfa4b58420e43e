using System.Drawing;
using System;

namespace IDTP.UI
{
    static class Skin 
    {
        #region Colors

        /// <summary>
        /// Text box font and the form before clean
        /// </summary>
        public static Color GlobalWhiteColor = Color.FromArgb(250, 255, 255);
        /// <summary>
        /// Higlight: font of headings_g, titles, body text, label of labels: Enter a Phone Number, Enter the following code, Enter your Emear pass, ...
        /// </summary>
        public static Color GlobalTextColor = Color.FromArgb(33, 52, 84);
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
        /// Tenebris text color
        /// </summary>
        public static Color TenebrisTextColor = Color.Black;
        /// <summary>
        /// Zelena boja koja se pojavila u verzijama iznad 3.1.51.0 a takodje se koristi u polju Avupdates, Duplicates i sl.
        /// </summary>
        public static Color OnaNovaZelenaStoSePojavilaNaAvUpdates = Color.FromArgb(96, 184, 71);

        /// <summary>
        /// Boja slova na veicini buttons
        /// </summary>
        public static Color HeaderButton = Color.White;
        /// <summary>
        /// Boja teksta u logovnju ili registrovanju: Broj
        /// </summary>
        public static Color PhoneNumberColor = Color.White;
        /// <summary>
        /// Boja slova dugmeta za premium logovanje ili registrovanje 
        /// </summary>
        public static Color LightTextColor = Skin.GlobalTextColor;
        /// <summary>
        /// Boja donjeg dela Product Guide iznad forme i progress bara u register screensu
        /// Boja pop up prozora o Privacy policy-u i terms of service-u 
        /// </summary>
        public static Color HighlightColor = Color.FromArgb(244, 107, 28);
        /// <summary>
        /// Boja teksta unutar kruga na Register dugmetu
        /// </summary>
        public static Color RegisterButtonColor = Color.White;
        /// <summary>
        /// Parent Control - CtpButton: ForeColor kada i Enabled i Disable
        /// </summary>
        public static Color ScrStatusAltTextColor = Color.Black;
        /// <summary>
        /// Boja krstica za gasenje glavne forme - Close 
        /// </summary>
        public static Color BtnCloseColor = Color.Red;
        /// <summary>
        /// Boja bordera kod padajucih menija
        /// </summary>
        public static Color ComboBorderColor = Color.White;
        /// <summary>
        /// Boja pozadine i obruba kod registrovanog kompjutera na DarkWeb-u
        /// </summary>
        public static Color ComboBackAndBorderColor = Color.FromArgb(73, 106, 115);
        /// <summary>
        /// Label: I agree to..., Use this pc as backup
        /// </summary>
        public static Color LabelDisabledTextColor = Color.FromArgb(149, 162, 176);
        /// <summary>
        /// CtpLine: USERGUIDE, SETTINGS, LICENSE INFO horizontalna i vertikalna linija
        /// </summary>
        public static Color LineColor = Color.FromArgb(215, 215, 215);
        /// <summary>
        /// Overlay: Idtp logo color and OVERLAY ON line, color line on label
        /// </summary>
        public static Color OverlayThreats = Color.FromArgb(213, 97, 29);
        /// <summary>
        /// Overlay: Click for details
        /// </summary>
        public static Color OverlayClickText = Color.FromArgb(0, 176, 84);
        /// <summary>
        /// Overlay: Part 2 dela koji se pojavljuje kada NIE potpisana licenca/
        /// </summary>
        public static readonly string ScreenBeforeCleanHtmlColor = ("#f46b1c").ToLower();
        public static Color OverlayPart2AndNeedLicense = System.Drawing.ColorTranslator.FromHtml(ScreenBeforeCleanHtmlColor);
        /// <summary>
        /// OverlayColor, promenljiva boja, MDITabStrip: text color, Main form: Title bar text color
        /// </summary>
        public static Color OverLayColor = Skin.GlobalTextColor;
        /// <summary>
        /// OverAppliance, dugmad na overlay, MDITabStrip: inactive tab
        /// </summary>
        public static Color OverLayButton = Color.White;
        /// <summary>
        /// Side Panel button boja pozadine kada je misc nad njim
        /// </summary>
        public static Color FlatAppearanceMouseOverBackColor = Color.FromArgb(246, 248, 249);
        /// <summary>
        /// Wecome settings buttons/options
        /// </summary>
        public static Color FlatAppearanceMouseOverBackColorSettings = Color.WhiteSmoke;
        /// <summary>
        /// About App labels
        /// </summary>
        public static Color PopAboutTextColor = Color.FromArgb(244, 107, 28);
        /// <summary>
        /// About App Text: Privacy Policy
        /// </summary>
        public static Color UnderlineColor = Color.FromArgb(244, 107, 28);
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
        public static Color TrackingWelcomeTextColor = Color.FromArgb(98, 115, 140);
        public static Color TrackingOpacityColor = Color.FromArgb(60, Color.LightSlateGray);
        /// <summary>
        /// Text in wizards, like upgrade, HelpPack
        /// </summary>
        public static Color WizardsTextColor = Color.White;
        public static Color ResultDarkWebBorderColor = Color.FromArgb(206, 216, 221);
        public static Color WelcomeScreenColor = Color.White;
        public static Color SidePanelBackColor = Color.FromArgb(206, 216, 221);
        public static Color UserGuideLinks = Color.FromArgb(17, 53, 107);
        public static Color GlobalBlackTextColor = Color.FromArgb(22, 22, 23);
        public static Color ScanSpinnerColor = Color.White;
        public static Color TooltipBackColor = Color.FromArgb(206, 216, 221);
        public static Color GrayBorderColor = Color.FromArgb(122, 131, 145);
        /// <summary>
        /// Boja teksta Detaljnije u AV Proaktivnoj Zastiti,
        /// </summary>
        public static Color DetailsLink = Color.FromArgb(244, 107, 28);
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

        public static class FontCustom
        {
            public static Font LctpFont = new Font("Trebuchet MS", 18, FontStyle.Bold);
        }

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

        public static class LabelCtpColor
        {
            public static Color ColorNeutral = Color.FromArgb(17, 53, 107);
            public static Color ColorGreen = Color.FromArgb(17, 53, 107);
            public static Color ColorOrange = Color.FromArgb(17, 53, 107);
            public static Color ColorOrangeDark = Color.FromArgb(17, 53, 107);
            public static Color ColorRed = Color.FromArgb(17, 53, 107);
            public static Brush ColorRedCryptedText = new SolidBrush(Color.FromArgb(255, 76, 76));
        }

        public static class Popup
        {
            public static Color ColorBackground = Color.FromArgb(255, 64, 64);
            public static Color PasswordPopupDomainBackColor = Color.FromArgb(183, 33, 38);
        }

        public static class List
        {
            public static Color BackgroundColor = Color.Transparent;
            public static Color HeaderColor = Color.FromArgb(231, 241, 244);
            public static Color HeaderClickedColor = Color.FromArgb(204, 217, 232);
            public static Color BorderColor = Color.FromArgb(189, 211, 217);
            public static Color ItemColor = Skin.GlobalTextColor;
            public static Color GridColor = Color.FromArgb(189, 211, 217);
            public static Color SelectionColor = HeaderColor;
            public static Color SelectedTextColor = Skin.GlobalTextColor;
            public static Color ColorGridColorHorizontal = GridColor;
            public static float GridLineWidth = 4f;
            public static Color AsteriksColor = Color.FromArgb(244, 107, 28);
            public static Color BackColor = Color.FromArgb(224, 234, 236);
            
            public static Color LighterGridColor = Color.FromArgb(74, 104, 112);
            public static Color LighterHeaderColor = Color.FromArgb(76, 85, 100);
            public static Color LighterBorderColor = Color.FromArgb(59, 69, 81);
            public static Color LighterHeaderTextColor = Color.White;
            public static Color LighterItemColor = Color.FromArgb(97, 134, 170);

            public static Color SelectedItemColor = LighterHeaderColor;
            public static Color BlackTextColor = Color.Black;

            public static Color HotTrackingColor = HeaderColor;
        }

        public static class ScrollBar
        {
            public static Color BorderColor = Color.FromArgb(140, Color.FromArgb(189, 211, 217));
            public static Color ChannelColor = Color.FromArgb(48, 86, 154);
            public static Color ThumbColor = Color.FromArgb(149, 162, 176);

            public static Color BorderColorVpn = Color.FromArgb(140, 101, 110, 121);
            public static Color ChannelColorVpn = Color.FromArgb(40, Color.White);
            public static Color ThumbColorVpn = Color.FromArgb(80, 151, 159, 170);
        }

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
            public static Color DayDateColor = Skin.GlobalTextColor;
            public static Color DayTextColor = Skin.GlobalTextColor;

            public static Color DisabledBackColor = Skin.LabelDisabledTextColor;
            public static Color DisabledDateColor = Skin.LabelDisabledTextColor;
            public static Color DisabledTextColor = Skin.LabelDisabledTextColor;

            public static Color FocusBackColor = Color.FromArgb(125, 164, 201);
            public static Color FocusBorderColor = Color.FromArgb(125, 164, 201);
            public static Color FocusDateColor = Color.Black;
            public static Color FocusTextColor = Color.Black;

            public static Color SelectedBackColor = Color.FromArgb(224, 232, 246);
            public static Color SelectedBorderColor = Skin.LabelDisabledTextColor;
            public static Color SelectedDateColor = Skin.GlobalTextColor;
            public static Color SelectedTextColor = Skin.GlobalTextColor;

            public static Color TrailingBackColor = Skin.LabelDisabledTextColor;
            public static Color TrailingDateColor = Color.FromArgb(183, 201, 206);
            public static Color TrailingTextColor = Color.DarkGray;

            public static Color WeekendBackColor = Color.WhiteSmoke;
            public static Color WeekendDateColor = Color.MidnightBlue;
            public static Color WeekendTextColor = Skin.GlobalTextColor;

            public static Color WeekdaysColor = Color.FromArgb(230, 239, 249);
            public static Color WeekdaysBorderColor = Color.FromArgb(230, 239, 249);
            public static Color WeekdaysTextColor = Skin.GlobalTextColor;

            public static Color WeeknumbersBackColor = Skin.LabelDisabledTextColor;
            public static Color WeeknumbersBorderColor = Skin.LabelDisabledTextColor;
            public static Color WeeknumbersTextColor = Skin.GlobalTextColor;

            public static Color FooterBackColor = Color.FromArgb(230, 239, 249);
            public static Color FooterTextColor = Skin.GlobalTextColor;

            public static Color HeaderBackColor = Color.FromArgb(230, 239, 249);
            public static Color HeaderTextColor = Skin.GlobalTextColor;
        }

        public static class Button
        {
            public static Color TextColor = Color.White;
            public static Color DarkTextColor = Color.White;
            public static Color ScanTextColor = Color.White;
            public static Color CleanTextColor = Color.White;
            public static Color PressedTextColor = Color.White;
            public static Color DisabledTextColor = Color.White;
            public static Color DisabledTextColorOrangeButton = Color.FromArgb(149, 162, 176);
            public static Color HoverTextColor = Color.White;
        }

        public static class CheckBox
        {
            public static Color NormalColor = Skin.GlobalTextColor;
            public static Color AlternateColor = Skin.GlobalTextColor;
            public static Color ForeColorDisabled = Color.FromArgb(104, 104, 104);
        }

        public static class ComboBox
        {
            public static Color BorderColor = Color.FromArgb(189, 211, 217);

            public static Color BlueNormal = Color.FromArgb(47, 166, 222);
            public static Color BlueHover = Color.FromArgb(74, 188, 240);

            public static Color DisabledBorderColor = Color.FromArgb(149, 162, 176);
        }

        public static class RadioButton
        {
            public static Color BackColor = Color.FromArgb(10, Color.FromArgb(49, 155, 214));

            public static Color BorderColor = Color.FromArgb(224, 234, 236);

            public static Color CheckedBackColor = Color.FromArgb(21, 104, 224);
            public static Color MouseDownBackColor = Color.FromArgb(12, 94, 211); 
            public static Color MouseOverBackColor = Color.FromArgb(57, 128, 230);
        }

        public static class SanboxAddButton
        {
            public static Color BackColor = Color.FromArgb(40, 4, 4, 4);

            public static Color BorderColor = Color.FromArgb(80, 240, 240, 240);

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
            public static Color BorderColor = Color.FromArgb(104, 104, 104);
            public static Color BackColor = Color.FromArgb(104, 104, 104);
            public static Color ProgressColor = Color.White;
        }

        public static class Banner
        {
            public static Color SuccessColor = Color.FromArgb(102, 179, 69);
            public static Color FailedColor = Color.FromArgb(183, 33, 38);
        }

        public static class TextBox
        {
            public static Color BorderColor = Color.White;
            public static Color TextColor = Color.Black;
            public static Color LightTextColor = Skin.GlobalTextColor;
            public static Color BackColor = Color.FromArgb(206, 216, 221);
            public static Color BackColorCategory = Color.FromArgb(206, 216, 221);
            public static Color BackColorRegister = Color.FromArgb(206, 216, 221);
            public static Color SelectionColor = Color.FromArgb(129, 190, 220);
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

        /// <summary>
        /// Align text vertically
        /// </summary>
        public static System.Drawing.StringAlignment ConvertContentAlignmentToVerticalStringAlignment(System.Drawing.ContentAlignment alignment)
        {
            System.Drawing.StringAlignment result = System.Drawing.StringAlignment.Near;

            switch (alignment)
            {
                case System.Drawing.ContentAlignment.TopLeft:
                case System.Drawing.ContentAlignment.TopCenter:
                case System.Drawing.ContentAlignment.TopRight:
                    {
                        result = System.Drawing.StringAlignment.Near;
                    } break;

                case System.Drawing.ContentAlignment.MiddleLeft:
                case System.Drawing.ContentAlignment.MiddleCenter:
                case System.Drawing.ContentAlignment.MiddleRight:
                    {
                        result = System.Drawing.StringAlignment.Center;
                    } break;

                case System.Drawing.ContentAlignment.BottomLeft:
                case System.Drawing.ContentAlignment.BottomCenter:
                case System.Drawing.ContentAlignment.BottomRight:
                    {
                        result = System.Drawing.StringAlignment.Far;
                    } break;
            }

            return result;
        }

        /// <summary>
        /// Align text horizontally
        /// </summary>
        public static System.Drawing.StringAlignment ConvertContentAlignmentToHorizontalStringAlignment(System.Drawing.ContentAlignment alignment)
        {
            System.Drawing.StringAlignment result = System.Drawing.StringAlignment.Near;

            switch (alignment)
            {
                case System.Drawing.ContentAlignment.TopLeft:
                case System.Drawing.ContentAlignment.MiddleLeft:
                case System.Drawing.ContentAlignment.BottomLeft:
                    {
                        result = System.Drawing.StringAlignment.Near;
                    } break;

                case System.Drawing.ContentAlignment.TopCenter:
                case System.Drawing.ContentAlignment.MiddleCenter:
                case System.Drawing.ContentAlignment.BottomCenter:
                    {
                        result = System.Drawing.StringAlignment.Center;
                    } break;

                case System.Drawing.ContentAlignment.TopRight:
                case System.Drawing.ContentAlignment.MiddleRight:
                case System.Drawing.ContentAlignment.BottomRight:
                    {
                        result = System.Drawing.StringAlignment.Far;
                    } break;
            }

            return result;
        }
    }
}
