/*
 * Handles the client-logging HTTP routes. Three level handlers write a request's sid, pid, tag and
 * content to the log and answer with an empty 200. One route lists a player's rows from
 * t_client_upload as tab-separated text, and another lists the sid, pid and IP of each entry in
 * _clients.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using EasyGame;
using Backend;

namespace Game
{
	internal partial class AgentService
	{
		private void OnClientDebug(WebServiceContext ctx)
		{
			this.OnClientLog(ctx, LogLevel.DEBUG);
		}

		private void OnClientInfo(WebServiceContext ctx)
		{
			this.OnClientLog(ctx, LogLevel.INFO);
		}

		private void OnClientWarning(WebServiceContext ctx)
		{
			this.OnClientLog(ctx, LogLevel.WARNING);
		}

		/// <summary>
		/// Query keys missing from the request are passed as null, which string.Format writes as
		/// empty text. The level name is lowercased, so LogLevel.WARNING is logged as "client
		/// warning".
		/// </summary>
		private void OnClientLog(WebServiceContext ctx, LogLevel level)
		{
			NameValueCollection qs = ctx.QueryString;
			Log.BeginLog(level, "client {0}: sid:{1} pid:{2} tag:{3} content:{4}", level.ToString().ToLower(), qs["sid"], qs["pid"], qs["tag"], qs["content"]).Commit();
			ctx.SendResponse("");
		}

		private void OnClientLogs(WebServiceContext ctx)
		{
			// @p0 and @p1 take sid and then pid, in argument order.
			List<ClientUpload> rows = DatabaseMysql.QueryObjects<ClientUpload>("SELECT time,ip,type,content FROM t_client_upload WHERE sid=@p0 AND pid=@p1 ORDER BY id;", ctx.QueryString["sid"], ctx.QueryString["pid"]);
			// The wildcard CORS header lets a page from any origin read this listing.
			ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
			// Each row becomes one line, in id order. With no rows the body is empty and the
			// status is still 200.
			ctx.SendResponse(string.Concat(rows.Select(r => string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\n", r.time, r.ip, r.type, r.content))));
		}

		private void OnClientSessions(WebServiceContext ctx)
		{
			ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
			ctx.SendResponse(string.Concat(this._clients.Values.Select(c =>
			{
				PlayerKey pk = new PlayerKey(c.PlayerKey);
				return string.Format("{0}\t{1}\t{2}\n", pk.sid, pk.pid, c.IP);
			})));
		}

		public class ClientUpload
		{
			public DateTime time;
			public string ip, type, content;
		}
	}
}
