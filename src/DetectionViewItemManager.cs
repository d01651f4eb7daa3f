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
        private static ExportControl videopaneUserControl;

        // Class handlers can't be removed and apply to every Window, so one handler is added for
        // the process, not one for each manager.
        static DetectionViewItemManager()
        {
			EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDownHandler));
        }

        public DetectionViewItemManager() : base(StringTable.GetString274())
        {
        }

        private static void OnKeyDownHandler(object sender, KeyEventArgs key)
        {
            // Keys go only to the control created most recently.
            if(videopaneUserControl != null)
                videopaneUserControl.OnKeyDown(sender, key);
        }

        public override ViewItemWpfUserControl GenerateViewItemWpfUserControl()
        {
            return (videopaneUserControl = new ExportControl());
        }
    }
}
