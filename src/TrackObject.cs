using System.Collections.Generic;

namespace App.Detection {
    /// <summary>
    /// A detection row of one frame as MergeTracks follows it. The constructor keeps the given
    /// row; the copy constructor copies it, so a tween can be changed without touching the track.
    /// </summary>
    public struct TrackObject {
        public TrackObject(string id, List<double> values, System.Windows.Rect bounds, int startFrame) {
            this.Id = id;
            this.Values = values;
            this.Bounds = bounds;
            this.StartFrame = startFrame;
        }

        public TrackObject(TrackObject other)
            : this(other.Id, new List<double>(other.Values), other.Bounds, other.StartFrame) {
        }

        public string Id { get; }

        public List<double> Values { get; }

        public System.Windows.Rect Bounds { get; }

        public int StartFrame { get; set; }
    }
}
