// Stand-in for the EMQX MQTT broker: MQTTnet.Server on 127.0.0.1 plus EMQX's HTTP topics endpoint (GET /api/v5/topics/).
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace EmqxBroker;

public sealed class Broker : IAsyncDisposable {
	// Null means any MQTT username/password (or API key/secret) is accepted.
	public string? Username { get; init; }
	public string? Password { get; init; }
	public string? ApiKey { get; init; }
	public string? ApiSecret { get; init; }

	// Topic filters each session has subscribed; a session's entry goes when the session is deleted.
	readonly Dictionary<string, HashSet<string>> subs = new();
	MqttServer? mqtt;
	WebApplication? api;

	public IReadOnlyList<string> Topics {
		get { lock (subs) return subs.Values.SelectMany(t => t).Distinct().Order().ToList(); }
	}

	public async Task StartAsync(int mqttPort = 1883, int apiPort = 18083) {
		var opt = new MqttServerOptionsBuilder().WithDefaultEndpoint()
			.WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
			.WithDefaultEndpointBoundIPV6Address(IPAddress.None)
			.WithDefaultEndpointPort(mqttPort).Build();
		mqtt = new MqttServerFactory().CreateMqttServer(opt);
		mqtt.ValidatingConnectionAsync += e => {
			if (Username != null && (e.UserName != Username || e.Password != Password))
				e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
			return Task.CompletedTask;
		};
		mqtt.ClientSubscribedTopicAsync += e => {
			lock (subs) {
				if (!subs.TryGetValue(e.ClientId, out var set)) subs[e.ClientId] = set = new();
				set.Add(e.TopicFilter.Topic);
			}
			return Task.CompletedTask;
		};
		mqtt.ClientUnsubscribedTopicAsync += e => {
			lock (subs) if (subs.TryGetValue(e.ClientId, out var set)) set.Remove(e.TopicFilter);
			return Task.CompletedTask;
		};
		mqtt.SessionDeletedAsync += e => {
			lock (subs) subs.Remove(e.Id);
			return Task.CompletedTask;
		};
		await mqtt.StartAsync();

		var b = WebApplication.CreateEmptyBuilder(new());
		// No console lifetime: the web host must not take SIGINT/SIGTERM from the process that embeds the broker.
		b.Services.AddSingleton<IHostLifetime, NoLifetime>();
		b.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, apiPort));
		api = b.Build();
		api.Run(TopicsEndpoint);
		await api.StartAsync();
	}

	// GET /api/v5/topics/[?topic=...] as EMQX v5 answers it: {"data":[{"topic","node"}],"meta":{...}}; Basic auth required.
	Task TopicsEndpoint(HttpContext ctx) {
		var req = ctx.Request;
		if (req.Method != "GET" || req.Path.Value?.TrimEnd('/') != "/api/v5/topics") {
			ctx.Response.StatusCode = 404;
			return Task.CompletedTask;
		}
		var auth = req.Headers.Authorization.ToString();
		string? cred = null;
		if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
			try { cred = Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..].Trim())); } catch (FormatException) { }
		if (cred == null || ApiKey != null && cred != ApiKey + ":" + ApiSecret) {
			ctx.Response.StatusCode = 401;
			return ctx.Response.WriteAsJsonAsync(new { code = "BAD_API_KEY_OR_SECRET", message = "Check api_key/api_secret" });
		}
		var data = Topics.Where(t => !req.Query.ContainsKey("topic") || t == req.Query["topic"]).Select(t => new { topic = t, node = "emqx@127.0.0.1" }).ToList();
		// This stub applies only the exact topic filter and always answers page 1 with every topic
		// and hasnext false. EMQX's v5 topics API pages by its page and limit parameters. The node
		// name here is also fixed.
		return ctx.Response.WriteAsJsonAsync(new { data, meta = new { page = 1, limit = Math.Max(100, data.Count), hasnext = false, count = data.Count } });
	}

	public async Task StopAsync() {
		if (api != null) { await api.StopAsync(); await api.DisposeAsync(); api = null; }
		if (mqtt != null) { await mqtt.StopAsync(); mqtt.Dispose(); mqtt = null; }
		lock (subs) subs.Clear();
	}

	public ValueTask DisposeAsync() => new(StopAsync());
}

sealed class NoLifetime : IHostLifetime {
	public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
	public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
