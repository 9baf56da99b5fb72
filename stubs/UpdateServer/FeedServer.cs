// Stand-in for the maker's update server (the site that the "UpdateSite" appSetting names): an HTTP
// server on 127.0.0.1 that answers a GET or POST of /<path> with the file <folder>/<path>, e.g. the
// update feed updates/<bundleID>.plist, the news feed news/<bundleID>.plist or airtunesKey.plist; any
// other path gets 404. A request's body and query are read and not used.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateServer
{
	public sealed class FeedServer : IDisposable
	{
		readonly string _folder;
		readonly TcpListener _listener;

		/// <summary>
		/// Port 0 takes a free port; Site tells which.
		/// </summary>
		public FeedServer(string folder, int port = 0)
		{
			_folder = Path.GetFullPath(folder);
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public string Site
		{
			get { return "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: UpdateServer <folder> [port]");
				return 2;
			}
			using (var server = new FeedServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
			{
				Console.WriteLine(server.Site);
				// Serves until standard input ends.
				while (Console.ReadLine() != null) { }
			}
			return 0;
		}

		void Accept()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = _listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(state =>
				{
					try
					{
						Serve(client);
					}
					catch (Exception)
					{
						// A client that went away or sent no HTTP request.
					}
				});
			}
		}

		void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				string[] request = ReadLine(stream).Split(' ');
				int length = 0;
				string header;
				while ((header = ReadLine(stream)).Length > 0)
				{
					if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(header.Substring(15).Trim());
					else if (header.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
						Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");
				}
				var content = new byte[length];
				for (int done = 0, read; done < length && (read = stream.Read(content, done, length - done)) > 0; done += read) { }

				string path = Path.Combine(_folder, Uri.UnescapeDataString(request[1].Split('?')[0].TrimStart('/')));
				if (!File.Exists(path))
				{
					Send(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					return;
				}
				byte[] body = File.ReadAllBytes(path);
				Send(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
				stream.Write(body, 0, body.Length);
			}
		}

		static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			for (int b; (b = stream.ReadByte()) >= 0 && b != '\n'; )
			{
				if (b != '\r')
					line.Append((char)b);
			}
			return line.ToString();
		}

		static void Send(Stream stream, string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			_listener.Stop();
		}
	}
}
