/*
 * Runs a WPF options panel whose toggles form exclusive groups and reports changes through three
 * events. The two mode toggles exclude each other and show ModePanel while one is checked, the
 * disable toggle clears both, and the Full, Half and Quarter toggles act like radio buttons. Size
 * toggles and the X and Y sliders raise ValueChanged, mode and disable clicks raise StateChanged,
 * and the reset button raises ModeChanged. Hosts read and set toggles through the exposed
 * properties, then call ResetToDefaults or SyncToggleStates to bring the controls into a known
 * state.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace App.Detection
{
    /// <summary>
    ///     Interaction logic for OptionsPanel.xaml
    /// </summary>
    public partial class OptionsPanel : UserControl
    {
        /// <summary>
        /// Each event starts with an empty handler, so it has a delegate to invoke even before any
        /// subscriber.
        /// </summary>
        public event EventHandler ValueChanged = (sender, e) => { };
        public event EventHandler ModeChanged = (sender, e) => { };
        public event EventHandler StateChanged = (sender, e) => { };

        public void AddValueChanged(EventHandler handler) { ValueChanged += handler; }
        public void RemoveValueChanged(EventHandler handler) { ValueChanged -= handler; }
        public void AddModeChanged(EventHandler handler) { ModeChanged += handler; }
        public void RemoveModeChanged(EventHandler handler) { ModeChanged -= handler; }
        public void AddStateChanged(EventHandler handler) { StateChanged += handler; }
        public void RemoveStateChanged(EventHandler handler) { StateChanged -= handler; }

        /// <summary>
        /// These expose the inner toggles under other names. Setting IsChecked through them raises
        /// no Click, so the exclusivity rules and events below do not run.
        /// </summary>
        public System.Windows.Controls.Primitives.ToggleButton BlurCheckBox { get { return FirstModeToggle; } }
        public System.Windows.Controls.Primitives.ToggleButton EraseCheckBox { get { return SecondModeToggle; } }
        public System.Windows.Controls.Primitives.ToggleButton MaskCheckBox { get { return DisableToggle; } }
        public CheckBox AutoAdvanceCheckBox { get { return AdvancedCheckBox; } }

        public OptionsPanel()
        {
            InitializeComponent();
        }

        private void FirstModeToggle_Click(object sender, RoutedEventArgs e)
        {
            if ((bool) FirstModeToggle.IsChecked)
            {
                SecondModeToggle.IsChecked = false;
                ModePanel.Visibility = Visibility.Visible;
            }
            else ModePanel.Visibility = Visibility.Collapsed;

            // StateChanged fires whether the toggle ended checked or unchecked.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void AdvancedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            AdvancedPanel.Visibility = (bool) AdvancedCheckBox.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SecondModeToggle_Click(object sender, RoutedEventArgs e)
        {
            if ((bool) SecondModeToggle.IsChecked)
            {
                FirstModeToggle.IsChecked = false;
                ModePanel.Visibility = Visibility.Visible;
            }
            else ModePanel.Visibility = Visibility.Collapsed;

            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ResetToDefaults()
        {
            AdvancedPanel.Visibility = Visibility.Collapsed;
            // Setting IsChecked in code raises no Click, so no events fire here and ModePanel
            // keeps whatever visibility it had.
            FirstModeToggle.IsChecked = true;
            SecondModeToggle.IsChecked = false;
            AdvancedCheckBox.IsChecked = false;
            DisableToggle.IsChecked = false;
        }

        private void XSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // The reset button only raises ModeChanged and does not change any control itself.
            ModeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void FullToggle_Click(object sender, RoutedEventArgs e)
        {
            HalfToggle.IsChecked = false;
            QuarterToggle.IsChecked = false;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void QuarterToggle_Click(object sender, RoutedEventArgs e)
        {
            HalfToggle.IsChecked = false;
            FullToggle.IsChecked = false;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void HalfToggle_Click(object sender, RoutedEventArgs e)
        {
            QuarterToggle.IsChecked = false;
            FullToggle.IsChecked = false;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void DisableToggle_Click(object sender, RoutedEventArgs e)
        {
            // Both mode toggles are cleared on every click, but StateChanged fires only when the
            // disable toggle ends unchecked, and ModePanel visibility is left as it is.
            FirstModeToggle.IsChecked = false;
            SecondModeToggle.IsChecked = false;
            if (DisableToggle.IsChecked == false) StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void YSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-runs the click handler of each checked size toggle so that at most one stays checked,
        /// with Quarter winning over Half and Half over Full. For example, with Half and Full
        /// checked, Quarter is skipped, Half's handler clears Full, and the Full check then fails,
        /// leaving Half and one ValueChanged. With none checked, nothing changes and no event is
        /// raised.
        /// </summary>
        public void SyncToggleStates()
        {
            if ((bool) QuarterToggle.IsChecked) QuarterToggle_Click(this, new RoutedEventArgs());
            if ((bool) HalfToggle.IsChecked) HalfToggle_Click(this, new RoutedEventArgs());
            if ((bool) FullToggle.IsChecked) FullToggle_Click(this, new RoutedEventArgs());
        }
    }
}
