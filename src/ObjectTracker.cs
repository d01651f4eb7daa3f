using System.Collections.Generic;

namespace App.Detection {
    /// <summary>
    /// A user-drawn polygon region, points in 320x240 space, with an active flag. The copy
    /// constructor copies the point list, since callers clear the source right after copying.
    /// </summary>
    public struct ObjectTracker {
        private List<OpenCvSharp.Point> points;
        private bool needsReset;

        public ObjectTracker(bool active, List<OpenCvSharp.Point> points) {
            this.points = points;
            this.needsReset = false;
            this.IsActive = active;
        }

        public ObjectTracker(ObjectTracker other)
            : this(other.IsActive, new List<OpenCvSharp.Point>(other.points)) {
        }

        public bool IsActive { get; set; }

        public List<OpenCvSharp.Point> GetPoints() {
            return this.points;
        }

        // The points of the region being drawn (ExportControl clears them along with
        // SetNeedsReset).
        public List<OpenCvSharp.Point> GetDrawnPoints() {
            return this.points;
        }

        public void SetNeedsReset(bool value) {
            this.needsReset = value;
        }
    }

    /// <summary>
    /// One manual brush dab for one frame, blur or erase, in 320x240 space.
    /// </summary>
    public struct MaskRegion {
        public MaskRegion(bool blur, int radius, OpenCvSharp.Point center) {
            this.Blur = blur;
            this.Radius = radius;
            this.Center = center;
        }

        public bool Blur { get; }

        public int Radius { get; }

        public OpenCvSharp.Point Center { get; }
    }
}
