/*
 * Authenticates game clients by looking up their login token in the t_login_session table, over
 * plain HTTP (OnAuth) or a WebSocket handshake (OnWebSocketAccpet). Each client gets a fresh
 * session id. _clients maps session ids to clients and _playerId2Session maps packed player keys
 * to session ids, so a second login for the same player closes and drops the earlier client first.
 * Main loads AgentService.cfg, writing it with defaults when loading fails, then exposes the
 * ICmdLine methods as console commands. Those commands set the database connection, timeouts,
 * debug logging and launch mode, and toggle a periodic performance log. An HTTP launch also
 * registers POST routes for client-side logging.
 */
using System;
using System.Net.WebSockets;
using System.Net;
using System.Text;
using System.Collections.Specialized;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyGame;
using Backend;

namespace Game
{
	internal partial class AgentService : AgentServiceBase, ICmdLine
	{
		/// <summary>
		/// 处理授权请求，http验证通过后，会创建一个客户端
		/// </summary>
		public override void OnAuth(WebServiceContext ctx)
		{
			// A missing or empty token is rejected with 403 before any database query.
			string token = ctx.QueryString["token"];
			Log.Debug("auth token={0}", token);
			if(string.IsNullOrEmpty(token))
			{
				ctx.SendHttpError(HttpStatusCode.Forbidden);
				return;
			}
			List<PlayerKeyFromDB> players = DatabaseMysql.QueryObjects<PlayerKeyFromDB>("SELECT sid,pid FROM t_login_session WHERE token=@p0;", token);
			if(players.Count == 0)
			{
				Log.Info("token not exist.");
				ctx.SendHttpError(HttpStatusCode.Forbidden);
				return;
			}
			// Only the first matching row is used if the token maps to several sessions.
			PlayerKeyFromDB pk = players[0];
			// pk is converted to a long key through PlayerKeyFromDB's implicit operator, so
			// lookups compare sid and pid together rather than by object identity.
			if(this._playerId2Session.ContainsKey(pk))
			{
				string session = this._playerId2Session[pk];
				Client c;
				if(_clients.TryGetValue(session, out c))
				{
					Log.Info("player relogin sid:{0} pid:{1} old ip:{2} new ip:{3}", pk.sid, pk.pid, c.IP, ctx.Request.RemoteEndPoint.Address.ToString());

					BinaryStreamWriter writer = new BinaryStreamWriter();
					writer.Write(1);
					writer.Write(500);
					writer.Write("有另一个玩家登录了这个号");
					// 发送一个tick就会断掉， 所以发送tick之后就删除这个账号了
					string notify = Convert.ToBase64String(writer.Buffer, 0, writer.Position);
					ClientOverHttp c2 = c as ClientOverHttp;
					c2.SendNotify(notify, this.Context);
					
					// The old session is removed from _clients, and its _playerId2Session entry is
					// overwritten further down, so the earlier client can no longer be found by
					// either map.
					this._clients.Remove(session);
					c.Close();
				}
			}
			// A Guid without dashes gives a 32-character hex session id that the client must
			// present on later requests.
			string sessionId = Guid.NewGuid().ToString().Replace("-", "");
			ClientOverHttp client = ClientOverHttp.Alloc(sessionId);
			client.PlayerKey = pk;
			this._playerId2Session[pk] = sessionId;
			
			Log.Info("client connect: sid={0} pid={1} sessionId={2}", pk.sid, pk.pid, sessionId);
			AgentServiceBase.authCount++;
			AgentServiceBase.totalAuth++;
			this._clients.Add(sessionId, client);
			// The wildcard CORS header lets browser pages from any origin read the returned
			// session id.
			ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
			ctx.SendResponse(sessionId);
		}

		/// <summary>
		/// The first text message is the handshake: "0:token" starts a new login and "1:sessionId"
		/// reattaches a new socket to an existing client. Anything else closes the socket.
		/// </summary>
		public override async void OnWebSocketAccpet(HttpListenerContext ctx)
		{
			WebSocket socket = null;
			try
			{
				// No subprotocol is requested, and the keep-alive interval is one minute.
				HttpListenerWebSocketContext sockCtx = await ctx.AcceptWebSocketAsync(null, new TimeSpan(0, 1, 0));
				string ip = ctx.Request.RemoteEndPoint.Address.ToString();
				Log.InfoTag("WEBSOCKET", "Accept new connection, ip={0}, origion:{1}", ip, sockCtx.Origin);
				
				socket = sockCtx.WebSocket; 
				// The handshake must fit in 64 bytes. A longer message arrives with EndOfMessage
				// false and is rejected below.
				ArraySegment<byte> buf = new ArraySegment<byte>(new byte[64]);
				WebSocketReceiveResult r = await socket.ReceiveAsync(buf, System.Threading.CancellationToken.None);
				if(r.MessageType != WebSocketMessageType.Text)
				{
					Log.ErrorTag("WEBSOCKET", "wrong message type");
					socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
					return;
				}
				if(!r.EndOfMessage)
				{
					Log.ErrorTag("WEBSOCKET", "incomplete message type");
					socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
					return;
				}
				string msg = Encoding.UTF8.GetString(buf.Array, 0, r.Count);
				Log.DebugTag("WEBSOCKET","msg: "+msg);
				// Exactly one colon is allowed. For example, "0:abc" splits into two parts, but
				// "0:a:b" gives three and is closed.
				string[] args = msg.Split(':');
				if(args.Length != 2)
				{
					Log.InfoTag("WEBSOCKET", "wrong message: '{0}'", msg);
					socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
					return;
				}
				
				switch(args[0])
				{
				case "0":
					{
						string token = args[1];
						Log.Debug("auth token={0}", token);
						List<PlayerKeyFromDB> players = await DatabaseMysql.QueryObjectsAsync<PlayerKeyFromDB>("SELECT sid,pid FROM t_login_session WHERE token=@p0;", token);
						if(players.Count == 0)
						{
							Log.Error("token[{0}] not exist.", token);
							socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
							return;
						}
						PlayerKeyFromDB pk = players[0];
						if(this._playerId2Session.ContainsKey(pk))
						{
							string session = this._playerId2Session[pk];
							Client c;
							if(_clients.TryGetValue(session, out c))
							{
								Log.Info("player relogin sid:{0} pid:{1} old ip:{2} new ip:{3}", pk.sid, pk.pid, c.IP, ip);
								ClientOverWebSocket c2 = c as ClientOverWebSocket;
								c2.ReloginNotify();
								this._clients.Remove(session);
								c.Close();
							}
						}
						string sessionId = Guid.NewGuid().ToString().Replace("-", "");
						Client client = ClientOverWebSocket.Alloc(new WebSocketSession(sessionId, socket));
						client.PlayerKey = pk;
						client.IP = ip;
						this._playerId2Session[pk] = sessionId;
						Log.Info("client connect: sid={0} pid={1} sessionId={2} ip={3}", pk.sid, pk.pid, sessionId, ip);
						this._clients.Add(sessionId, client);
						// The new session id is echoed back as text so the client can later
						// reconnect with "1:" plus this id.
						socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(sessionId)), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
						AgentServiceBase.authCount++;
						AgentServiceBase.totalAuth++;
					}
					break;
				case "1":
					{
						// A reconnect needs only a session that is still in _clients. The client
						// object keeps its state and just gets the new socket and IP.
						string session = args[1];
						Client client;
						if(!_clients.TryGetValue(session, out client))
						{
							Log.InfoTag("WEBSOCKET", "session is not found.");
							socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
							return;
						}
						Log.Debug("client[{0}] reconnect. ip={1}", session, ip);
						ClientOverWebSocket c2 = client as ClientOverWebSocket;
						c2.ReplaceWebSocket(new WebSocketSession(session, socket));
						c2.IP = ip;
						socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(session)), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
					}
					break;
				default:
					Log.InfoTag("WEBSOCKET", "wrong message: '{0}'", msg);
					socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
					return;
				}
				
			}
			catch(OutOfIdCapacity)
			{
				// Running out of id capacity gets its own message. Any other failure, such as in
				// the accept, receive or database query, falls to the general handler with its
				// stack trace.
				Log.ErrorTag("WEBSOCKET", "too many client connected and out of the max client count limit.");
				if(socket != null)
					socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
			}
			catch(Exception e)
			{
				Log.ErrorTag("WEBSOCKET", "Accpet new client failed:{0}\n{1}", e.Message, e.StackTrace);
				if(socket != null)
					socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "", System.Threading.CancellationToken.None);
			}
			
		}
		Task ICmdLine.ConnectServiceManager(string uri, int port, string session)
		{
			return base.ConnectServiceManager(uri, port, session);
		}
		
		/// <summary>
		/// Launch reads the disconnect timeout first. A host starting with "ws" (which also matches
		/// "wss") selects WebSocket mode, and any other host is treated as HTTP.
		/// </summary>
		Task ICmdLine.Launch(string host, int id)
		{
			AppSetting cfg = Configuration<AppSetting>.AppSettings;
			_disconnectTimout = cfg.disconnectTimout;
			// 协议为ws
			if(host.StartsWith("ws"))
				return base.LaunchWebSocket(host, id);
			
			// 协议为http
			ClientOverHttp.NotifyTimeout = cfg.notifyTimeout;
			string path = new Uri(host.Replace("+", "localhost")).LocalPath;
			Log.Info("path:{0}", path);
			
			this.AddLoggerActions(string.Format("{0}logger/", path));
			return base.LaunchHttp(host, path, id);
		}
		
		/// <summary>
		/// Reloading re-reads the file and reapplies both timeouts. Settings are copied out of
		/// AppSettings, so a reload only affects values set here.
		/// </summary>
		void ICmdLine.ReloadAppSetting()
		{
			Log.Info("start ReloadAppSetting");
			Configuration<AppSetting>.Load("AgentService.cfg");
			AppSetting cfg = Configuration<AppSetting>.AppSettings;
			_disconnectTimout = cfg.disconnectTimout;
			ClientOverHttp.NotifyTimeout = cfg.notifyTimeout;
			Log.Info("finish ReloadAppSetting");
		}
		
		
		/// <summary>
		/// printProfile marks a running profile loop and also serves as its stop signal.
		/// profileRound numbers each started loop so that a stale loop can tell it has been
		/// replaced.
		/// </summary>
		bool printProfile = false;
		int profileRound = 0;
		/// <summary>
		/// Each round starts monitors on every service's StreamConnection and on the context, waits
		/// 60000, then ends them and writes one combined log entry.
		/// </summary>
		private async void BeginProfilePrint()
		{
			//阻止同时2个进入
			if(printProfile)
				return;
			printProfile = true;
			int round = ++profileRound;
			try
			{
				while(printProfile)
				{
					//begin
					foreach(var kv in this._services)
					{
						StreamConnection conn = kv.Value.Connection as StreamConnection;
						if(conn == null)
							continue;
						conn.BeginPerformanceMonitor();
					}
					this.Context.BeginPerformanceMonitor();
					await this.Context.Delay(60000);
					// If profiling is stopped and restarted during the delay, profileRound moves
					// on. For example, loop 1 wakes to see profileRound 2 and returns without
					// logging, leaving loop 2 in charge.
					if(round != profileRound)
						return;
					//end
					Log.Logger log = Log.BeginLog(LogLevel.INFO, "性能数据分析: \n");
					log.Append("\t当前在线人数: {0}\n", this._clients.Count);
					log.Append(this.Context.EndPerformanceMonitor().Format());
					foreach(var kv in this._services)
					{
						StreamConnection conn = kv.Value.Connection as StreamConnection;
						if(conn == null)
							continue;
						StreamConnection.PerformanceMonitorData d = conn.EndPerformanceMonitor();
						if(d == null)
							continue;
						log.Append(kv.Key+" "+d.Format());
					}
					WebServiceHolder.Profile wp = _webService.ProfileData;
					log.Append("WebService Profile:\n\trequest: {0}\nrespose: {1}\nerror: {2}", wp.Request, wp.Response, wp.RequestError);
					// A stop request clears printProfile, but a loop already waiting still logs
					// this round before the while condition ends it.
					log.Commit();
				}
			}
			finally
			{
				// Only the newest loop clears the flag, so an older loop exiting cannot mark a
				// newer running loop as stopped.
				if(round == profileRound)
					printProfile = false;
			}
		}
		
		/// <summary>
		/// The same command toggles profiling on and off.
		/// </summary>
		void ICmdLine.PrintProfile()
		{
			//再次调用表示停止
			if(printProfile)
				printProfile = false;
			else
				this.BeginProfilePrint();
		}
		
		void ICmdLine.SetConnectionString(string connString)
		{
			DatabaseMysql.Initialize(connString);
		}
		
		void ICmdLine.DebugEnable(bool enable)
		{
			Log.Info("DebugEnable:{0}", enable);
			if(enable)
				Log.Enable(LogLevel.DEBUG);
			else
				Log.Disable(LogLevel.DEBUG);
		}
		void ICmdLine.SetTimeOut(int notifyTimeout, int disconnectTimout)
		{
			// Zero means "leave unchanged" for either timeout.
			if(disconnectTimout != 0)
				this._disconnectTimout = disconnectTimout;
			if(notifyTimeout != 0)
				ClientOverHttp.NotifyTimeout = notifyTimeout;
		}

		/// <summary>
		/// Registers seven POST routes under path. Launch only calls this for HTTP hosts.
		/// </summary>
		public void AddLoggerActions(string path)
		{
			this._webService.AddAction("POST", string.Format("{0}upload", path), OnClientUpload);
			this._webService.AddAction("POST", string.Format("{0}debug", path), OnClientDebug);
			this._webService.AddAction("POST", string.Format("{0}info", path), OnClientInfo);
			this._webService.AddAction("POST", string.Format("{0}warning", path), OnClientWarning);
			this._webService.AddAction("POST", string.Format("{0}error", path), OnClientError);
			this._webService.AddAction("POST", string.Format("{0}logs", path), OnClientLogs);
			this._webService.AddAction("POST", string.Format("{0}sessions", path), OnClientSessions);
		}
		
		private void OnClientError(WebServiceContext ctx)
		{
			NameValueCollection qs = ctx.QueryString;
			string sid = qs["sid"];
			string pid = qs["pid"];
			string tag = qs["tag"];
			string content = qs["content"];
			// pid is placeholder {3} while tag and content are {1} and {2}, so the argument order
			// differs from the text order.
			Log.Error("client error: sid:{0} pid:{3} tag:{1} content:{2}", sid, tag, content, pid);
			ctx.SendResponse("");
		}

		private void OnClientUpload(WebServiceContext ctx)
		{
			// do/while(false) lets break skip straight to the end once a response has been sent.
			do
			{
				if(!ctx.ReadBody())
				{
					ctx.SendHttpError(HttpStatusCode.Forbidden);
					break;
				}
				// Here "sid" is a session id, not a server id. A missing or unknown session passes
				// 0L instead of the client's player key.
				string sessionId = ctx.QueryString["sid"];
				Client c = null;
				if(sessionId != null)
					this._clients.TryGetValue(sessionId, out c);
				string type = ctx.QueryString["type"];
				string content = ctx.QueryString["content"];
				PlayerKey pk = new PlayerKey((c == null) ? 0L : c.PlayerKey);
				string ip = ctx.Request.RemoteEndPoint.Address.ToString();
				ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");

				DatabaseMysql.ExecuteSQL("INSERT INTO t_client_upload(sid,pid,ip,ua,type,content,time) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,NOW());", pk.sid, pk.pid, ip, ctx.Request.UserAgent, type, content);
				// After the insert, the reply is 204 with no body. type and content come from the
				// query string, not from the body read above.
				ctx.SendHttpError(HttpStatusCode.NoContent);
			} while(false);
		}
		
		/// <summary>
		/// Holds the latest session per packed player key. Entries are overwritten on relogin, not
		/// removed here.
		/// </summary>
		private Dictionary<long, string> _playerId2Session = new Dictionary<long, string>();
		public class PlayerKeyFromDB
		{
			public int sid;
			public int pid;
			/// <summary>
			/// sid fills the high 32 bits and pid the low 32. The uint cast stops a negative pid
			/// from sign-extending over sid. For example, sid=3, pid=-1 gives 0x00000003FFFFFFFF.
			/// </summary>
			public static implicit operator long(PlayerKeyFromDB key)
			{
				return (long)key.sid << 32 | (uint)key.pid;
			}
		}
	}
	
	class AppSetting
	{
		/// <summary>
		/// These initialisers are the values Main saves when AgentService.cfg cannot be loaded.
		/// </summary>
		public int disconnectTimout = 10*1000;
		public int notifyTimeout = 5*1000;
	}
	
	class Program
	{
		/// <summary>
		/// The unhandled-exception handler is attached before anything else runs. context.Run
		/// blocks until the service exits, after which the service is closed.
		/// </summary>
		static void Main(string[] args)
		{
			ServiceContext context = new ServiceContext();
			AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) {
				Exception ex = (Exception)e.ExceptionObject;
				// Logs each exception down the chain. The innermost one is then reported as fatal
				// before the process exits.
				while(ex.InnerException != null)
				{
					Log.Error("Error message: {0}\n\tCall Stack:{1}", ex.Message, ex.StackTrace);
					ex = ex.InnerException;
				}
				Log.Fatal("UnhandledException. Error message: {0}\n\tCall Stack:{1}\n\n", ex.Message, ex.StackTrace);
				context.Exit();
			};

			try
			{
				if(!Configuration<AppSetting>.Load("AgentService.cfg"))
					Configuration<AppSetting>.Save("AgentService.cfg");
				// UTF-8 console encoding is needed for the Chinese log text and command input.
				Console.InputEncoding = Encoding.UTF8;
				Console.OutputEncoding = Encoding.UTF8;
				System.Threading.Thread.CurrentThread.Name = "Main";
				AgentService service = new AgentService();
				context.LaunchCmdline(typeof(ICmdLine), service);

				context.Run();
				Log.Info("service exit");
				service.Close();
			}
			catch(Exception e)
			{
				Log.Error("service failed. error:{0}\ncall stack:{1}", e.Message, e.StackTrace);
			}
		}
	}
	
	/// <summary>
	/// AgentService implements these explicitly, so they are reachable only through the interface
	/// that Main passes to LaunchCmdline.
	/// </summary>
	interface ICmdLine
	{
		Task ConnectServiceManager(string uri, int port, string session);
		void SetConnectionString(string connString);
		Task Launch(string host, int id);
		void PrintProfile();
		void DebugEnable(bool enable);
		void ReloadAppSetting();
		void SetTimeOut(int notifyTimeout, int disconnectTimout);
	}
}
