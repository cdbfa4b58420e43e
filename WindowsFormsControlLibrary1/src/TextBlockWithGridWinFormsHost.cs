/*
 * Hosts one TextBlockWithGrid inside a Windows Forms ElementHost and exposes its text, four
 * strings, four colors and a bold flag as plain properties a Forms form can set. Each property
 * passes its value to the inner control, and the getters return an empty or default value if that
 * control is null. The strings and colors are only stored when set. The text block shows them only
 * after UpdateText rebuilds its runs, so callers set them first and then call UpdateText. CustSize
 * then reports the text block's measured size in device pixels, while TextValue replaces all runs
 * with plain text.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Forms.Integration;

namespace WindowsFormsControlLibrary1
{
    /// <summary>
    /// These attributes name the Forms design-time designer and the code serializer, so the host
    /// can be placed and its properties saved like a Forms control.
    /// </summary>
    [Designer("System.Windows.Forms.Design.ControlDesigner, System.Design")]
    [DesignerSerializer("System.ComponentModel.Design.Serialization.TypeCodeDomSerializer , System.Design", "System.ComponentModel.Design.Serialization.CodeDomSerializer, System.Design")]
    public class TextBlockWithGridWinFormsHost : ElementHost
    {
        public TextBlockWithGridWinFormsHost()
        {
            // With AutoSize on, the host sizes itself to the WPF child's desired size.
            AutoSize = true;
            // The field initializer has already run at this point, so the child being assigned
            // already exists.
            Child = this.TextBlockWithGrid;
            // Forms padding, in pixels: nothing on the left and top, 5 on the right and bottom.
            this.Margin = new System.Windows.Forms.Padding(0, 0, 5, 5);
        }

        /// <summary>
        /// The single hosted control, created along with the host; it is null only if a derived
        /// class clears it, which is the case the getters guard against.
        /// </summary>
        protected TextBlockWithGrid TextBlockWithGrid = new TextBlockWithGrid();

        public System.Windows.Size CustSize
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    // Measures only the inner textBlock, not the whole control, so the grid around
                    // it is not counted.
                    return this.TextBlockWithGrid.GetElementPixelSize(this.TextBlockWithGrid.textBlock);
                }
                else
                {
                    return new System.Windows.Size();
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    // This only stores BoxSize on the inner control; the getter ignores it and
                    // keeps returning the measured size.
                    this.TextBlockWithGrid.BoxSize = value;
                }
            }

        }

        public string TextValue
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.textBlock.Text;
                }
                else
                {
                    return String.Empty;
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    // Setting Text replaces every inline with one plain run, so the colored runs
                    // from UpdateText are lost.
                    this.TextBlockWithGrid.textBlock.Text = value;
                }
            }
        }

        public System.Windows.Media.Color TextColorString1
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.TextColorString1;
                }
                else
                {
                    // The default Color has all four channels at zero, which is transparent black.
                    return new System.Windows.Media.Color();
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    // The color is stored only; the text shows it once UpdateText builds the runs
                    // again.
                    this.TextBlockWithGrid.TextColorString1 = value;
                }
            }
        }

        public System.Windows.Media.Color TextColorString2
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.TextColorString2;
                }
                else
                {
                    return new System.Windows.Media.Color();
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    this.TextBlockWithGrid.TextColorString2 = value;
                }
            }
        }

        public System.Windows.Media.Color TextColorString3
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.TextColorString3;
                }
                else
                {
                    return new System.Windows.Media.Color();
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    this.TextBlockWithGrid.TextColorString3 = value;
                }
            }
        }

        /// <summary>
        /// Kept on the host itself, not on the inner control, and read only by UpdateText.
        /// </summary>
        public bool AddBoldStyleToString1 { get; set; }

        public System.Windows.Media.Color TextColorString4
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.TextColorString4;
                }
                else
                {
                    return new System.Windows.Media.Color();
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    this.TextBlockWithGrid.TextColorString4 = value;
                }
            }
        }

        public string String1
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.String1;
                }
                else
                {
                    // With no inner control, the getter returns an empty string rather than null.
                    return String.Empty;
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    // Stored only; the text block shows it after the next UpdateText.
                    this.TextBlockWithGrid.String1 = value;
                }
            }
        }

        public string String2
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.String2;
                }
                else
                {
                    return String.Empty;
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    this.TextBlockWithGrid.String2 = value;
                }
            }
        }


        public string String3
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.String3;
                }
                else
                {
                    return String.Empty;
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    this.TextBlockWithGrid.String3 = value;
                }
            }
        }

        public string String4
        {
            get
            {
                if (this.TextBlockWithGrid != null)
                {
                    return this.TextBlockWithGrid.String4;
                }
                else
                {
                    return String.Empty;
                }
            }
            set
            {
                if (this.TextBlockWithGrid != null)
                {
                    this.TextBlockWithGrid.String4 = value;
                }
            }
        }

        /// <summary>
        /// Rebuilds the text block as four runs, String1 to String4, each drawn in its own color.
        /// Only the first run may be bold and use its own font.
        /// </summary>
        public void UpdateText()
        {
            FontFamily fontFam;
                
            // Bold sets the first run in Trebuchet MS with a bold weight; it takes the control's
            // font family otherwise.
            if (this.AddBoldStyleToString1)
            {
                fontFam = new FontFamily("Trebuchet MS");
            }
            else
            {
                fontFam = this.TextBlockWithGrid.FontFamily;
            }

            // Clearing first lets repeated calls replace the runs instead of adding to them;
            // without it, two calls would show eight runs.
            this.TextBlockWithGrid.textBlock.Inlines.Clear();

            this.TextBlockWithGrid.textBlock.Inlines.Add(new Run(this.String1)
            {
                FontFamily = fontFam,
                FontWeight = this.AddBoldStyleToString1 ? FontWeights.Bold : this.TextBlockWithGrid.FontWeight,
                Foreground = new SolidColorBrush(this.TextColorString1)
            });

            // Runs two to four set only Foreground, so they take their font family and weight from
            // the text block.
            this.TextBlockWithGrid.textBlock.Inlines.Add(new Run(this.String2)
            {
                Foreground = new SolidColorBrush(this.TextColorString2)
            });
            this.TextBlockWithGrid.textBlock.Inlines.Add(new Run(this.String3)
            {
                Foreground = new SolidColorBrush(this.TextColorString3)
            });
            this.TextBlockWithGrid.textBlock.Inlines.Add(new Run(this.String4)
            {
                Foreground = new SolidColorBrush(this.TextColorString4)
            });

            // Runs any pending layout now, so a CustSize read right after sees the DesiredSize of
            // the new runs.
            this.TextBlockWithGrid.textBlock.UpdateLayout();
        }
    }
}
