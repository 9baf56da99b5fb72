/*
 * Reads one RTSP request from a network stream by collecting header lines up to the first empty
 * line, building an RtspRequest from them, and then reading exactly Content-Length bytes as the
 * body. Lines and body bytes both come through one StreamLineReader, so the body is read from the
 * stream right after the headers.
 */
using System;
using System.Net.Sockets;
using System.Globalization;
using System.Collections.Generic;

using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtsp
{
	//Reads incoming RTSP lines, and parses them into an RtspRequest.
	internal class RtspReader
	{
		private NetworkStream mNetStream;
		private StreamLineReader mLineReader;
		
		public RtspReader(NetworkStream netStream, SyncCloseSignaler closeSignaler)
		{
			mNetStream = netStream;
			
			mLineReader = new StreamLineReader(mNetStream, closeSignaler);
		}
		
		public RtspRequest ReadRequest()
		{
			IList<string> requestLines = ReadRequsetLines();
			return RequestFromLines(requestLines);
		}
		
		private RtspRequest RequestFromLines(IList<string> lines)
		{
			RtspRequest request = new RtspRequest(lines);
			string contentLengthStr = request.GetHeaderValue("Content-Length");
			// A null header value converts to 0, so a request without Content-Length gets no body.
			int contentLength = Convert.ToInt32(contentLengthStr, CultureInfo.InvariantCulture);
			if(contentLength > 0)
			{
				byte[] body = mLineReader.ReadBytes(contentLength);
				request.Body = body;
			}
			return request;
		}
		
		private IList<string> ReadRequsetLines()
		{
			List<string> lines = new List<string>();
			string readLine;
			// A zero-length line ends the header block and is not added to the list.
			while((readLine = mLineReader.ReadLine()).Length > 0)
			{
				lines.Add(readLine);
			}
			return lines;
		}
	}
}
