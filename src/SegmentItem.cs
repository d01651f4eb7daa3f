namespace App.Detection {
    /// <summary>
    /// One row of the track list: the display name and the analyzer's track id, with the
    /// head-track flag and the blur flag. Rows are copied so that they don't alias.
    /// </summary>
    public class SegmentItem {
        private bool blur;

        public SegmentItem(bool headTrackEnabled, string itemname, string trackId, bool blur) {
            this.HeadTrackEnabled = headTrackEnabled;
            this.Itemname = itemname;
            this.TrackId = trackId;
            this.blur = blur;
        }

        public SegmentItem(SegmentItem other)
            : this(other.HeadTrackEnabled, other.Itemname, other.TrackId, other.blur) {
        }

        public string Itemname { get; set; }

        public string TrackId { get; set; }

        public bool HeadTrackEnabled { get; set; }

        public bool Blur { get { return this.blur; } set { this.blur = value; } }
    }
}
