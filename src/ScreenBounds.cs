using System.Windows.Forms;

namespace App.Detection
{
    /// <summary>
    /// Screen rectangles for the recorder's screen capture.
    /// </summary>
    internal static class ScreenBounds
    {
        /// <summary>
        /// The monitor's rectangle in the coordinates CopyFromScreen takes.
        /// </summary>
        public static System.Drawing.Rectangle GetBounds(Screen screen)
        {
            return screen.Bounds;
        }
    }
}
