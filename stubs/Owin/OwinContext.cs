// Stand-in for Microsoft.Owin (OwinMiddleware, IOwinContext, IOwinRequest, IOwinResponse, PathString, IReadableStringCollection):
// one HTTP/1.1 request read from a TCP stream and its buffered response, written back with Content-Length and Connection: close.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
	public abstract class OwinMiddleware
	{
		protected OwinMiddleware(OwinMiddleware next) { Next = next; }
		protected OwinMiddleware Next { get; set; }
		public abstract Task Invoke(IOwinContext context);
	}

	public interface IOwinContext
	{
		IOwinRequest Request { get; }
		IOwinResponse Response { get; }
	}

	public interface IOwinRequest
	{
		string Method { get; }
		PathString Path { get; }
		Uri Uri { get; }
		IReadableStringCollection Query { get; }
	}

	public interface IOwinResponse
	{
		int StatusCode { get; set; }
		string ContentType { get; set; }
		Task WriteAsync(byte[] data);
		Task WriteAsync(string text);
	}

	public interface IReadableStringCollection
	{
		string this[string key] { get; }
	}

	public struct PathString
	{
		public PathString(string value) { Value = value; }
		public string Value { get; }
		public override string ToString() => Value;
	}

	internal class NotFoundMiddleware : OwinMiddleware
	{
		public NotFoundMiddleware() : base(null) { }
		public override Task Invoke(IOwinContext context)
		{
			context.Response.StatusCode = 404;
			return Task.FromResult(0);
		}
	}

	internal class OwinContext : IOwinContext, IOwinRequest, IOwinResponse, IReadableStringCollection
	{
		public Stream Transport { get; private set; }
		public bool Upgraded { get; set; }
		public Dictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public byte[] RequestBody { get; private set; }
		public List<KeyValuePair<string, string>> ResponseHeaders { get; } = new List<KeyValuePair<string, string>>();
		public string ReasonPhrase { get; set; }
		public MemoryStream ResponseBody { get; } = new MemoryStream();
		private Dictionary<string, string> _query;

		public IOwinRequest Request => this;
		public IOwinResponse Response => this;
		public string Method { get; private set; }
		public PathString Path { get; private set; }
		public Uri Uri { get; private set; }
		public IReadableStringCollection Query => this;
		public string this[string key] => _query.TryGetValue(key, out var v) ? v : null;
		public int StatusCode { get; set; } = 200;
		public string ContentType { get; set; }
		/// <summary>
		/// Writes only fill the buffer, and WriteResponseAsync sends it after the pipeline, so
		/// status and headers may still change after a write; with the HttpListener host the first
		/// write sends them.
		/// </summary>
		public Task WriteAsync(byte[] data) => ResponseBody.WriteAsync(data, 0, data.Length);
		public Task WriteAsync(string text) => WriteAsync(Encoding.UTF8.GetBytes(text));

		/// <summary>Reads the request line, headers and body (Content-Length or chunked); null when the client sent nothing.</summary>
		public static async Task<OwinContext> ReadAsync(Stream stream, int port)
		{
			var buffer = new List<byte>();
			var chunk = new byte[8192];
			int headerEnd;
			while ((headerEnd = IndexOfHeaderEnd(buffer)) < 0)
			{
				int n = await stream.ReadAsync(chunk, 0, chunk.Length);
				if (n <= 0) return null;
				buffer.AddRange(chunk.Take(n));
			}
			var lines = Encoding.ASCII.GetString(buffer.ToArray(), 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
			var first = lines[0].Split(' ');
			var ctx = new OwinContext { Transport = stream, Method = first[0] };
			foreach (var line in lines.Skip(1))
			{
				int colon = line.IndexOf(':');
				if (colon > 0) ctx.RequestHeaders[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			var target = first.Length > 1 ? first[1] : "/";
			ctx.RequestHeaders.TryGetValue("Host", out var host);
			ctx.Uri = new Uri("http://" + (host ?? "localhost:" + port) + target);
			ctx.Path = new PathString(Uri.UnescapeDataString(ctx.Uri.AbsolutePath));
			// A key repeated in the query keeps only its last value here, e.g. "a=1&a=2" gives
			// "2", whereas Microsoft.Owin's query indexer merges repeated values.
			ctx._query = ctx.Uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => p.Split(new[] { '=' }, 2))
				.GroupBy(p => Uri.UnescapeDataString(p[0]), StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.Last().Length > 1 ? Uri.UnescapeDataString(g.Last()[1].Replace('+', ' ')) : "", StringComparer.OrdinalIgnoreCase);

			var rest = new MemoryStream(buffer.Skip(headerEnd + 4).ToArray());
			var body = new MemoryStream();
			if (ctx.RequestHeaders.TryGetValue("Transfer-Encoding", out var te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				while (true)
				{
					var sizeLine = await ReadLineAsync(rest, stream);
					int size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
					if (size == 0) { await ReadLineAsync(rest, stream); break; }
					await CopyAsync(rest, stream, body, size);
					await ReadLineAsync(rest, stream);
				}
			}
			else if (ctx.RequestHeaders.TryGetValue("Content-Length", out var cl) && long.TryParse(cl, out var length))
			{
				await CopyAsync(rest, stream, body, length);
			}
			ctx.RequestBody = body.ToArray();
			return ctx;
		}

		/// <summary>Writes the status line, headers and the buffered body.</summary>
		public async Task WriteResponseAsync()
		{
			var body = ResponseBody.ToArray();
			var sb = new StringBuilder();
			// Without a reason phrase the HttpStatusCode name is sent, so 404 gives "NotFound" and
			// a code with no enum member gives its number, while HttpListener sends the standard
			// phrase "Not Found".
			sb.Append("HTTP/1.1 ").Append(StatusCode).Append(' ').Append(ReasonPhrase ?? ((HttpStatusCode)StatusCode).ToString()).Append("\r\n");
			if (ContentType != null) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
			foreach (var h in ResponseHeaders) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
			sb.Append("Content-Length: ").Append(body.Length).Append("\r\nConnection: close\r\n\r\n");
			var head = Encoding.UTF8.GetBytes(sb.ToString());
			await Transport.WriteAsync(head, 0, head.Length);
			if (Method != "HEAD") await Transport.WriteAsync(body, 0, body.Length);
			await Transport.FlushAsync();
		}

		private static int IndexOfHeaderEnd(List<byte> b)
		{
			for (int i = 0; i + 3 < b.Count; i++)
				if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
			return -1;
		}

		private static async Task<int> ReadByteAsync(MemoryStream rest, Stream stream)
		{
			if (rest.Position < rest.Length) return rest.ReadByte();
			var one = new byte[1];
			return await stream.ReadAsync(one, 0, 1) == 1 ? one[0] : -1;
		}

		private static async Task<string> ReadLineAsync(MemoryStream rest, Stream stream)
		{
			var sb = new StringBuilder();
			int c;
			while ((c = await ReadByteAsync(rest, stream)) >= 0 && c != '\n') if (c != '\r') sb.Append((char)c);
			return sb.ToString();
		}

		private static async Task CopyAsync(MemoryStream rest, Stream stream, Stream target, long count)
		{
			var buf = new byte[8192];
			while (count > 0)
			{
				int want = (int)Math.Min(buf.Length, count);
				int n = rest.Position < rest.Length ? rest.Read(buf, 0, want) : await stream.ReadAsync(buf, 0, want);
				if (n <= 0) throw new EndOfStreamException();
				await target.WriteAsync(buf, 0, n);
				count -= n;
			}
		}
	}
}
