/*
 * Holds a set of blur options for a workspace toolbar, shows them in a modal configuration dialog
 * when the toolbar is activated, and broadcasts each saved set as a settings message. The
 * constructor registers two message receivers. An export-state message carrying BlurOptions
 * replaces the local options. A detect on/off message sets a flag that decides whether four dialog
 * controls are enabled the next time the dialog opens. Close unregisters the receivers, and a
 * later Init registers them again.
 */
using System.Collections.Generic;

using System.Windows;
using System;

using GalbeLor;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

namespace App.Detection
{
	/// <summary>
	/// Implements a toolbar on users work space for GalbeLor
	/// </summary>
	internal class DetectionToolbarInstance : WorkSpaceToolbarPluginInstance
	{
		/// <summary>
		/// Starts as true, so the dialog controls stay enabled until a bool arrives on the detect
		/// on/off message.
		/// </summary>
		private bool _enabled_DetectOnOff = true;

		private VideoOS.Platform.Item ViewItem;
		private IdentityConfigWindow _configWindow;
		private BlurOptions _options;
		/// <summary>
		/// Holds the tokens from RegisterReceiver. Close unregisters each one and empties the list,
		/// and Init takes an empty list as the sign to register again.
		/// </summary>
		private List<object> _receivers;

		public DetectionToolbarInstance(String name)
		{
			Title = name;

			// Default options used until the dialog saves or an export-state message delivers
			// new ones.
			_options = new BlurOptions(StringTable.GetString12(), StringTable.GetString12(), StringTable.GetString12(), false, 2, true, true, true,
				new ServerConnection(false, StringTable.GetString12(), 80, StringTable.GetString12(), StringTable.GetString12()), false);

			AddMessageReceivers();
		}

		/// <summary>
		/// A payload that is not a bool leaves the flag unchanged. Activate reads the flag only
		/// when it builds the dialog, so a change while the dialog is open has no effect until it
		/// is reopened.
		/// </summary>
		private object DetectOnOff(Message message, FQID dest, FQID sender)
		{
			object data = message.Data;

			if (data is bool)
			{
				_enabled_DetectOnOff = (bool)data;
			}

			return null;
		}

		private void AddMessageReceivers()
		{
			_receivers = new List<object>
			{
				EnvironmentManager.Instance.RegisterReceiver(PropertyPackageMessage, new MessageIdFilter(GalbeLorDefinition.ExportStateMessageId)),
				EnvironmentManager.Instance.RegisterReceiver(DetectOnOff, new MessageIdFilter(GalbeLorDefinition.DetectOnOffMessageId))
			};
		}

		public override void Init(VideoOS.Platform.Item item)
		{
			ViewItem = item;
			// A count above zero means the receivers from the constructor are still registered, so
			// no duplicate receivers are added.
			if (_receivers.Count == 0)
				AddMessageReceivers();
		}

		public override void Activate()
		{
			// Builds a new window on each activation from whatever options are current at that
			// moment.
			_configWindow = new IdentityConfigWindow(_options);

			_configWindow.AddConfigSaved(new IdentityConfigWindow.ConfigSavedHandler(SetPropertiesPackage));

			_configWindow.OrientationComboBox.IsEnabled = _enabled_DetectOnOff;
			_configWindow.OptionCheckBox.IsEnabled = _enabled_DetectOnOff;
			_configWindow.EnableCheckBox.IsEnabled = _enabled_DetectOnOff;
			_configWindow.ShowLabelsCheckBox.IsEnabled = _enabled_DetectOnOff;

			// ShowDialog blocks until the window closes, and any save made meanwhile runs
			// SetPropertiesPackage.
			_configWindow.ShowDialog();
			_configWindow.RemoveConfigSaved(new IdentityConfigWindow.ConfigSavedHandler(SetPropertiesPackage));
		}

		/// <summary>
		/// Any other payload is ignored. The received object is stored as it arrives.
		/// </summary>
		private object PropertyPackageMessage(Message message, FQID dest, FQID sender)
		{
			if (message.Data is BlurOptions)
			{
				_options = (BlurOptions)message.Data;
			}

			return null;
		}

		private void SetPropertiesPackage(BlurOptions propertiesPackage)
		{
			_options = propertiesPackage; //Locally too

			// The message carries a new BlurOptions built from _options, not the reference kept
			// here.
			Message message = new Message(GalbeLorDefinition.SettingsMessageId)
			{
				Data = new BlurOptions(_options) //Copy
			};
			EnvironmentManager.Instance.SendMessage(message);
		}

		public override void Close()
		{
			foreach (object r in _receivers)
				EnvironmentManager.Instance.UnRegisterReceiver(r);
			_receivers.Clear();
		}
	}
}
