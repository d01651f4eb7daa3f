namespace App.Detection
{
    /// <summary>
    /// Value type, so assigning or passing a BlurOptions copies every field, and changes to the
    /// copy never reach the original.
    /// </summary>
    public struct BlurOptions
    {
        public bool Enabled;
        public bool Reverse;
        public bool UseCustomShape;
        public bool UseFullScreen;
        public int Strength;
        public string Name;
        public string Title;
        public string Description;
        public bool ShowPreview;
        public ServerConnection Options;

        public BlurOptions(
          string name,
          string title,
          string description,
          bool enabled,
          int strength,
          bool reverse,
          bool useCustomShape,
          bool useFullScreen,
          ServerConnection options,
          bool showPreview)
        {
            this.Enabled = enabled;
            this.Reverse = reverse;
            this.UseFullScreen = useFullScreen;
            this.UseCustomShape = useCustomShape;
            this.Options = options;
            this.Strength = strength;
            this.Name = name;
            this.Title = title;
            this.Description = description;
            this.ShowPreview = showPreview;
        }

        /// <summary>
        /// Copies field by field through the main constructor. Options is copied the same way as
        /// any other member, so it only becomes independent if ServerConnection is itself a value
        /// type.
        /// </summary>
        public BlurOptions(BlurOptions other)
          : this(other.Name, other.Title, other.Description, other.Enabled, other.Strength, other.Reverse, other.UseCustomShape, other.UseFullScreen, other.Options, other.ShowPreview)
        {
        }
    }
}
