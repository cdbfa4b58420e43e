/*
 * Wraps the text box declared in the XAML and exposes its colors, text, selection start and caret
 * and selection brushes as properties that write through to the box. The constructor builds the
 * tree, subscribes to TextChanged and saves the starting selection position. Every text change,
 * typed or set in code, raises TextBoxChanged with the inner box as sender. SetReadyOnlyValue
 * switches read-only on or off and focuses the box when editing is enabled; a double click
 * anywhere on the control selects all text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WindowsFormsControlLibrary1
{
    /// <summary>
    /// Interaction logic for TextBoxAbout.xaml
    /// </summary>
    public partial class TextBoxAbout : UserControl
    {
        public TextBoxAbout()
        {
            InitializeComponent();
            txtBox.TextChanged += OnTextBoxChanged;
            // This is the fallback SelectionStart returns only when txtBox is null.
            _txtBoxSelectionStart = txtBox.SelectionStart;
        }
        
        private Brush _borderColorBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        private Brush _backgroundColorBrush; // Note: this need to be initialized in code. Do not initiate Here!
        private Brush _foregroundColorBrush; // Note: this need to be initialized in code. Do not initiate Here!
        /// <summary>
        /// Written by the Text setter; the getter never reads it and returns the box's text
        /// instead.
        /// </summary>
        private string _text;
        private int _txtBoxSelectionStart;
        private SolidColorBrush _caretBrush;
        private SolidColorBrush _selectedTextColor;

        public Brush ForeColor
        {
            get
            {
                return _foregroundColorBrush;
            }
            set
            {
                _foregroundColorBrush = value;
                if (txtBox != null)
                {
                    txtBox.Foreground = _foregroundColorBrush;
                }
            }
        }

        public Brush BackColor
        {
            get
            {
                return _backgroundColorBrush;
            }
            set
            {
                _backgroundColorBrush = value;
                if (txtBox != null)
                {
                    txtBox.Background = _backgroundColorBrush;
                }
            }
        }

        public string Text
        {
            get
            {
                if (txtBox != null)
                {
                    return txtBox.Text;
                }
                return string.Empty;
            }

            // The text is written only when it differs from the box's text, which avoids a
            // TextChanged event for the same value.
            set
            {
                if (value != Text)
                {
                    _text = value;
                    if (txtBox != null)
                    {
                        txtBox.Text = _text;
                    }
                }
                // Runs even when the text did not change, so assigning the same text still moves
                // the caret to the end: for "abc" it goes to 3.
                if (txtBox != null)
                {
                    txtBox.CaretIndex = txtBox.Text.Length;
                }
                
            } 
        }
        
        /// <summary>
        /// The getter returns the inner box's live selection, so user clicks are reflected.
        /// </summary>
        public int SelectionStart
        {
            get
            {
                return txtBox != null ? txtBox.SelectionStart : _txtBoxSelectionStart;
            }
            set
            {
                // The value is stored as well, so the getter can return it if the box is ever
                // null.
                _txtBoxSelectionStart = value;
                if (txtBox != null)
                {
                    txtBox.SelectionStart = _txtBoxSelectionStart;
                }
            }
        }

        public SolidColorBrush CaretColor
        {
            get
            {
                return _caretBrush;
            }

            set
            {
                // References are compared, so only a different brush instance is applied to the
                // box.
                if (_caretBrush != value)
                {
                    _caretBrush = value;
                    if (txtBox != null)
                    {
                        txtBox.CaretBrush = _caretBrush;
                    }
                }
            }
        }

        public SolidColorBrush SelectedTextColor
        {
            get
            {
                return _selectedTextColor;
            }

            set
            {
                if (_selectedTextColor != value)
                {
                    _selectedTextColor = value;
                    if (txtBox != null)
                    {
                        txtBox.SelectionBrush = _selectedTextColor;
                    }
                }
            }
        }

        public void Clear()
        {
            txtBox?.Clear();
        }

        public event EventHandler<EventArgs> TextBoxChanged;

        /// <summary>
        /// Virtual, so a derived control can change how changes are reported; the text change
        /// details are dropped.
        /// </summary>
        protected virtual void OnTextBoxChanged(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            TextBoxChanged?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Passing false makes the box editable and moves keyboard focus into it; passing true only
        /// locks it and leaves focus where it is.
        /// </summary>
        public void SetReadyOnlyValue(bool value)
        {
            if (txtBox != null)
            {
                txtBox.IsReadOnly = value;
            }

            if (!value)
            {
                txtBox?.Focus();
            }
        }

        /// <summary>
        /// The base handler runs first; the control sees double clicks from anywhere inside it, the
        /// box included, and each one selects the whole text.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            txtBox.SelectAll();
        }
    }
}
