/*
 * Shows a list of SegmentItem tracks in a grid and reports user actions to its host through events
 * rather than acting on them itself. Alongside the list it keeps a working copy of the selected
 * track and a sorted set of RedactionEntry segments, which are filled by outside code through the
 * public field and gate playback. Most list changes end in Reset, which clears the segments, puts
 * placeholder values back on the selected item and refreshes the grid. TrackValueChanged carries a
 * location code: -2 after a valid selection, -1 after a delete, an invalid selection or a toggle
 * with no segments, or a popped segment key.
 */
using App;
using GalbeLor.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Detection
{
    /// <summary>
    /// Interaction logic for ItemControl.xaml
    /// </summary>
    public partial class TrackListControl : UserControl
    {
        /// <summary>
        /// Each event starts with an empty delegate, so PlayRequested can be invoked without a null
        /// check.
        /// </summary>
        public event EventHandler PlayRequested = delegate { };
        public event TrackValueHandler TrackValueChanged = delegate { };
        public event EventHandler ApplyRequested = delegate { };
        public event TrackIdHandler TrackRemoveRequested = delegate { };
        public event EventHandler SelectionChanged = delegate { };
        public event EventHandler ItemsChanged = delegate { };
        public event TrackFlagHandler TrackFlagChanged = delegate { };
        public event EventHandler ModeChanged = delegate { };

        public void AddPlayRequested(EventHandler handler) { PlayRequested += handler; }
        public void RemovePlayRequested(EventHandler handler) { PlayRequested -= handler; }
        public void AddTrackValueChanged(TrackValueHandler handler) { TrackValueChanged += handler; }
        public void RemoveTrackValueChanged(TrackValueHandler handler) { TrackValueChanged -= handler; }
        public void AddApplyRequested(EventHandler handler) { ApplyRequested += handler; }
        public void RemoveApplyRequested(EventHandler handler) { ApplyRequested -= handler; }
        public void AddTrackRemoveRequested(TrackIdHandler handler) { TrackRemoveRequested += handler; }
        public void RemoveTrackRemoveRequested(TrackIdHandler handler) { TrackRemoveRequested -= handler; }
        public void AddSelectionChanged(EventHandler handler) { SelectionChanged += handler; }
        public void RemoveSelectionChanged(EventHandler handler) { SelectionChanged -= handler; }
        public void AddItemsChanged(EventHandler handler) { ItemsChanged += handler; }
        public void RemoveItemsChanged(EventHandler handler) { ItemsChanged -= handler; }
        public void AddTrackFlagChanged(TrackFlagHandler handler) { TrackFlagChanged += handler; }
        public void RemoveTrackFlagChanged(TrackFlagHandler handler) { TrackFlagChanged -= handler; }

        /// <summary>
        /// loc is either a segment key or one of the codes -1 and -2 raised by the handlers below.
        /// </summary>
        public delegate void TrackValueHandler(string trackId, int loc);
        public delegate void TrackFlagHandler(string trackId, bool blur);
        public delegate void TrackIdHandler(string trackId);

        // Copy of all the current items to be used for display
        private List<SegmentItem> items;

        public List<SegmentItem> Tracks
        {
            get { return items; }
            set { items = value; }
        }

        public SortedDictionary<int, RedactionEntry> Segments;
        public SortedDictionary<int, RedactionEntry> Regions { get { return Segments; } }
        public List<SegmentItem> GetTracks() { return Tracks; }
        public void ClearTrackList() { Reset(); }
        public void ResetSelection() { init_item(); UpdateButtons(); }
        public System.Windows.Controls.Primitives.ToggleButton CircleCheckBox { get { return HeadTrackOnButton; } }

        // Selected item
        SegmentItem selectedItem;

        public TrackListControl()
        {
            this.InitializeComponent();
            // Init items list
            items = new List<SegmentItem>();
            // The grid is bound to a plain List, which raises no change notifications, so every
            // add or remove is followed by Reset, whose Items.Refresh redraws the grid.
            TrackGrid.ItemsSource = Tracks;
            // The placeholder name and id set here are the same values init_item restores after
            // each Reset.
            selectedItem = new SegmentItem(false, StringTable.GetString12(), StringTable.GetString439(), false);

            Segments = new SortedDictionary<int, RedactionEntry>();
        }
        public void ShowHeadTrackOn()
        {
            HeadTrackOnButton.IsChecked = true;
            HeadTrackOffButton.IsChecked = false;
        }
        public void AddTrack(SegmentItem data)
        {
            // The name is a StringTable prefix plus one more than the current count, so with two
            // tracks listed the new one is numbered 3.
            data.Itemname = (StringTable.GetString477() + (Tracks.Count + 1).ToString());
            Tracks.Add(new SegmentItem(data));
            Reset();
            // While at least one track is listed the list border is disabled; it is re-enabled
            // only when the list becomes empty.
            ListBorder.IsEnabled = false;
        }
        private void Delete_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row's DataContext is the SegmentItem it shows. Any exception, such as a null
                // res, ends the handler silently, and the events after the failing step are not
                // raised.
                var res = ((FrameworkElement)sender).DataContext as SegmentItem;

                Tracks.Remove(res);
                Reset();
                TrackValueChanged?.Invoke(res.TrackId, -1);
                if(Tracks.Count > 0)
                {
                    ListBorder.IsEnabled = false;
                }
                else
                {
                    ListBorder.IsEnabled = true;
                }
                ItemsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {

            }
        }
        private void AddHeadRect(object sender, RoutedEventArgs e)
        {
            if (Segments.Count > 0)
            {
                // Get the top of stack selected item
                int type = Segments.Keys.Last();
                // Pop it from stack
                Segments.Remove(type);
                TrackValueChanged?.Invoke(StringTable.GetString439(), type);
            }
            UpdateButtons();
        }
        public void PlayIfAllowed()
        {
            if (Segments.Count > 0)
            {
                // Playback goes ahead only if the dialog returns true; otherwise Reset discards
                // the pending segments and the selection.
                if (Helpers.ShowOk(StringTable.GetString204(), StringTable.GetString205(), 4,false))
                {
                    Play_Click(this, new RoutedEventArgs());
                }
                else
                {
                    Reset();
                }
            }
        }
        public void UpdateButtons()
        {
            // Play is available exactly when there is at least one segment, matching the guard
            // inside Play_Click.
            if (Segments.Count > 0)
            {
                PlayButton.IsEnabled = true;
            }
            else
            {
                PlayButton.IsEnabled = false;
            }
        }

        private void TrackData(object sender, RoutedEventArgs e)
        {
            try
            {
                var res = ((FrameworkElement)sender).DataContext as SegmentItem;
                // Only the request is raised; the track stays in Tracks until the host removes it.
                TrackRemoveRequested?.Invoke(res.TrackId);
            }
            catch (Exception ex)
            {

            }
        }

        public void ClearTracks()
        {
            Tracks.Clear();
            ListBorder.IsEnabled = true;
            Reset();
        }

        public void Reset()
        {
            init_item();
            Segments.Clear();
            // The segments are cleared before the refresh, so PlayButton becomes disabled on the
            // next UpdateButtons call.
            TrackGrid.Items.Refresh();
        }

        private void headrectTextblock_edit_mouseupEvent(object sender, MouseButtonEventArgs e)
        {
            // A right-button release does not change the selection; any other button selects the
            // grid's current row.
            if (e.ChangedButton == MouseButton.Right)
            {
                return;
            }

            int index_selected = TrackGrid.SelectedIndex;
            SelectTrack(index_selected);
        }
        public void SelectTrack(int index_selected)
        {
            // Reset runs first, so every selection, valid or not, leaves no segments behind.
            Reset();

            // Only indices from 0 to Count - 1 select a track; with three tracks, -1 or 3 fall to
            // the else branch and report -1.
            if (index_selected > -1 && Tracks.Count > index_selected)
            {
                TrackValueChanged?.Invoke(StringTable.GetString439(), -2);

                ListBorder.IsEnabled = false;

                // Getting data from the selected item
                selectedItem = new SegmentItem(Tracks[index_selected]);
                // The on toggle follows the track's flag, and off is checked when the flag is
                // false.
                HeadTrackOnButton.IsChecked = selectedItem.HeadTrackEnabled;
                if (HeadTrackOnButton.IsChecked == false)
                {
                    HeadTrackOffButton.IsChecked = true;
                }

                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                TrackValueChanged?.Invoke(StringTable.GetString439(), -1);
            }
            UpdateButtons();
        }

        /// <summary>
        /// Returns the instance that init_item and LoadTracks change in place, until SelectTrack
        /// assigns a new one.
        /// </summary>
        public SegmentItem GetSelectedTrack()
        {
            return selectedItem;
        }

        public string GetSelectedTrackId()
        {
            return selectedItem.TrackId;
        }

        private void init_item()
        {
            selectedItem.Itemname = StringTable.GetString12();
            selectedItem.TrackId = StringTable.GetString439();
        }

        public void LoadTracks(string tid)
        {
            selectedItem.TrackId = tid;
        }
        public void RefreshTrackList()
        {
            // The toggle state is stored first; AddTrack then renames selectedItem, adds the new
            // track and calls Reset, which puts the placeholder name and id back on selectedItem.
            selectedItem.HeadTrackEnabled = HeadTrackOnButton.IsChecked.Value;
            AddTrack(selectedItem);
            UpdateButtons();
        }
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (Segments.Count > 0)
            {
                PlayRequested.Invoke(this, EventArgs.Empty);
            }
        }

        private void Head_track_enabled_Checked(object sender, RoutedEventArgs e)
        {
            // With no segments the toggles are forced to on and -1 is reported; with segments the
            // handler sets off instead. Head_detect_checked below mirrors this with the two states
            // swapped.
            if (Segments.Count == 0)
            {
                HeadTrackOnButton.IsChecked = true;
                HeadTrackOffButton.IsChecked = false;
                TrackValueChanged?.Invoke(StringTable.GetString439(), -1);
                return;
            }
            HeadTrackOnButton.IsChecked = false;
            HeadTrackOffButton.IsChecked = true;
        }

        private void Head_detect_checked(object sender, RoutedEventArgs e)
        {
            if (Segments.Count == 0)
            {
                HeadTrackOnButton.IsChecked = false;
                HeadTrackOffButton.IsChecked = true;
                TrackValueChanged?.Invoke(StringTable.GetString439(), -1);
                return;
            }
            HeadTrackOnButton.IsChecked = true;
            HeadTrackOffButton.IsChecked = false;
        }

        private void AddItemButton(object sender, RoutedEventArgs e)
        {
            ApplyRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BlurChecked(object sender, RoutedEventArgs e)
        {
            // The row's track id and the check box's current state go to TrackFlagChanged; the
            // track itself is not changed here.
            var res = ((FrameworkElement)sender).DataContext as SegmentItem;
            var item = (System.Windows.Controls.CheckBox)sender;
            TrackFlagChanged?.Invoke(res.TrackId,item.IsChecked.Value);
        }
    }

}
