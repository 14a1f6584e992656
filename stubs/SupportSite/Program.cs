// Stands in for the vendor's support-site API (https://…/api/installer/…), its release feed (…/releasefeed.json) and its
// download host (presigned package URLs): one loopback HTTP program serving what 002/006/009 call.
//
// Run:    mono SupportSite.exe <port> <config.json> <packagesFolder>      (port 0 = a free one; the URL is printed on stdout)
// Config: {"ApiKeys":  {"<installation code>": {"<ProductId>": {"ActivationKey": "...", "SerialNumber": "..."}, "<ProductId>": {}}},
//          "Products": {"<ProductId>": {"Name","UpgradeCode","MSIUpgradeCode","RequiresElevation","KbUrl","Description"}}}
//         (both read on every request; "Products" only fills release-feed/eligible fields, all optional)
// Folder: packages named "<ProductId> <Version>.exe" or "<ProductId>/<Version>.exe", the highest version per product is current.
// Routes: GET  /releasefeed.json                       every product in the folder, current version (ReleaseFeedItem list)
//         POST /api/installer/session                   Basic base64("Installer-API-Key:<key>") -> 200 + "Authorization: Bearer <token>", else 401
//         GET  /api/installer/eligible-products         Bearer -> the key's products that have a package (SupportSiteApplicationPackageInfo list)
//         GET  /api/installer/download-url/{id}?major=M&minor=m   Bearer -> {"DownloadUrl": "<this host>/files/<package>?sig=<hmac>"}; 404 if not eligible/none
//         GET  /files/{package}?sig=<hmac>              the package bytes (anonymous, like a presigned URL; 403 on a wrong signature)
//         POST /api/installer/activate?key=&fp=&mac=    Bearer -> always 403: this stand-in issues no licences
//         GET  / and /api/                              200, for the web UI's endpoint test
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SupportSite
{
	static class Program
	{
		static Catalog catalog;
		static readonly Dictionary<string, string> sessions = new Dictionary<string, string>(); // bearer token -> installation code
		static readonly HMACSHA256 signer = new HMACSHA256(Guid.NewGuid().ToByteArray());

		static int Main(string[] args)
		{
			if (args.Length != 3 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: SupportSite.exe <port> <config.json> <packagesFolder>");
				return 2;
			}
			catalog = new Catalog(args[1], args[2]);
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			Console.WriteLine($"SupportSite listening on http://127.0.0.1:{port}/");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				Task.Run(() => Handle(context));
			}
		}

		static void Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			string path = request.Url.AbsolutePath;
			try
			{
				if (request.HttpMethod == "GET" && (path == "/" || path == "/api" || path == "/api/"))
					response.StatusCode = 200;
				else if (request.HttpMethod == "GET" && path == "/releasefeed.json")
					Json(response, ReleaseFeed());
				else if (request.HttpMethod == "POST" && path == "/api/installer/session")
					Session(request, response);
				else if (request.HttpMethod == "GET" && path.StartsWith("/files/"))
					File(request, response, Uri.UnescapeDataString(path.Substring("/files/".Length)));
				else if (!path.StartsWith("/api/installer/"))
					response.StatusCode = 404;
				else if (SessionKey(request) is not string key)
					response.StatusCode = 401;
				else if (request.HttpMethod == "GET" && path == "/api/installer/eligible-products")
					Json(response, Eligible(key));
				else if (request.HttpMethod == "GET" && path.StartsWith("/api/installer/download-url/"))
					DownloadUrl(request, response, key, Uri.UnescapeDataString(path.Substring("/api/installer/download-url/".Length)));
				else if (request.HttpMethod == "POST" && path == "/api/installer/activate")
					Text(response, 403, $"Activation of key '{request.QueryString["key"]}' refused: this support-site stand-in issues no licences.");
				else
					response.StatusCode = 404;
			}
			catch (Exception ex)
			{
				Text(response, 500, ex.Message);
			}
			Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
			try { response.Close(); } catch (Exception) { }
		}

		static void Session(HttpListenerRequest request, HttpListenerResponse response)
		{
			string key = null;
			string header = request.Headers["Authorization"] ?? "";
			if (header.StartsWith("Basic "))
			{
				string user = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring("Basic ".Length).Trim()));
				if (user.StartsWith("Installer-API-Key:"))
					key = user.Substring("Installer-API-Key:".Length);
			}
			if (key == null || !catalog.Config.ApiKeys.ContainsKey(key))
			{
				Text(response, 401, "Unknown installation code.");
				return;
			}
			string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			lock (sessions) sessions[token] = key;
			response.Headers["Authorization"] = "Bearer " + token;
			response.StatusCode = 200;
		}

		// The installation code behind the request's Bearer token, if it is still configured
		static string SessionKey(HttpListenerRequest request)
		{
			string header = request.Headers["Authorization"] ?? "";
			string key = null;
			if (header.StartsWith("Bearer "))
				lock (sessions) sessions.TryGetValue(header.Substring("Bearer ".Length).Trim(), out key);
			return key != null && catalog.Config.ApiKeys.ContainsKey(key) ? key : null;
		}

		static object ReleaseFeed()
		{
			Config config = catalog.Config;
			List<Package> packages = catalog.Packages();
			return packages.Select(p => p.ProductId).Distinct().Select(id =>
			{
				Package latest = catalog.Latest(packages, id);
				config.Products.TryGetValue(id, out Product product);
				product = product ?? new Product();
				return new
				{
					Id = id, Name = product.Name ?? id, Version = latest.Version.ToString(), ReleaseDate = latest.ReleaseDate.ToString("s"), product.UpgradeCode,
					product.RequiresElevation, product.KbUrl, product.Description, product.MSIUpgradeCode
				};
			}).ToList();
		}

		static object Eligible(string key)
		{
			Config config = catalog.Config;
			List<Package> packages = catalog.Packages();
			return config.ApiKeys[key].Select(entry => new { entry, latest = catalog.Latest(packages, entry.Key) }).Where(x => x.latest != null).Select(x =>
			{
				config.Products.TryGetValue(x.entry.Key, out Product product);
				return new
				{
					ProductId = x.entry.Key, ProductName = product?.Name ?? x.entry.Key, Version = x.latest.Version.ToString(), ReleaseDate = x.latest.ReleaseDate.ToString("s"),
					x.entry.Value?.ActivationKey, x.entry.Value?.SerialNumber, Checksum = catalog.Checksum(x.latest), product?.Description
				};
			}).ToList();
		}

		static void DownloadUrl(HttpListenerRequest request, HttpListenerResponse response, string key, string productId)
		{
			int.TryParse(request.QueryString["major"], out int major);
			int.TryParse(request.QueryString["minor"], out int minor);
			Package package = catalog.Config.ApiKeys[key].ContainsKey(productId) ? catalog.Latest(catalog.Packages(), productId, major, minor) : null;
			if (package == null)
			{
				Text(response, 404, $"No package of '{productId}' {major}.{minor} for this installation code.");
				return;
			}
			string relative = string.Join("/", package.RelativePath.Split('/').Select(Uri.EscapeDataString));
			Json(response, new { DownloadUrl = $"http://{request.Url.Authority}/files/{relative}?sig={Sign(package.RelativePath)}" });
		}

		static void File(HttpListenerRequest request, HttpListenerResponse response, string relativePath)
		{
			Package package = catalog.Packages().FirstOrDefault(p => p.RelativePath == relativePath);
			if (package == null || request.QueryString["sig"] != Sign(relativePath))
			{
				Text(response, package == null ? 404 : 403, "No such package, or the link is not signed.");
				return;
			}
			using (FileStream stream = System.IO.File.OpenRead(package.Path))
			{
				response.ContentType = "application/octet-stream";
				response.ContentLength64 = stream.Length;
				stream.CopyTo(response.OutputStream);
			}
		}

		static string Sign(string relativePath)
		{
			lock (signer) return BitConverter.ToString(signer.ComputeHash(Encoding.UTF8.GetBytes(relativePath))).Replace("-", "").ToLowerInvariant();
		}

		static void Json(HttpListenerResponse response, object body) => Write(response, 200, "application/json", JsonConvert.SerializeObject(body));

		static void Text(HttpListenerResponse response, int status, string body) => Write(response, status, "text/plain", body);

		static void Write(HttpListenerResponse response, int status, string contentType, string body)
		{
			byte[] bytes = new UTF8Encoding(false).GetBytes(body);
			response.StatusCode = status;
			response.ContentType = contentType + "; charset=utf-8";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}
	}
}
