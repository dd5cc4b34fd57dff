/*
 * Tests the EMQX wrapper against a broker bound to two free loopback ports, one for MQTT and one
 * for its HTTP API. xUnit calls InitializeAsync before each test and DisposeAsync after it, so
 * every test gets a fresh broker. The tests cover connecting, one handler per topic, publishing
 * actions, results and messages as JSON, listing topics, resubscribing after a reconnect, failure
 * without a broker, and the helper's start/stop logging.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MQTTnet;
using MQTTnet.Protocol;
using Rhea.Common;
using Tiger.IBusiness.Utility;
using Xunit;

namespace Tiger.Tests;

[Collection("host")]
public class MqttTests(HostFixture host) : IAsyncLifetime {
	readonly EmqxBroker.Broker broker = new();
	readonly int port = FreePort(), apiPort = FreePort();

	static int FreePort() {
		// Port 0 lets the OS pick a free port. The listener is closed at once so the broker can
		// bind that port.
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		var p = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return p;
	}

	public Task InitializeAsync() => broker.StartAsync(port, apiPort);
	public Task DisposeAsync() => broker.StopAsync();

	/// <summary>
	/// GetTopicList uses ApiPort.
	/// </summary>
	EMQX Emqx(string address = "127.0.0.1") => new(address, port, "tiger", "pw") { ApiPort = apiPort };
	static string Topics(EMQX mq) => mq.GetTopicList().Content.ReadAsStringAsync().Result;

	[Fact]
	public async Task ConnectsSubscribesSendsAndReceives() {
		// An empty address fails to connect.
		Assert.True(Emqx("").Connect().IsFailed);
		var mq = Emqx();
		Assert.True(mq.Connect("tiger-test").IsSuccessed);
		Assert.Equal("tiger-test", mq.ClientId);
		var got = new ConcurrentDictionary<string, string>();
		Assert.True(mq.Subscribe("tiger/#", e => got[e.ApplicationMessage.Topic] = e.ApplicationMessage.ConvertPayloadToString()));
		Assert.True(mq.Subscribe("tiger/#", e => got["again"] = "")); // already subscribed: no second handler
		Assert.True(await mq.SendAsync("tiger/raw", "hello", MqttQualityOfServiceLevel.AtLeastOnce));
		var action = new ApiAction<int> { ID = "tiger/action", IsSuccessed = false, Message = "bad" };
		// An ApiAction is published to the topic in its ID, and the same object is returned.
		Assert.Same(action, mq.Send(action));
		Assert.True(mq.Send("tiger/result", new Result<int> { Message = "OK" }, "Inbound"));
		Assert.True(mq.Send("tiger/msg", new MQTTMessage { Content = "plain" }));
		MonitorTests.Until(() => got.Count >= 4);
		Assert.Equal("hello", got["tiger/raw"]);
		// A failed action is published with IsVoice true and its message as Content.
		Assert.Contains("\"IsVoice\":true,\"IsSuccessed\":false,\"Content\":\"bad\",\"Color\":\"#880000\"", got["tiger/action"]);
		// The prefix "Inbound" is joined to the result's message, giving "Inbound：OK".
		Assert.Contains("\"IsSuccessed\":true,\"Content\":\"Inbound：OK\",\"Color\":\"#878787\"", got["tiger/result"]);
		Assert.Contains("\"Content\":\"plain\"", got["tiger/msg"]);
		Assert.False(got.ContainsKey("again"));
		// The broker API lists the subscribed filter, and after Unsubscribe it is gone.
		Assert.Contains("\"tiger/#\"", Topics(mq));
		mq.Unsubscribe("tiger/#");
		Assert.DoesNotContain("tiger/#", Topics(mq));
		mq.Disconnect();
		Assert.False(mq.Client.IsConnected);
	}

	[Fact]
	public async Task HandlersGetTheirOwnTopicAndATopicIsSubscribedAgainAfterAReconnect() {
		var mq = Emqx();
		mq.Connect();
		var got = new ConcurrentQueue<string>();
		Assert.True(mq.Subscribe("t/a", e => got.Enqueue("a:" + e.ApplicationMessage.Topic)));
		Assert.True(mq.Subscribe("t/b", e => got.Enqueue("b:" + e.ApplicationMessage.Topic)));
		mq.Unsubscribe("t/a");
		// After unsubscribing, a new handler replaces a; each handler gets only its own topic.
		Assert.True(mq.Subscribe("t/a", e => got.Enqueue("c:" + e.ApplicationMessage.Topic)));
		await mq.SendAsync("t/a", "1", MqttQualityOfServiceLevel.AtLeastOnce);
		await mq.SendAsync("t/b", "2", MqttQualityOfServiceLevel.AtLeastOnce);
		MonitorTests.Until(() => got.Count >= 2);
		// The extra 300 ms lets stray deliveries arrive before the exact comparison.
		Thread.Sleep(300);
		Assert.Equal(["b:t/b", "c:t/a"], got.Order());
		// a clean session after a reconnect has no subscriptions: subscribing again renews the topic's
		await mq.Client.DisconnectAsync();
		await mq.SendAsync("t/x", "reconnects", MqttQualityOfServiceLevel.AtLeastOnce);
		got.Clear();
		// Resubscribing renews the broker's subscription but keeps handler c, so "d" never runs.
		Assert.True(mq.Subscribe("t/a", e => got.Enqueue("d")));
		await mq.SendAsync("t/a", "3", MqttQualityOfServiceLevel.AtLeastOnce);
		MonitorTests.Until(() => got.Contains("c:t/a"));
		Assert.DoesNotContain("d", got);
		mq.Disconnect();
	}

	[Fact]
	public async Task SubscribeAndSendFailWithoutBroker() {
		Assert.False(Emqx().Subscribe("tiger/x", _ => { })); // never connected: nothing to reconnect to
		var mq = Emqx();
		mq.Connect();
		await broker.StopAsync();
		SpinWait.SpinUntil(() => !mq.Client.IsConnected, 5000); // the client sees the broker go
		// Both send forms report false once the broker is gone.
		Assert.False(await mq.SendAsync("tiger/x", "lost", MqttQualityOfServiceLevel.AtMostOnce));
		Assert.False(mq.Send("tiger/x", new MQTTMessage()));
	}

	[Fact]
	public void HelperReportsStartOnlyWhenEnabled() {
		// An in-memory Info target is inserted first among the rules so that it captures the
		// helper's messages.
		var memory = new NLog.Targets.MemoryTarget { Layout = "${message}" };
		var config = NLog.LogManager.Configuration;
		config.AddTarget("memory", memory);
		config.LoggingRules.Insert(0, new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, memory));
		NLog.LogManager.Configuration = config;
		try {
			// The first Start runs with MQTT disabled and must log nothing.
			MQTTHelper.Start();
			host.Configuration["MQTT:Enable"] = "true";
			MQTTHelper.Start();
			MQTTHelper.Stop();
		} finally {
			// Restores the shared setting and the logging rules even if a call throws.
			host.Configuration["MQTT:Enable"] = "false";
			config.LoggingRules.RemoveAt(0);
			NLog.LogManager.Configuration = config;
		}
		Assert.Equal(["Start MQTT Service", "Stop MQTT Service"], memory.Logs.Where(l => l.Contains("MQTT")));
	}
}
