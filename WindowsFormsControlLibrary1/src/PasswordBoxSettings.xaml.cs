/*
 * Wraps the password box declared in the XAML and exposes its colors and password through
 * properties, each setter writing to the box. The constructor builds the XAML tree and then
 * subscribes to PasswordChanged, so every change to the password raises TextBoxChanged. The brush
 * getters return the last value stored in a field, not the box's current brush. A brush applied to
 * the box in XAML therefore reads back as null until code sets it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WindowsFormsControlLibrary1
{
    /// <summary>
    /// Interaction logic for PasswordBoxSettings.xaml
    /// </summary>
    public partial class PasswordBoxSettings : UserControl
    {
        /// <summary>
        /// Raised for every password change, whether typed or cleared; the sender is the inner
        /// password box, not this control, and the args carry no data.
        /// </summary>
        public event EventHandler<EventArgs> TextBoxChanged;
        private Brush _backgroundColorBrush; // Note: this need to be initialized in code. Do not initiate Here!
        private Brush _foregroundColorBrush; // Note: this need to be initialized in code. Do not initiate Here!
        
        /// <summary>
        /// Last brush given to CaretColor; null until a setter runs, and never read back from the
        /// box.
        /// </summary>
        private SolidColorBrush _caretBrush;
        private SolidColorBrush _selectedTextColor;

        public PasswordBoxSettings()
        {
            // Must run before the subscription below, because passwordBox only exists once
            // InitializeComponent has built the tree.
            InitializeComponent();
            passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            TextBoxChanged?.Invoke(sender, EventArgs.Empty);
        }

        public Brush ForeColor
        {
            get
            {
                return _foregroundColorBrush;
            }
            set
            {
                _foregroundColorBrush = value;
                // When the box is absent only the field changes, and nothing re-applies the stored
                // brush later.
                if (passwordBox != null)
                {
                    passwordBox.Foreground = _foregroundColorBrush;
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
                if (passwordBox != null)
                {
                    passwordBox.Background = _backgroundColorBrush;
                }
            }
        }

        public string Text
        {
            // Reads the box's live password each time; there is no cached copy and no setter.
            get { return passwordBox.Password; }
        }

        public SolidColorBrush CaretColor
        {
            get
            {
                return _caretBrush;
            }

            set
            {
                // The test compares references, so setting the same brush instance does nothing,
                // while a new brush of equal color is still applied.
                if (_caretBrush != value)
                {
                    _caretBrush = value;
                    if (passwordBox != null)
                    {
                        passwordBox.CaretBrush = _caretBrush;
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
                    if (passwordBox != null)
                    {
                        passwordBox.SelectionBrush = _selectedTextColor;
                    }
                }
            }
        }

        /// <summary>
        /// When passwordBox is null the call is skipped and nothing happens.
        /// </summary>
        public void Clear()
        {
            passwordBox?.Clear();
        }
    }
}
