// Plain stand-in of the client's SDK (namespace VideoOS.Platform.Messaging): only the members the plug-in calls.
using System;

namespace VideoOS.Platform.Messaging
{
	public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

	public class Message
	{
		public Message(string messageId)
		{
			Id = messageId;
		}

		public Message(string messageId, object data)
		{
			Id = messageId;
			Data = data;
		}

		internal string Id { get; }

		public object Data { get; set; }
	}

	public abstract class MessageFilter
	{
		internal abstract bool Matches(Message message, FQID destination);
	}

	/// <summary>Every message with this id, sent or posted.</summary>
	public class MessageIdFilter : MessageFilter
	{
		private readonly string messageId;

		public MessageIdFilter(string messageId)
		{
			this.messageId = messageId;
		}

		internal override bool Matches(Message message, FQID destination)
		{
			return message.Id == messageId;
		}
	}

	/// <summary>Messages with this id posted to this playback controller.</summary>
	public class PlaybackControllerFilter : MessageFilter
	{
		private readonly string messageId;
		private readonly FQID playbackControllerFqid;

		public PlaybackControllerFilter(string messageId, FQID playbackControllerFqid)
		{
			this.messageId = messageId;
			this.playbackControllerFqid = playbackControllerFqid;
		}

		internal override bool Matches(Message message, FQID destination)
		{
			return message.Id == messageId && destination != null && playbackControllerFqid != null && destination.ObjectId == playbackControllerFqid.ObjectId;
		}
	}

	public static class MessageId
	{
		public static class SmartClient
		{
			public const string ShownWorkSpaceChangedIndication = "SmartClient.ShownWorkSpaceChangedIndication";
			public const string WorkSpaceStateChangedIndication = "SmartClient.WorkSpaceStateChangedIndication";
		}
	}

	public class PlaybackCommandData
	{
		public string Command { get; set; }
		public DateTime DateTime { get; set; }
	}
}
