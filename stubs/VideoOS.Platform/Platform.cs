// Plain stand-in of the client's SDK (namespace VideoOS.Platform): only the members the plug-in calls.
// The settings that shape it are the environment variables named in VideoOS.Platform.Util.StandInSettings.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;

namespace VideoOS.Platform
{
	public class FQID
	{
		internal FQID(Guid objectId, Guid kind)
		{
			ObjectId = objectId;
			Kind = kind;
		}

		public Guid ObjectId { get; }
		public Guid Kind { get; }
	}

	public static class Kind
	{
		public static readonly Guid Camera = new Guid("02f0fafd-0863-473d-b1d1-3bc7ed6e7110");
		public static readonly Guid Microphone = new Guid("aa78655f-ddb4-454f-89c2-ad8304e86b74");
		internal static readonly Guid PlaybackController = new Guid("dbe6e1f7-7348-4faa-ba26-b661b96dd4f5");
		internal static readonly Guid View = new Guid("c74c75ba-6537-47fa-8884-249d2d746360");
	}

	/// <summary>A camera or microphone; both read their recording from the same local video file.</summary>
	public class Item
	{
		private readonly List<Item> related = new List<Item>();

		internal Item(FQID fqid, string name, string recordingPath)
		{
			FQID = fqid;
			Name = name;
			RecordingPath = recordingPath;
		}

		public FQID FQID { get; }
		internal string Name { get; }
		internal string RecordingPath { get; }

		public List<Item> GetRelated() { return new List<Item>(related); }

		internal void AddRelated(Item item) { related.Add(item); }

		public override string ToString() { return Name; }
	}

	/// <summary>One camera, with one related microphone, per file in the recordings setting.</summary>
	public class Configuration
	{
		public static Configuration Instance { get; } = new Configuration();

		public Item GetItem(FQID fqid)
		{
			if (fqid == null)
				return null;
			return GetItems().FirstOrDefault(i => i.FQID.ObjectId == fqid.ObjectId);
		}

		internal List<Item> GetItems()
		{
			var items = new List<Item>();
			string setting = Environment.GetEnvironmentVariable(StandInSettings.Recordings);
			if (string.IsNullOrEmpty(setting))
				return items;
			int n = 0;
			foreach (string path in setting.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
			{
				n++;
				var camera = new Item(new FQID(IdOf(path, "camera"), Kind.Camera), "Camera " + n, path);
				var microphone = new Item(new FQID(IdOf(path, "microphone"), Kind.Microphone), "Microphone " + n, path);
				camera.AddRelated(microphone);
				microphone.AddRelated(camera);
				items.Add(camera);
				items.Add(microphone);
			}
			return items;
		}

		// The same file gives the same ids in every run.
		private static Guid IdOf(string path, string role)
		{
			using (var md5 = MD5.Create())
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path) + "|" + role)));
		}
	}

	public enum EnvironmentType
	{
		SmartClient,
		Administration
	}

	public class EnvironmentManager
	{
		private class Registration
		{
			public MessageReceiver Receiver;
			public MessageFilter Filter;
		}

		private readonly List<Registration> registrations = new List<Registration>();
		private readonly Queue<Action> posted = new Queue<Action>();
		private Thread pump;

		public static EnvironmentManager Instance { get; } = new EnvironmentManager();

		/// <summary>SmartClient unless the environment setting names another.</summary>
		public EnvironmentType EnvironmentType
		{
			get
			{
				EnvironmentType type;
				return Enum.TryParse(Environment.GetEnvironmentVariable(StandInSettings.Environment), true, out type) ? type : EnvironmentType.SmartClient;
			}
		}

		public bool SmartClientInOfflineMode
		{
			get
			{
				string value = Environment.GetEnvironmentVariable(StandInSettings.Offline);
				return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
			}
		}

		public string EnvironmentProduct { get { return "SDK stand-in " + EnvironmentType; } }

		public object RegisterReceiver(MessageReceiver receiver, MessageFilter filter)
		{
			var registration = new Registration { Receiver = receiver, Filter = filter };
			lock (registrations)
				registrations.Add(registration);
			return registration;
		}

		public void UnRegisterReceiver(object registration)
		{
			lock (registrations)
				registrations.Remove(registration as Registration);
		}

		/// <summary>Delivers at once, in the caller's thread, to every receiver registered for the id.</summary>
		public void SendMessage(Message message)
		{
			Deliver(message, null);
		}

		/// <summary>Queues the message for <paramref name="destination"/>; a worker thread later delivers it.</summary>
		public void PostMessage(Message message, FQID destination)
		{
			lock (posted)
			{
				posted.Enqueue(() => Deliver(message, destination));
				if (pump == null)
				{
					pump = new Thread(Pump) { IsBackground = true, Name = "SDK stand-in message pump" };
					pump.Start();
				}
				Monitor.Pulse(posted);
			}
		}

		public void ExceptionDialog(string source, Exception ex)
		{
			// This stub writes the source and exception to standard error; the SDK's
			// ExceptionDialog shows them in a dialog.
			Console.Error.WriteLine(source + ": " + ex);
		}

		private void Pump()
		{
			while (true)
			{
				Action next;
				lock (posted)
				{
					while (posted.Count == 0)
						Monitor.Wait(posted);
					next = posted.Dequeue();
				}
				try
				{
					next();
				}
				catch (Exception ex)
				{
					ExceptionDialog("PostMessage", ex);
				}
			}
		}

		private void Deliver(Message message, FQID destination)
		{
			List<Registration> targets;
			lock (registrations)
				targets = registrations.Where(r => r.Filter.Matches(message, destination)).ToList();
			foreach (Registration r in targets)
				r.Receiver(message, destination, null);
		}
	}

	public class ClientControl
	{
		private readonly Dictionary<Guid, PlaybackController> controllers = new Dictionary<Guid, PlaybackController>();

		public static ClientControl Instance { get; } = new ClientControl();

		public FQID GeneratePlaybackController()
		{
			var fqid = new FQID(Guid.NewGuid(), Kind.PlaybackController);
			lock (controllers)
				controllers[fqid.ObjectId] = new PlaybackController();
			return fqid;
		}

		public PlaybackController GetPlaybackController(FQID playbackControllerFqid)
		{
			PlaybackController controller;
			lock (controllers)
				return controllers.TryGetValue(playbackControllerFqid.ObjectId, out controller) ? controller : null;
		}

		public void ReleasePlaybackController(FQID playbackControllerFqid)
		{
			lock (controllers)
				controllers.Remove(playbackControllerFqid.ObjectId);
		}
	}

	public abstract class PluginDefinition
	{
		public abstract Guid Id { get; }
		public abstract string Name { get; }
		public abstract Image Icon { get; }
		public virtual Guid SharedNodeId { get { return Guid.Empty; } }
		public virtual string Manufacturer { get { return string.Empty; } }
		public virtual string VersionString { get { return string.Empty; } }
		public virtual bool IncludeInExport { get { return true; } }
		public virtual List<ViewItemPlugin> ViewItemPlugins { get { return new List<ViewItemPlugin>(); } }
		public virtual List<WorkSpacePlugin> WorkSpacePlugins { get { return new List<WorkSpacePlugin>(); } }
		public virtual List<WorkSpaceToolbarPlugin> WorkSpaceToolbarPlugins { get { return new List<WorkSpaceToolbarPlugin>(); } }
		public virtual List<ViewLayout> ViewLayouts { get { return new List<ViewLayout>(); } }

		public abstract void Init();
		public abstract void Close();
	}

	public enum Category
	{
		Text
	}

	public enum ItemsAllowed
	{
		Many
	}

	public class ItemNode
	{
		public ItemNode(Guid kind, Guid parentKind, string name, Image image, string namePlural, Image imagePlural, Category category, bool isGroup, ItemsAllowed itemsAllowed, ItemManager itemManager, List<ItemNode> children)
		{
		}
	}
}
