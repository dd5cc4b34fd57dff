// Stand-in for the maker's framework (Rhea.Common): the data types a client heartbeat and an MQTT notice carry.
namespace Rhea.Common;

/// <summary>A client known by its heartbeats; a rate of 0 or less signs it off.</summary>
public class Client {
	public string Id { get; set; }
	public string IP { get; set; }
	public bool IsLive { get; set; }
	public int HeartbeatRate { get; set; }
	public DateTime LastAccessTime { get; set; }
}

/// <summary>The JSON message published to MQTT subscribers.</summary>
public class MQTTMessage {
	public bool IsVoice { get; set; }
	public bool IsSuccessed { get; set; }
	public string Content { get; set; }
	public string Color { get; set; }
}
