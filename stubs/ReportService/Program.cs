// Stand-in for the vendor's error report service, which cannot be had here.
// It takes the MIME messages that ErrorReportUploader POSTs, saves each body as report-N.eml and answers 200.
using System;
using System.IO;
using System.Net;

namespace ReportService
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			string prefix = (args.Length > 0) ? args[0] : "http://localhost:5080/report-service/";
			string folder = Path.GetFullPath((args.Length > 1) ? args[1] : ".");
			int reportCount = 0;
			
			Directory.CreateDirectory(folder);
			
			using (HttpListener listener = new HttpListener())
			{
				listener.Prefixes.Add(prefix);
				listener.Start();
				Console.WriteLine($"Listening on {prefix}, saving reports to {folder}");
				
				while (true)
				{
					HttpListenerContext context = listener.GetContext();
					
					if (context.Request.HttpMethod == "POST")
					{
						string filePath = Path.Combine(folder, $"report-{++reportCount}.eml");
						using (FileStream file = File.Create(filePath))
						{
							context.Request.InputStream.CopyTo(file);
						}
						Console.WriteLine(filePath);
						context.Response.StatusCode = 200;
					}
					else context.Response.StatusCode = 405;
					
					context.Response.Close();
				}
			}
		}
	}
}
