/*
 * Integration tests that start AgentService.dll as a child process in a fresh temp directory,
 * drive it with console commands on its standard input, and check its HTTP, WebSocket and console
 * output. Agent owns one such process: it picks a free port and collects stdout lines under a
 * lock, and WaitFor consumes those lines in order, so each wait sees only output after the
 * previous match. Login tokens are inserted directly into t_login_session in the MySQL database
 * named by AGENT_DB or by the local default. Dispose closes stdin and kills the process if it has
 * not exited within ten seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using EasyGame;
using Xunit;

public sealed class Agent : IDisposable
{
	// base64 of 1, 500 and the notice text that OnAuth writes
	public const string Notice = "AQAAAPQBAAAk5pyJ5Y+m5LiA5Liq546p5a6255m75b2V5LqG6L+Z5Liq5Y+3";
	/// <summary>
	/// A pattern, not a value: a login answer must be exactly 32 lowercase hex digits.
	/// </summary>
	public const string SessionId = "^[0-9a-f]{32}$";
	static readonly string Db = Environment.GetEnvironmentVariable("AGENT_DB") ?? "Server=localhost; User ID=agent; Password=agent; Database=agent";
	static readonly HttpClient Http = new HttpClient();
	/// <summary>
	/// Each Agent has its own working directory, so its AgentService.cfg is neither shared with nor
	/// left over from other tests.
	/// </summary>
	public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
	public readonly int Port = FreePort();
	public Process Process;
	List<string> _lines = new List<string>();
	int _seen;

	public Agent(string cfg = null)
	{
		if(cfg != null)
			File.WriteAllText(this.Dir + "/AgentService.cfg", cfg);
		this.Process = Process.Start(new ProcessStartInfo("dotnet", AppContext.BaseDirectory + "AgentService.dll") { WorkingDirectory = this.Dir, RedirectStandardInput = true, RedirectStandardOutput = true });
		// e.Data is null when the stream ends, and that case is stored as an empty line.
		this.Process.OutputDataReceived += (sender, e) => { lock(this._lines) this._lines.Add(e.Data ?? ""); };
		this.Process.BeginOutputReadLine();
		// The connection string goes first, ahead of any command a test sends.
		this.Send("SetConnectionString " + Db);
	}

	public static TcpListener Listen(int port = 0)
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		return listener;
	}

	/// <summary>
	/// Binding port 0 lets the OS choose an unused port, which is then released for the agent to
	/// bind.
	/// </summary>
	static int FreePort()
	{
		using Socket socket = Listen().Server;
		return ((IPEndPoint)socket.LocalEndPoint).Port;
	}

	public static string Token(int sid, int pid)
	{
		string token = Guid.NewGuid().ToString();
		DatabaseMysql.Initialize(Db);
		DatabaseMysql.ExecuteSQL("INSERT INTO t_login_session(token,sid,pid) VALUES(@p0,@p1,@p2);", token, sid, pid);
		return token;
	}

	public void Send(string line)
	{
		this.Process.StandardInput.WriteLine(line);
	}

	public async Task<string> Login(string token)
	{
		// Call puts the three-digit status and a space in front of the body, so Substring(4) drops
		// "200 " and leaves the session id.
		return (await this.Call("auth?token=" + token)).Substring(4);
	}

	public void Launch(string scheme)
	{
		this.Send(string.Format("Launch {0}://127.0.0.1:{1}/agent/ 1", scheme, this.Port));
		this.WaitFor("listens on");
	}

	// The output after the last match, up to the first line that holds text.
	public string WaitFor(string text, int ms = 5000)
	{
		for(Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < ms; Thread.Sleep(50))
		{
			lock(this._lines)
			{
				int i = this._lines.FindIndex(this._seen, line => line.Contains(text));
				if(i >= 0)
				{
					string seen = string.Join("\n", this._lines.GetRange(this._seen, i + 1 - this._seen));
					this._seen = i + 1;
					return seen;
				}
			}
		}
		throw new TimeoutException(text + " not in\n" + string.Join("\n", this._lines));
	}

	public async Task<string> Call(string path, string post = null)
	{
		string url = string.Format("http://127.0.0.1:{0}/agent/{1}", this.Port, path);
		// A non-null post, even an empty one, sends a form-encoded POST instead of a GET.
		HttpResponseMessage r = await (post == null ? Http.GetAsync(url) : Http.PostAsync(url, new StringContent(post, Encoding.UTF8, "application/x-www-form-urlencoded")));
		// Gives "<status> <body>", so a 404 with an empty body reads "404 ".
		return (int)r.StatusCode + " " + await r.Content.ReadAsStringAsync();
	}

	public async Task<ClientWebSocket> Connect(string text, WebSocketMessageType type = WebSocketMessageType.Text)
	{
		ClientWebSocket socket = new ClientWebSocket();
		await socket.ConnectAsync(new Uri(string.Format("ws://127.0.0.1:{0}/agent/", this.Port)), CancellationToken.None);
		await socket.SendAsync(Encoding.UTF8.GetBytes(text), type, true, CancellationToken.None);
		return socket;
	}

	// A text frame as text, a binary one as base64, a close as null.
	public static async Task<string> Receive(ClientWebSocket socket)
	{
		byte[] buf = new byte[256];
		// A receive that gets no frame within five seconds is cancelled, which throws instead of
		// returning.
		WebSocketReceiveResult r = await socket.ReceiveAsync(buf, new CancellationTokenSource(5000).Token);
		return r.MessageType == WebSocketMessageType.Close ? null : r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(buf, 0, r.Count) : Convert.ToBase64String(buf, 0, r.Count);
	}

	public void Dispose()
	{
		this.Process.StandardInput.Close();
		if(!this.Process.WaitForExit(10000))
			this.Process.Kill();
	}
}

public class AgentServiceTests
{
	[Fact]
	public void StartWritesSettingsTakesCommandsAndExits()
	{
		using Agent agent = new Agent();
		// Four commands are sent in one write. An unknown name, DebugEnable with no argument and
		// DebugEnable with a non-boolean argument should log three errors, and the lowercase
		// fourth command should succeed.
		agent.Send("Bogus\nDebugEnable\nDebugEnable maybe\ndebugenable TRUE");
		Assert.Equal(3, Regex.Matches(agent.WaitFor("DebugEnable:True"), @"\[ERROR\] command").Count);
		// Nothing listens on the agent's port before Launch, so this connect is expected to fail
		// with a logged command error.
		agent.Send("ConnectServiceManager 127.0.0.1 " + agent.Port + " s1");
		agent.WaitFor("[ERROR] command 'ConnectServiceManager");
		// No cfg was supplied, so the agent is expected to write default settings of 10000 and
		// 5000.
		Assert.Matches("\"disconnectTimout\": 10000,\\s*\"notifyTimeout\": 5000", File.ReadAllText(agent.Dir + "/AgentService.cfg"));
		agent.Send("exit");
		agent.WaitFor("service exit");
		agent.Process.WaitForExit(5000);
		Assert.Equal(0, agent.Process.ExitCode);
	}

	[Fact]
	public async Task HttpLaunchLoginPollAndRelogin()
	{
		using Agent agent = new Agent();
		// Holding the port makes the first Launch fail, which checks that a failed start can be
		// retried on the same port.
		TcpListener taken = Agent.Listen(agent.Port);
		agent.Send(string.Format("Launch http://127.0.0.1:{0}/agent/ 1", agent.Port));
		agent.WaitFor("failed: Address already in use");
		taken.Stop();
		agent.Launch("http");
		// With 1000 as the first SetTimeOut value, an idle poll is expected to come back empty
		// after about one second.
		agent.Send("SetTimeOut 1000 0\nDebugEnable true");
		Assert.Equal("404 ", await agent.Call("nothing"));
		Assert.Equal("403 ", await agent.Call("auth"));
		Assert.Equal("403 ", await agent.Call("auth?token=unknown"));
		string token = Agent.Token(1, 2);
		string first = await agent.Login(token);
		Assert.Matches(Agent.SessionId, first);
		agent.WaitFor("[DEBUG] auth token=" + token);
		Stopwatch watch = Stopwatch.StartNew();
		Assert.Equal("200 ", await agent.Call("notify?session=" + first));
		Assert.InRange(watch.ElapsedMilliseconds, 900, 3000);
		// A poll held open while the same token logs in again is expected to get the relogin
		// notice, and after that the old session is refused with 403.
		Task<string> poll = agent.Call("notify?session=" + first);
		await Task.Delay(300);
		Assert.Matches(Agent.SessionId, await agent.Login(token));
		Assert.Equal("200 " + Agent.Notice, await poll);
		Assert.Equal("403 ", await agent.Call("notify?session=" + first));
		agent.Send("DebugEnable false");
		agent.WaitFor("DebugEnable:False");
		Assert.Equal("403 ", await agent.Call("auth?token=unknown"));
		// With debug logging off, a failed auth must still log "token not exist" without any
		// earlier "auth token" line.
		Assert.DoesNotContain("auth token", agent.WaitFor("token not exist"));
	}

	[Fact]
	public async Task SettingsFileAndReloadApplyTimeouts()
	{
		using Agent agent = new Agent("{\"disconnectTimout\": 1000, \"notifyTimeout\": 5000}");
		agent.Launch("http");
		string session = await agent.Login(Agent.Token(3, 4));
		await Task.Delay(2500);
		Assert.Equal("403 ", await agent.Call("notify?session=" + session));
		// After the reload sets notifyTimeout to 300, an empty poll answer is expected within 200
		// to 2000 ms instead of five seconds.
		File.WriteAllText(agent.Dir + "/AgentService.cfg", "{\"disconnectTimout\": 1000, \"notifyTimeout\": 300}");
		agent.Send("ReloadAppSetting");
		agent.WaitFor("finish ReloadAppSetting");
		session = await agent.Login(Agent.Token(3, 4));
		Stopwatch watch = Stopwatch.StartNew();
		Assert.Equal("200 ", await agent.Call("notify?session=" + session));
		Assert.InRange(watch.ElapsedMilliseconds, 200, 2000);
	}

	[Fact]
	public async Task LoggerRoutes()
	{
		using Agent agent = new Agent();
		agent.Launch("http");
		agent.Send("SetTimeOut 100 0\nDebugEnable true");
		// A random sid keeps upload rows from earlier runs out of the logs query below.
		int sid = Random.Shared.Next(1000, int.MaxValue);
		string session = await agent.Login(Agent.Token(sid, 7));
		await agent.Call("notify?session=" + session);
		// Upload takes the session id as sid plus a form body, and an empty body is expected to
		// get 403.
		Assert.Equal("204 ", await agent.Call("logger/upload?sid=" + session, "type=crash&content=hello+world"));
		Assert.Equal("403 ", await agent.Call("logger/upload?sid=" + session, ""));
		Assert.Matches("^200 [0-9: -]{19}\t127.0.0.1\tcrash\thello world\n$", await agent.Call("logger/logs?pid=7&sid=" + sid, ""));
		Assert.Equal("200 ", await agent.Call("logger/logs?sid=1&pid=0", ""));
		Assert.Equal(string.Format("200 {0}\t7\t127.0.0.1\n", sid), await agent.Call("logger/sessions", ""));
		// Each level route should answer with an empty 200 and log one line tagged with that
		// level.
		foreach(string level in new[] { "debug", "info", "warning", "error" })
		{
			Assert.Equal("200 ", await agent.Call("logger/" + level + "?sid=1&pid=2&tag=t&content=c", ""));
			agent.WaitFor(string.Format("[{0}] client {1}: sid:1 pid:2 tag:t content:c", level.ToUpper(), level));
		}
	}

	[Fact]
	public async Task WebSocketLoginReconnectRelogin()
	{
		using Agent agent = new Agent();
		agent.Launch("ws");
		// The 1500 given as the second SetTimeOut value is what the final three-second wait
		// depends on to drop the aborted session.
		agent.Send("SetTimeOut 0 1500\nDebugEnable true");
		Assert.Equal("404 ", await agent.Call(""));
		string token = Agent.Token(5, 6);
		// "0:" plus a token logs in, and "1:" plus a session id reconnects.
		ClientWebSocket first = await agent.Connect("0:" + token);
		string session = await Agent.Receive(first);
		Assert.Matches(Agent.SessionId, session);
		agent.WaitFor("[WEBSOCKET] msg: 0:" + token);
		ClientWebSocket second = await agent.Connect("1:" + session);
		Assert.Equal(session, await Agent.Receive(second));
		// A reconnect with the same session is expected to close the earlier socket.
		Assert.Null(await Agent.Receive(first));
		ClientWebSocket third = await agent.Connect("0:" + token);
		session = await Agent.Receive(third);
		// A fresh token login while second is open should send second the binary notice and then a
		// close.
		Assert.Equal(Agent.Notice, await Agent.Receive(second));
		Assert.Null(await Agent.Receive(second));
		// Each unknown or malformed login line, including a 64-digit session, is expected to be
		// answered only with a close.
		foreach(string bad in new[] { "0:unknown", "1:unknown", "2:x", "0:a:b", "1:" + new string('0', 64) })
			Assert.Null(await Agent.Receive(await agent.Connect(bad)));
		// A valid reconnect line sent as a binary frame is also expected to be refused.
		Assert.Null(await Agent.Receive(await agent.Connect("1:" + session, WebSocketMessageType.Binary)));
		third.Abort();
		ClientWebSocket again = await agent.Connect("1:" + session);
		Assert.Equal(session, await Agent.Receive(again));
		again.Abort();
		// After the last socket is aborted, waiting past the 1500 ms timeout should drop the
		// session, so the reconnect is refused.
		await Task.Delay(3000);
		Assert.Null(await Agent.Receive(await agent.Connect("1:" + session)));
	}

}

public class PrintProfileTests
{
	[Fact]
	public async Task ServiceManagerCommandsAndPrintProfile()
	{
		using Agent agent = new Agent();
		agent.Launch("http");
		TcpListener listener = Agent.Listen();
		agent.Send("ConnectServiceManager 127.0.0.1 " + ((IPEndPoint)listener.LocalEndpoint).Port + " s1");
		using TcpClient manager = await listener.AcceptTcpClientAsync();
		// The agent is expected to send its session argument as the first line to the manager.
		Assert.Equal("s1", await new StreamReader(manager.GetStream()).ReadLineAsync());
		StreamWriter writer = new StreamWriter(manager.GetStream()) { AutoFlush = true };
		// The manager sends commands to the agent one per line.
		writer.WriteLine("PrintProfile");
		await Task.Delay(500);
		writer.WriteLine("DebugEnable true");
		Assert.Equal("404 ", await agent.Call("nothing"));
		Assert.Equal("403 ", await agent.Call("auth"));
		// The report is awaited for up to 70 seconds, and the wait ends at its error-count line.
		string report = agent.WaitFor("error: ", 70000);
		Assert.Contains("当前在线人数: 0", report);
		Assert.Matches(@"service loop: \d+ run, \d+ ms busy", report);
		Assert.Contains("ServiceManager lines received: 1, sent: 0", report);
		// The 404 and 403 requests above should count as two requests, two responses and two
		// errors.
		Assert.Contains("request: 2\nrespose: 2\nerror: 2", report);
	}
}
