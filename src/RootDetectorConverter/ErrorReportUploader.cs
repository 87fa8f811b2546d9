/*
 * Turns an error report into a MIME-encoded mail message and sends it as the body of an HTTP POST
 * to a report service, with no mail server involved. Send runs the steps in order: CompileEmail
 * builds a MailMessage, CompileStream serializes it with MimeKit into a memory stream, and Push
 * uploads that stream. Send disposes every attachment stream afterwards, whether or not the upload
 * succeeded. Exceptions from building or uploading still reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using MimeKit;
using MimeKit.Encodings;

namespace RootDetectorConverter
{
	internal static class ErrorReportUploader
	{
		private const string ServiceUrl = "http://reports.vendor.example/report-service/";
		
		private static MailMessage CompileEmail(string subject, string message, KeyValuePair<string, Stream>[] attachments)
		{
			MailAddress address = new MailAddress("dummy@example.com");
			MailMessage mail = new MailMessage();
			
			mail.From = address;
			mail.Sender = address;
			
			mail.To.Add(address);
			
			mail.SubjectEncoding = Encoding.UTF8;
			mail.Subject = subject;
			
			mail.BodyEncoding = Encoding.UTF8;
			mail.Body = message;
			
			if (attachments != null && attachments.Length > 0)
			{
				foreach (var attachmentData in attachments)
				{
					string mediaType;
					
					// Only these four extensions are matched, ignoring case, so "log.TXT" is sent
					// as text/plain while a project file such as "plot.rdm" is sent as
					// application/octet-stream.
					if ((attachmentData.Key.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) ||
					    (attachmentData.Key.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) ||
					    (attachmentData.Key.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) ||
					    (attachmentData.Key.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
					{
						mediaType = "text/plain";
					}
					else
					{
						mediaType = "application/octet-stream";
					}
					
					mail.Attachments.Add(new Attachment(attachmentData.Value, attachmentData.Key, mediaType));
				}
			}
			
			return mail;
		}
		
		private static Stream CompileStream(MailMessage mail)
		{
			MimeMessage mimeMessage = MimeMessage.CreateFromMailMessage(mail);
			MemoryStream stream = new MemoryStream();
			mimeMessage.WriteTo(stream);
			
			// WriteTo leaves the stream positioned at its end, and Push rewinds it before
			// uploading.
			return stream;
		}
		
		private static void Push(Stream mailStream)
		{
			HttpWebRequest request = null;
			HttpWebResponse response = null;
			
			try
			{
				// A non-empty value in this environment variable replaces the built-in endpoint,
				// so reports can be sent elsewhere without rebuilding.
				string serviceUrl = Environment.GetEnvironmentVariable("ROOT_DETECTOR_REPORT_SERVICE_URL");
				request = (HttpWebRequest) HttpWebRequest.Create(string.IsNullOrEmpty(serviceUrl) ? ServiceUrl : serviceUrl);
				request.Method = "POST";
				request.ContentType = "application/octet-stream";
				request.ContentLength = mailStream.Length;
				
				// The rewind is required because the stream arrives positioned after the written
				// message; without it nothing would be copied and the body would fall short of the
				// declared ContentLength.
				mailStream.Position = 0;
				
				using (Stream requestStream = request.GetRequestStream())
				{
					mailStream.CopyTo(requestStream, 256);
				}
				
				// The response body is not read. HttpWebRequest throws a WebException for error
				// status codes, and that exception propagates after the finally block has closed
				// any response.
				response = (HttpWebResponse) request.GetResponse();
			}
			finally
			{
				request = null;
				if (response != null) response.Close();
				response = null;
			}
		}
		
		internal static void Send(string subject, string message, KeyValuePair<string, Stream>[] attachments)
		{
			try
			{
				using (MailMessage mail = CompileEmail(subject, message, attachments))
				{
					using (Stream mailStream = CompileStream(mail))
					{
						Push(mailStream);
					}
				}
			}
			finally
			{
				// Each stream is disposed in its own try and disposal errors are ignored, so one
				// failing stream does not stop the others from being released.
				if (attachments != null && attachments.Length > 0)
				{
					foreach (var attachmentData in attachments)
					{
						try
						{
							attachmentData.Value.Dispose();
						} catch { }
					}
				}
			}
		}
	}
}
