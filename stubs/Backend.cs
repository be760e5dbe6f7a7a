// Stands in for the Backend framework library, which is not in this repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using EasyGame;

namespace Backend
{
	public abstract class AgentServiceBase
	{
		public static int authCount, totalAuth;
		protected Dictionary<string, Client> _clients = new Dictionary<string, Client>();
		protected Dictionary<string, ServiceEntry> _services = new Dictionary<string, ServiceEntry>();
		protected WebServiceHolder _webService = new WebServiceHolder();
		protected int _disconnectTimout;
		bool _sweeping;

		public ServiceContext Context { get { return ServiceContext.Current; } }

		public abstract void OnAuth(WebServiceContext ctx);
		public abstract void OnWebSocketAccpet(HttpListenerContext ctx);

		protected Task LaunchHttp(string host, string path, int id)
		{
			this._webService.AddAction("GET", path + "auth", this.OnAuth);
			this._webService.AddAction("GET", path + "notify", this.OnNotify);
			return this.Start(host, id);
		}

		protected Task LaunchWebSocket(string host, int id)
		{
			this._webService.WebSocketHandler = this.OnWebSocketAccpet;
			return this.Start("http" + host.Substring(2), id);
		}

		Task Start(string prefix, int id)
		{
			try
			{
				this._webService.Start(prefix);
			}
			catch(Exception e)
			{
				return Task.FromException(e);
			}
			Log.Info("service {0} listens on {1}", id, prefix);
			if(!this._sweeping)
			{
				this._sweeping = true;
				this.Sweep();
			}
			return Task.CompletedTask;
		}

		async void Sweep()
		{
			while(true)
			{
				await this.Context.Delay(1000);
				foreach(KeyValuePair<string, Client> kv in this._clients.ToList())
				{
					if(kv.Value.LostTime != null && (DateTime.Now - kv.Value.LostTime.Value).TotalMilliseconds > this._disconnectTimout)
					{
						this._clients.Remove(kv.Key);
						kv.Value.Close();
					}
				}
			}
		}

		void OnNotify(WebServiceContext ctx)
		{
			Client client;
			this._clients.TryGetValue(ctx.QueryString["session"] ?? "", out client);
			ClientOverHttp http = client as ClientOverHttp;
			if(http == null)
				ctx.SendHttpError(HttpStatusCode.Forbidden);
			else
				http.Poll(ctx);
		}

		protected async Task ConnectServiceManager(string uri, int port, string session)
		{
			using(TcpClient tcp = new TcpClient())
			{
				await tcp.ConnectAsync(uri, port);
				StreamConnection conn = new StreamConnection(tcp.GetStream());
				this._services["ServiceManager"] = new ServiceEntry { Connection = conn };
				try
				{
					await conn.WriteLine(session);
					string line;
					while((line = await conn.ReadLine()) != null)
						this.Context.Execute(line);
				}
				finally
				{
					this._services.Remove("ServiceManager");
				}
			}
		}

		public void Close()
		{
			this._webService.Close();
			foreach(Client client in this._clients.Values)
				client.Close();
		}
	}

	public class ServiceEntry
	{
		public object Connection;
	}

	public class Client
	{
		public static int MaxCount = 10000;
		static int _count;
		bool _closed;
		public string SessionId;
		public long PlayerKey;
		public string IP;
		public DateTime? LostTime = DateTime.Now;

		protected Client()
		{
			if(_count >= MaxCount)
				throw new OutOfIdCapacity();
			_count++;
		}

		public virtual void Close()
		{
			if(this._closed)
				return;
			this._closed = true;
			_count--;
		}
	}

	public class ClientOverHttp : Client
	{
		public static int NotifyTimeout = 5000;
		WebServiceContext _poll;

		public static ClientOverHttp Alloc(string sessionId)
		{
			return new ClientOverHttp { SessionId = sessionId };
		}

		internal async void Poll(WebServiceContext ctx)
		{
			this.IP = ctx.Request.RemoteEndPoint.Address.ToString();
			if(this._poll != null)
				this.Answer("");
			this._poll = ctx;
			this.LostTime = null;
			await Task.Delay(NotifyTimeout);
			if(this._poll == ctx)
				this.Answer("");
		}

		void Answer(string text)
		{
			this._poll.SendResponse(text);
			this._poll = null;
			this.LostTime = DateTime.Now;
		}

		public void SendNotify(string text, ServiceContext context)
		{
			if(this._poll != null)
				this.Answer(text);
		}

		public override void Close()
		{
			if(this._poll != null)
				this.Answer("");
			base.Close();
		}
	}

	public class ClientOverWebSocket : Client
	{
		WebSocketSession _session;

		public static ClientOverWebSocket Alloc(WebSocketSession session)
		{
			ClientOverWebSocket client = new ClientOverWebSocket { SessionId = session.SessionId };
			client.ReplaceWebSocket(session);
			return client;
		}

		public void ReplaceWebSocket(WebSocketSession session)
		{
			this._session?.Close();
			this._session = session;
			this.LostTime = null;
			this.Watch(session);
		}

		async void Watch(WebSocketSession session)
		{
			ArraySegment<byte> buf = new ArraySegment<byte>(new byte[256]);
			try
			{
				while((await session.Socket.ReceiveAsync(buf, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
					;
			}
			catch(Exception)
			{
			}
			session.Close();
			if(this._session == session)
				this.LostTime = DateTime.Now;
		}

		public void ReloginNotify()
		{
			BinaryStreamWriter writer = new BinaryStreamWriter();
			writer.Write(1);
			writer.Write(500);
			writer.Write("有另一个玩家登录了这个号");
			this._session.Socket.SendAsync(new ArraySegment<byte>(writer.Buffer, 0, writer.Position), WebSocketMessageType.Binary, true, CancellationToken.None);
		}

		public override void Close()
		{
			this._session.Close();
			base.Close();
		}
	}

	public class WebSocketSession
	{
		public string SessionId;
		public WebSocket Socket;

		public WebSocketSession(string sessionId, WebSocket socket)
		{
			this.SessionId = sessionId;
			this.Socket = socket;
		}

		public void Close()
		{
			this.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
		}
	}

	public struct PlayerKey
	{
		public int sid, pid;

		public PlayerKey(long key)
		{
			this.sid = (int)(key >> 32);
			this.pid = (int)key;
		}
	}

	public class OutOfIdCapacity : Exception
	{
	}
}
