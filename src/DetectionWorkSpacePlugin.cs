using System;
using System.Collections.Generic;
using GalbeLor;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace App.Detection
{
	/// <summary>
	/// <see cref="WorkSpacePlugin"/> generates a custom user control on the main Environment Work Space.
	/// </summary>
	public class DetectionWorkSpacePlugin : WorkSpacePlugin
	{
		private bool mShowCustomTab;
		private bool mItemIsVisible;
		/// <summary>
		/// Provide an Id that identifies this type of workspace.
		/// </summary>
		public override Guid Id { get { return GalbeLorDefinition.WorkSpacePluginId; } }
		/// <summary>
		/// Provide a name that is descriptive enough to distinguish this type from other workspace types.
		/// </summary>
		public override string Name { get { return StringTable.GetString271(); } }

		/// <summary>
		/// Can be used to request that this workspace is set the special Setup state (not live, not playback) upon selection, only a few workspaces support this directly.
		/// </summary>
		public override bool IsSetupStateSupported { get { return true; } }

		/// <summary>
		/// Initialize the object, called once when the workspace is created.
		/// </summary>
		public override void Init()
		{
			LoadProperties(true);

			_receivers.Add(EnvironmentManager.Instance.RegisterReceiver(TabShownChanged, new MessageIdFilter(MessageId.SmartClient.ShownWorkSpaceChangedIndication)));
			_receivers.Add(EnvironmentManager.Instance.RegisterReceiver(WorkSpaceLoaded, new MessageIdFilter(MessageId.SmartClient.WorkSpaceStateChangedIndication)));
			_receivers.Add(EnvironmentManager.Instance.RegisterReceiver(VisibleInWorkspaceMethod, new MessageIdFilter(StringTable.GetString272())));

			// One view item filling the whole 1000 x 1000 layout space.
			var r = new List<System.Drawing.Rectangle>
			{
				new System.Drawing.Rectangle(0, 0, 1000, 1000)
			};

			ViewAndLayoutItem.Layout = r.ToArray();
			ViewAndLayoutItem.Name = Name;
			ViewAndLayoutItem.InsertViewItemPlugin(0, new DetectionViewItemPlugin(), new Dictionary<string, string>());
		}

		private List<object> _receivers = new List<object>();

		/// <summary>
		/// Close method for cleanup when the workspace is deactivated.
		/// </summary>
		public override void Close()
		{
			foreach (object r in _receivers)
				EnvironmentManager.Instance.UnRegisterReceiver(r);
			_receivers.Clear();
		}

		/// <summary>
		/// Stores the configuration of a modified camera view item.
		/// </summary>
		/// <param name="viewItemPluginIndex">The index of the view item plugin</param>
		public override void ViewItemConfigurationModified(int viewItemPluginIndex)
		{
			base.ViewItemConfigurationModified(viewItemPluginIndex);

			if (ViewAndLayoutItem.ViewItemId(viewItemPluginIndex) == ViewAndLayoutItem.CameraBuiltinId)
			{
				// Only built-in camera items are saved, with a key made of the prefix and the item
				// index.
				SetProperty(StringTable.GetString273() + viewItemPluginIndex.ToString(), ViewAndLayoutItem.ViewItemConfigurationString(viewItemPluginIndex));
				SaveProperties(true);
			}
		}

		private object TabShownChanged(Message message, FQID sender, FQID related)
		{
			// Tracks whether this workspace is the one now shown; showing it also clears its
			// notification.
			if ((message.Data is VideoOS.Platform.Item) && (message.Data as VideoOS.Platform.Item).FQID.ObjectId == Id)
			{
				mShowCustomTab = true;
				Notification = null;
			}
			else
			{
				mShowCustomTab = false;
			}
			return null;
		}
		private object WorkSpaceLoaded(Message message, FQID sender, FQID related)
		{
			if (mShowCustomTab)
			{
				WorkSpaceState v = (WorkSpaceState)message.Data;
			}
			return null;
		}

		/// <summary>
		/// Tracks whether the view item of this workspace is visible.
		/// </summary>
		private object VisibleInWorkspaceMethod(Message message, FQID sender, FQID related)
		{
			// Any message for another item clears the flag, so it reflects only the latest
			// message.
			if ((message.Data is VideoOS.Platform.Item) && (message.Data as VideoOS.Platform.Item).FQID.ObjectId == ViewAndLayoutItem.FQID.ObjectId)
			{
				mItemIsVisible = true;
			}
			else
			{
				mItemIsVisible = false;
			}
			return null;
		}
	}
}
