namespace App.Detection {
    /// <summary>
    /// One keyframe of a track in 320x240 space: class 1 is a head circle, class 0 a body
    /// rectangle.
    /// </summary>
    public class RedactionEntry {
        private int classType;
        private CircleShape circle;
        private System.Windows.Rect rect;

        public RedactionEntry(int classType, CircleShape circle, System.Windows.Rect rect) {
            this.classType = classType;
            this.circle = circle;
            this.rect = rect;
        }

        public RedactionEntry(RedactionEntry other)
            : this(other.classType, other.circle, other.rect) {
        }

        public int GetClassType() {
            return this.classType;
        }

        public CircleShape GetCircle() {
            return this.circle;
        }

        public void SetCircle(CircleShape value) {
            this.circle = value;
        }

        public System.Windows.Rect GetRect() {
            return this.rect;
        }

        public void SetRect(System.Windows.Rect value) {
            this.rect = value;
        }
    }

    /// <summary>
    /// A circle in 320x240 space; Diameter holds the full box side.
    /// </summary>
    public struct CircleShape {
        public CircleShape(System.Windows.Point center, double diameter) {
            this.Center = center;
            this.Diameter = diameter;
        }

        public System.Windows.Point Center { get; set; }

        public double Diameter { get; set; }
    }
}
