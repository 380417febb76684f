// Stand-in for RingCentral.Net's definitions (not served): the API's JSON shapes that RingCentralRealtime uses.
namespace RingCentral
{
	public class ExtensionPresenceEvent
	{
		public string uuid;
		public ExtensionPresenceEventBody body;
	}

	public class ExtensionPresenceEventBody
	{
		public string extensionId, telephonyStatus, presenceStatus;
	}

	public class CallQueuePresence
	{
		public CallQueueMemberPresence[] records;
	}

	public class CallQueueMemberPresence
	{
		public CallQueueMemberInfo member;
		public bool? acceptCurrentQueueCalls;
	}

	public class CallQueueMemberInfo
	{
		public string id, name;
	}
}
