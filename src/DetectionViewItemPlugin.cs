using System.Drawing;

using System;

using GalbeLor;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace App.Detection
{
	public class DetectionViewItemPlugin : ViewItemPlugin
	{
		/// <summary>
		/// Static: each new plugin reloads the icon, and all instances share the last one loaded.
		/// </summary>
		private static Image itemImage = null;

		/// <summary>
		/// Default ctor.
		/// </summary>
		public DetectionViewItemPlugin()
		{
			itemImage = ImageResources.LoadHelpIcon();
		}

		public override System.Guid Id { get { return GalbeLorDefinition.ViewItemPluginId; } }
		/// <summary>
		/// Icon of the plug-in.
		/// </summary>
		public override Image Icon { get { return itemImage; } }
		/// <summary>
		/// Name of the plug-in.
		/// </summary>
		public override string Name { get { return StringTable.GetString134(); } }
		/// <summary>
		/// Override this property to define if this plugin should be visible in the list of adding
		/// new items by the user. If false, this plugin and ViewItemManger is still availble and
		/// can be inserted via configuration files or environment extesions.
		/// </summary>
		public override bool HideSetupItem { get { return false; } }

		/// <summary>
		/// Generates a new instance of the specific ViewItemManager.
		/// </summary>
		/// <returns>Fresh ViewItemManager.</returns>
		public override ViewItemManager GenerateViewItemManager()
		{
			// A new manager for each view item, and each one registers its own key handler.
			return new DetectionViewItemManager();
		}

		/// <summary>
		/// Called when the ViewItem plugin is loaded.
		/// </summary>
		public override void Init()
		{
		}
		/// <summary>
		/// Called when the application is closed.
		/// </summary>
		public override void Close()
		{
		}
	}
}
