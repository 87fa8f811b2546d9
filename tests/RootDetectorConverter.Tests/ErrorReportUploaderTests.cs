/*
 * Tests that ErrorReportUploader.Send posts a report as one MIME message and disposes every
 * attachment stream whether or not the post succeeds. Each test first points the uploader at a
 * free loopback port through the ROOT_DETECTOR_REPORT_SERVICE_URL environment variable. The
 * success test serves a single request with HttpListener on a background task and parses its body
 * with MimeKit. The failure test leaves the port unbound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using RootDetectorConverter;
using Xunit;

namespace RootDetectorConverter.Tests
{
	public class ErrorReportUploaderTests
	{
		private static string PointUploaderAtFreeLoopbackPort()
		{
			// Port 0 makes the OS pick a free port; stopping the probe releases it so the listener
			// can bind it, or so nothing answers there.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			
			string url = $"http://localhost:{port}/report-service/";
			Environment.SetEnvironmentVariable("ROOT_DETECTOR_REPORT_SERVICE_URL", url);
			return url;
		}
		
		private static KeyValuePair<string, Stream>[] Attachments()
		{
			return new[]
			{
				new KeyValuePair<string, Stream>("a.rdm", new MemoryStream(new byte[] { 1, 2, 3 })),
				new KeyValuePair<string, Stream>("b.txt", new MemoryStream(Encoding.UTF8.GetBytes("notes")))
			};
		}
		
		[Fact]
		public async Task SendPostsTheReportAsMimeMessage()
		{
			var attachments = Attachments();
			
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add(PointUploaderAtFreeLoopbackPort());
				listener.Start();
				// GetContext blocks until a request arrives, so it runs on its own task; Send,
				// called synchronously below, would otherwise never be answered.
				Task<MimeMessage> received = Task.Run(() =>
				{
					HttpListenerContext context = listener.GetContext();
					MimeMessage report = MimeMessage.Load(context.Request.InputStream);
					// Closing the response ends the request so that Send can return.
					context.Response.Close();
					return report;
				});
				
				ErrorReportUploader.Send("Root Detector Converter (v1.0 (0))", "the exception", attachments);
				MimeMessage message = await received;
				
				Assert.Equal("Root Detector Converter (v1.0 (0))", message.Subject);
				Assert.Equal("the exception", message.TextBody.Trim());
				// Maps each attachment's file name to its MIME type: the .rdm file should go out
				// as application/octet-stream and the .txt file as text/plain.
				var parts = message.Attachments.OfType<MimePart>().ToDictionary(p => p.FileName, p => p.ContentType.MimeType);
				Assert.Equal("application/octet-stream", parts["a.rdm"]);
				Assert.Equal("text/plain", parts["b.txt"]);
			}
			// A disposed MemoryStream reports CanRead as false, so this shows that Send disposed
			// the streams.
			Assert.All(attachments, a => Assert.False(a.Value.CanRead));
		}
		
		[Fact]
		public void SendThrowsWithNothingListeningAndStillDisposesTheStreams()
		{
			var attachments = Attachments();
			PointUploaderAtFreeLoopbackPort();
			
			// Nothing listens on the chosen port, so the post fails with a WebException.
			Assert.Throws<WebException>(() => ErrorReportUploader.Send("subject", "body", attachments));
			Assert.All(attachments, a => Assert.False(a.Value.CanRead));
		}
	}
}
