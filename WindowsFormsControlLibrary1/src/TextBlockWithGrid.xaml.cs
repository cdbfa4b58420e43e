/*
 * Acts as its own data context so the XAML can bind to its four strings and four colors, and
 * measures an element's size in device pixels. GetElementPixelSize gets the device transform from
 * the element's presentation source, measures the element if it has no size yet, and scales that
 * size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace WindowsFormsControlLibrary1
{
    public partial class TextBlockWithGrid : UserControl
    {
        public System.Windows.Media.Color TextColorString1 { get; set; }
        public System.Windows.Media.Color TextColorString2 { get; set; }
        public System.Windows.Media.Color TextColorString3 { get; set; }
        public System.Windows.Media.Color TextColorString4 { get; set; }

        public string String1 { get; set; }
        public string String2 { get; set; }
        public string String3 { get; set; }
        public string String4 { get; set; }
        /// <summary>
        /// Written by the hosting control's CustSize setter; no code shown here reads it.
        /// </summary>
        public System.Windows.Size BoxSize;

        public TextBlockWithGrid()
        {
            InitializeComponent();
            DataContext = this;
        }

        public Size GetElementPixelSize(System.Windows.UIElement element)
        {
            Matrix transformToDevice;

            // The source exists only when the element is shown in a window; it supplies that
            // window's DIP to pixel transform.
            var presentationSource = PresentationSource.FromVisual(element);
            if (presentationSource != null)
            {
                transformToDevice = presentationSource.CompositionTarget.TransformToDevice;
            }
            else
            {
                // With no window yet, a temporary HwndSource supplies the transform and is
                // disposed right after it is read.
                using (var source = new HwndSource(new HwndSourceParameters()))
                {
                    transformToDevice = source.CompositionTarget.TransformToDevice;
                }
            }
            
            // A 0x0 DesiredSize means no measure pass has run; measuring with unlimited space
            // gives the element's natural size.
            if (element.DesiredSize == new Size())
            {
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            // Casting to Vector applies only the scale, not any offset; at a 1.5 scale a 100x20
            // DIP size becomes 150x30 pixels.
            return (Size)transformToDevice.Transform((System.Windows.Vector)element.DesiredSize);
        }
    }
}
