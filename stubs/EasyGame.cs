// Stands in for the EasyGame framework library, which is not in this repository.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MySqlConnector;

namespace EasyGame
{
	public enum LogLevel
	{
		DEBUG, INFO, WARNING, ERROR, FATAL
	}

	public static class Log
	{
		static bool[] _enabled = { false, true, true, true, true };

		public static void Enable(LogLevel level) { _enabled[(int)level] = true; }
		public static void Disable(LogLevel level) { _enabled[(int)level] = false; }
		public static void Debug(string fmt, params object[] args) { Write(LogLevel.DEBUG, null, fmt, args); }
		public static void Info(string fmt, params object[] args) { Write(LogLevel.INFO, null, fmt, args); }
		public static void Error(string fmt, params object[] args) { Write(LogLevel.ERROR, null, fmt, args); }
		public static void Fatal(string fmt, params object[] args) { Write(LogLevel.FATAL, null, fmt, args); }
		public static void DebugTag(string tag, string fmt, params object[] args) { Write(LogLevel.DEBUG, tag, fmt, args); }
		public static void InfoTag(string tag, string fmt, params object[] args) { Write(LogLevel.INFO, tag, fmt, args); }
		public static void ErrorTag(string tag, string fmt, params object[] args) { Write(LogLevel.ERROR, tag, fmt, args); }

		public static Logger BeginLog(LogLevel level, string fmt, params object[] args)
		{
			Logger log = new Logger { _level = level };
			log.Append(fmt, args);
			return log;
		}

		static string Format(string fmt, object[] args)
		{
			return args.Length == 0 ? fmt : string.Format(fmt, args);
		}

		static void Write(LogLevel level, string tag, string fmt, object[] args)
		{
			if(_enabled[(int)level])
				Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, tag == null ? "" : "[" + tag + "] ", Format(fmt, args));
		}

		public class Logger
		{
			internal LogLevel _level;
			StringBuilder _text = new StringBuilder();

			public void Append(string fmt, params object[] args)
			{
				this._text.Append(Format(fmt, args));
			}

			public void Commit()
			{
				Write(this._level, null, this._text.ToString(), new object[0]);
			}
		}
	}

	public static class Configuration<T> where T : new()
	{
		public static T AppSettings = new T();
		static JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

		public static bool Load(string file)
		{
			try
			{
				AppSettings = JsonSerializer.Deserialize<T>(File.ReadAllText(file), _options);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		public static void Save(string file)
		{
			File.WriteAllText(file, JsonSerializer.Serialize(AppSettings, _options));
		}
	}

	public class ServiceContext : SynchronizationContext
	{
		public static new ServiceContext Current;
		BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		PerformanceMonitorData _monitor = new PerformanceMonitorData();
		Type _cmdType;
		object _cmdTarget;

		public ServiceContext()
		{
			Current = this;
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			this._queue.Add(delegate { d(state); });
		}

		public void Run()
		{
			SynchronizationContext.SetSynchronizationContext(this);
			Action action;
			while((action = this._queue.Take()) != null)
			{
				long start = Stopwatch.GetTimestamp();
				action();
				this._monitor.Run++;
				this._monitor.Busy += Stopwatch.GetElapsedTime(start);
			}
		}

		public void Exit()
		{
			this._queue.Add(null);
		}

		public Task Delay(int ms)
		{
			return Task.Delay(ms);
		}

		public void LaunchCmdline(Type type, object target)
		{
			this._cmdType = type;
			this._cmdTarget = target;
			new Thread(delegate()
			{
				string line;
				while((line = Console.ReadLine()) != null && line.Trim() != "exit")
					this.Post(state => this.Execute((string)state), line);
				this.Exit();
			}) { IsBackground = true }.Start();
		}

		public async void Execute(string line)
		{
			string[] words = line.Trim().Split(' ', 2);
			if(words[0].Length == 0)
				return;
			try
			{
				MethodInfo method = this._cmdType.GetMethod(words[0], BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance) ?? throw new MissingMethodException("unknown command " + words[0]);
				ParameterInfo[] ps = method.GetParameters();
				string[] parts = words.Length > 1 ? words[1].Split(' ', Math.Max(ps.Length, 1)) : new string[0];
				if(parts.Length != ps.Length)
					throw new ArgumentException(string.Format("{0} takes {1} arguments", method.Name, ps.Length));
				object[] args = new object[ps.Length];
				for(int i = 0; i < ps.Length; i++)
					args[i] = Convert.ChangeType(parts[i], ps[i].ParameterType);
				if(method.Invoke(this._cmdTarget, args) is Task task)
					await task;
			}
			catch(Exception e)
			{
				Log.Error("command '{0}' failed: {1}", line, (e.InnerException ?? e).Message);
			}
		}

		public void BeginPerformanceMonitor()
		{
			this._monitor = new PerformanceMonitorData();
		}

		public PerformanceMonitorData EndPerformanceMonitor()
		{
			return this._monitor;
		}

		public class PerformanceMonitorData
		{
			public int Run;
			public TimeSpan Busy;

			public string Format()
			{
				return string.Format("\tservice loop: {0} run, {1:0} ms busy\n", this.Run, this.Busy.TotalMilliseconds);
			}
		}
	}

	public class StreamConnection
	{
		StreamReader _reader;
		StreamWriter _writer;
		PerformanceMonitorData _monitor;

		public StreamConnection(Stream stream)
		{
			this._reader = new StreamReader(stream);
			this._writer = new StreamWriter(stream) { AutoFlush = true };
		}

		public async Task<string> ReadLine()
		{
			string line = await this._reader.ReadLineAsync();
			if(line != null && this._monitor != null)
				this._monitor.Received++;
			return line;
		}

		public async Task WriteLine(string line)
		{
			await this._writer.WriteLineAsync(line);
			if(this._monitor != null)
				this._monitor.Sent++;
		}

		public void BeginPerformanceMonitor()
		{
			this._monitor = new PerformanceMonitorData();
		}

		public PerformanceMonitorData EndPerformanceMonitor()
		{
			PerformanceMonitorData data = this._monitor;
			this._monitor = null;
			return data;
		}

		public class PerformanceMonitorData
		{
			public int Received, Sent;

			public string Format()
			{
				return string.Format("lines received: {0}, sent: {1}\n", this.Received, this.Sent);
			}
		}
	}

	public class BinaryStreamWriter : BinaryWriter
	{
		public BinaryStreamWriter() : base(new MemoryStream())
		{
		}

		public byte[] Buffer { get { return ((MemoryStream)this.OutStream).GetBuffer(); } }
		public int Position { get { return (int)this.OutStream.Position; } }
	}

	public static class DatabaseMysql
	{
		static string _connString;

		public static void Initialize(string connString)
		{
			_connString = connString;
		}

		static MySqlCommand Command(string sql, object[] args)
		{
			MySqlConnection conn = new MySqlConnection(_connString);
			conn.Open();
			MySqlCommand cmd = new MySqlCommand(sql, conn);
			for(int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, args[i]);
			return cmd;
		}

		public static List<T> QueryObjects<T>(string sql, params object[] args) where T : new()
		{
			List<T> list = new List<T>();
			using(MySqlCommand cmd = Command(sql, args))
			using(cmd.Connection)
			using(MySqlDataReader reader = cmd.ExecuteReader())
			{
				while(reader.Read())
				{
					T obj = new T();
					for(int i = 0; i < reader.FieldCount; i++)
						typeof(T).GetField(reader.GetName(i)).SetValue(obj, reader.IsDBNull(i) ? null : reader.GetValue(i));
					list.Add(obj);
				}
			}
			return list;
		}

		public static Task<List<T>> QueryObjectsAsync<T>(string sql, params object[] args) where T : new()
		{
			return Task.Run(() => QueryObjects<T>(sql, args));
		}

		public static int ExecuteSQL(string sql, params object[] args)
		{
			using(MySqlCommand cmd = Command(sql, args))
			using(cmd.Connection)
				return cmd.ExecuteNonQuery();
		}
	}

	public class WebServiceHolder
	{
		HttpListener _listener = new HttpListener();
		Dictionary<string, Action<WebServiceContext>> _actions = new Dictionary<string, Action<WebServiceContext>>();
		internal Profile _profile = new Profile();
		public Action<HttpListenerContext> WebSocketHandler;

		public void AddAction(string method, string path, Action<WebServiceContext> action)
		{
			this._actions[method + " " + path] = action;
		}

		public Profile ProfileData
		{
			get
			{
				Profile profile = this._profile;
				this._profile = new Profile();
				return profile;
			}
		}

		public void Start(string prefix)
		{
			try
			{
				this._listener.Prefixes.Add(prefix);
				if(!this._listener.IsListening)
				{
					this._listener.Start();
					this.Accept();
				}
			}
			catch(Exception)
			{
				if(this._listener.IsListening)
					this._listener.Prefixes.Remove(prefix);
				else
					this._listener = new HttpListener();
				throw;
			}
		}

		async void Accept()
		{
			while(this._listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = await this._listener.GetContextAsync();
				}
				catch(Exception)
				{
					return;
				}
				this._profile.Request++;
				if(ctx.Request.IsWebSocketRequest && this.WebSocketHandler != null)
				{
					this.WebSocketHandler(ctx);
					continue;
				}
				WebServiceContext wctx = new WebServiceContext(ctx, this);
				try
				{
					Action<WebServiceContext> action;
					if(this._actions.TryGetValue(ctx.Request.HttpMethod + " " + ctx.Request.Url.LocalPath, out action))
						action(wctx);
					else
						wctx.SendHttpError(HttpStatusCode.NotFound);
				}
				catch(Exception e)
				{
					Log.Error("request {0} failed: {1}", ctx.Request.Url, e.Message);
					wctx.SendHttpError(HttpStatusCode.InternalServerError);
				}
			}
		}

		public void Close()
		{
			this._listener.Close();
		}

		public class Profile
		{
			public int Request, Response, RequestError;
		}
	}

	public class WebServiceContext
	{
		WebServiceHolder _holder;
		public HttpListenerRequest Request;
		public HttpListenerResponse Response;
		public NameValueCollection QueryString;

		public WebServiceContext(HttpListenerContext ctx, WebServiceHolder holder)
		{
			this._holder = holder;
			this.Request = ctx.Request;
			this.Response = ctx.Response;
			this.QueryString = new NameValueCollection(ctx.Request.QueryString);
		}

		public bool ReadBody()
		{
			if(!this.Request.HasEntityBody)
				return false;
			using(StreamReader reader = new StreamReader(this.Request.InputStream))
				this.QueryString.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
			return true;
		}

		public void SendResponse(string text)
		{
			this.Send(HttpStatusCode.OK, text);
		}

		public void SendHttpError(HttpStatusCode status)
		{
			this.Send(status, "");
		}

		void Send(HttpStatusCode status, string text)
		{
			WebServiceHolder.Profile profile = this._holder._profile;
			if((int)status >= 400)
				profile.RequestError++;
			try
			{
				byte[] body = Encoding.UTF8.GetBytes(text);
				this.Response.StatusCode = (int)status;
				this.Response.ContentLength64 = body.Length;
				this.Response.OutputStream.Write(body);
				this.Response.Close();
				profile.Response++;
			}
			catch(Exception)
			{
				profile.RequestError++;
			}
		}
	}
}
