// Plain stand-in of the client's SDK (namespace VideoOS.Platform.Client): only the members the plug-in calls,
// plus ViewAndLayoutItem.InsertBuiltinViewItem and WorkSpacePlugin.GetProperty, through which the client (or a
// test) puts a built-in camera item in a view and reads a saved workspace property back.
using System;
using System.Collections.Generic;
using System.Drawing;
using Image = System.Drawing.Image;
using System.Linq;
using System.Windows.Controls;
using VideoOS.Platform.Data;

namespace VideoOS.Platform.Client
{
	public abstract class ViewItemPlugin
	{
		public abstract Guid Id { get; }
		public abstract Image Icon { get; }
		public abstract string Name { get; }
		public virtual bool HideSetupItem { get { return false; } }
		public abstract ViewItemManager GenerateViewItemManager();
		public abstract void Init();
		public abstract void Close();
	}

	public class ViewItemManager
	{
		public ViewItemManager(string type)
		{
		}

		public virtual ViewItemWpfUserControl GenerateViewItemWpfUserControl()
		{
			return null;
		}
	}

	public class WindowInformation
	{
	}

	public class ViewItemWpfUserControl : UserControl
	{
		public ViewItemWpfUserControl()
		{
			// Clicks on the control are reported to the plug-in; Fire*Event is the plug-in's report back.
			MouseLeftButtonDown += (s, e) => (e.ClickCount == 2 ? DoubleClickEvent : ClickEvent)?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler ClickEvent;
		public event EventHandler DoubleClickEvent;

		public WindowInformation WindowInformation { get; internal set; }

		public virtual bool ShowToolbar { get { return true; } }

		public virtual void Init()
		{
		}

		public virtual void Close()
		{
		}

		/// <summary>
		/// This is empty in this stub, so nothing hears the click; in the SDK it tells the client
		/// the view item was clicked.
		/// </summary>
		protected void FireClickEvent()
		{
		}

		/// <summary>
		/// This is empty too; the SDK passes the double click on to the client.
		/// </summary>
		protected void FireDoubleClickEvent()
		{
		}
	}

	public class WorkSpaceNotification
	{
	}

	public enum WorkSpaceState
	{
		Normal
	}

	public abstract class WorkSpacePlugin
	{
		private static readonly Dictionary<string, Dictionary<string, string>> saved = new Dictionary<string, Dictionary<string, string>>();
		private Dictionary<string, string> properties = new Dictionary<string, string>();

		public abstract Guid Id { get; }
		public abstract string Name { get; }
		public virtual bool IsSetupStateSupported { get { return false; } }
		public ViewAndLayoutItem ViewAndLayoutItem { get; } = new ViewAndLayoutItem();
		public WorkSpaceNotification Notification { get; set; }

		public abstract void Init();
		public abstract void Close();

		public virtual void ViewItemConfigurationModified(int viewItemPluginIndex)
		{
		}

		/// <summary>Reads back the properties last saved for this workspace type.</summary>
		public void LoadProperties(bool global)
		{
			lock (saved)
			{
				Dictionary<string, string> stored;
				properties = saved.TryGetValue(StoreKey(global), out stored) ? new Dictionary<string, string>(stored) : new Dictionary<string, string>();
			}
		}

		public void SetProperty(string key, string value)
		{
			properties[key] = value;
		}

		public string GetProperty(string key)
		{
			string value;
			return properties.TryGetValue(key, out value) ? value : null;
		}

		/// <summary>
		/// Here the properties are kept only in this process's memory, per workspace id and global
		/// or user scope; the SDK stores them on the server.
		/// </summary>
		public void SaveProperties(bool global)
		{
			lock (saved)
				saved[StoreKey(global)] = new Dictionary<string, string>(properties);
		}

		private string StoreKey(bool global)
		{
			return Id + (global ? "/global" : "/user");
		}
	}

	public class ViewAndLayoutItem
	{
		public static readonly Guid CameraBuiltinId = new Guid("dbc05abd-ac1c-4e2c-bcb8-bdeb0be72c93");

		private class Slot
		{
			public Guid Id;
			public ViewItemPlugin Plugin;
			public Dictionary<string, string> Properties;
		}

		private readonly Dictionary<int, Slot> slots = new Dictionary<int, Slot>();

		public FQID FQID { get; } = new FQID(Guid.NewGuid(), Kind.View);
		public Rectangle[] Layout { get; set; } = new Rectangle[0];
		public string Name { get; set; }

		public void InsertViewItemPlugin(int index, ViewItemPlugin viewItemPlugin, Dictionary<string, string> properties)
		{
			slots[index] = new Slot { Id = viewItemPlugin.Id, Plugin = viewItemPlugin, Properties = new Dictionary<string, string>(properties) };
		}

		public void InsertBuiltinViewItem(int index, Guid builtinId, Dictionary<string, string> properties)
		{
			slots[index] = new Slot { Id = builtinId, Properties = new Dictionary<string, string>(properties) };
		}

		/// <summary>The id of the item in the slot (a plug-in's id or a built-in id), Guid.Empty when the slot is empty.</summary>
		public Guid ViewItemId(int index)
		{
			Slot slot;
			return slots.TryGetValue(index, out slot) ? slot.Id : Guid.Empty;
		}

		public string ViewItemConfigurationString(int index)
		{
			Slot slot;
			if (!slots.TryGetValue(index, out slot))
				return string.Empty;
			return string.Join(";", slot.Properties.Select(p => p.Key + "=" + p.Value));
		}
	}

	public class WorkSpaceToolbarPlaceDefinition
	{
		public List<Guid> WorkSpaceIds { get; set; } = new List<Guid>();
		public List<WorkSpaceState> WorkSpaceStates { get; set; } = new List<WorkSpaceState>();
	}

	public abstract class WorkSpaceToolbarPlugin
	{
		public abstract Guid Id { get; }
		public abstract string Name { get; }
		public WorkSpaceToolbarPlaceDefinition WorkSpaceToolbarPlaceDefinition { get; } = new WorkSpaceToolbarPlaceDefinition();
		public abstract void Init();
		public abstract void Close();
		public abstract WorkSpaceToolbarPluginInstance GenerateWorkSpaceToolbarPluginInstance();
	}

	public abstract class WorkSpaceToolbarPluginInstance
	{
		public string Title { get; set; }
		public abstract void Init(Item item);
		public abstract void Activate();
		public abstract void Close();
	}

	public abstract class ViewLayout
	{
		public abstract Image Icon { get; set; }
		public abstract Rectangle[] Rectangles { get; set; }
		public abstract Guid Id { get; set; }
		public abstract string DisplayName { get; set; }
	}

	/// <summary>Keeps a sequence (the selected span).</summary>
	public class PlaybackController
	{
		public bool SkipGaps { get; set; }

		internal DateTime SequenceFrom { get; private set; }
		internal DateTime SequenceTo { get; private set; }
		internal bool HasSequence { get; private set; }

		public void SetSequence(DateTime from, DateTime to)
		{
			SequenceFrom = from;
			SequenceTo = to;
			HasSequence = true;
		}
	}

	/// <summary>Plain control: its selection is its playback controller's sequence, by default the cameras' recordings.</summary>
	public class PlaybackWpfUserControl : UserControl
	{
		private PlaybackController controller;

		public bool ShowTallUserControl { get; set; }
		public bool ShowTimeSpanControl { get; set; }
		public TimeSpan TimeSpan { get; set; }

		public DateTime SelectionFromTime { get { return controller == null ? default(DateTime) : controller.SequenceFrom; } }
		public DateTime SelectionToTime { get { return controller == null ? default(DateTime) : controller.SequenceTo; } }

		public void Init(FQID playbackControllerFqid)
		{
			controller = ClientControl.Instance.GetPlaybackController(playbackControllerFqid);
		}

		public void SetCameras(List<FQID> cameras)
		{
			if (controller == null || controller.HasSequence)
				return;
			var recordings = cameras.Select(c => Configuration.Instance.GetItem(c)).Where(i => i != null).Select(i => Recording.Open(i.RecordingPath)).Where(r => r != null).ToList();
			if (recordings.Count == 0)
				return;
			controller.SetSequence(recordings.Min(r => r.Start), recordings.Max(r => r.End));
		}

		public void Close()
		{
			controller = null;
		}
	}

	/// <summary>Plain control: it keeps what it is told and shows nothing.</summary>
	public class ImageViewerWpfControl : UserControl, IDisposable
	{
		public ImageViewerWpfControl(WindowInformation windowInformation)
		{
		}

		public FQID CameraFQID { get; set; }
		public FQID PlaybackControllerFQID { get; set; }
		public bool MaintainImageAspectRatio { get; set; }
		public bool EnableBrowseMode { get; set; }
		public bool EnableDigitalZoom { get; set; }
		public bool EnableMouseControlledPtz { get; set; }
		public bool EnableVisibleHeader { get; set; }
		public bool EnableVisibleCameraName { get; set; }

		public void Initialize()
		{
		}

		public void Connect()
		{
		}

		public void Disconnect()
		{
		}

		public void Close()
		{
		}

		public void Dispose()
		{
			Close();
		}
	}
}
