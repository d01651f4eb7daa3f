using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace App.Detection
{
	/// <summary>
	/// A ViewItemManager objects supports the running of one instance of a ViewItem.
	/// </summary>
	public class DetectionViewItemManager : ViewItemManager
    {
        private ExportControl videopaneUserControl;

        public DetectionViewItemManager() : base(StringTable.GetString274())
        {
			// Class handlers can't be removed and apply to every Window, so each manager created
			// adds another handler that lives for the process.
			EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDownHandler));
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs key)
        {
            // Keys go only to the control this manager created most recently.
            if(videopaneUserControl != null)
                videopaneUserControl.OnKeyDown(sender, key);
        }

        public override ViewItemWpfUserControl GenerateViewItemWpfUserControl()
        {
            return (videopaneUserControl = new ExportControl());
        }
    }
}
