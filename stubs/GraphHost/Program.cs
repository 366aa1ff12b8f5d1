// Stand-in start (see GraphServer.cs): GraphHost.exe [folder [tenant host]] serves the folder on 127.0.0.1 until
// stopped and prints the machine settings that point Simple.SharePoint at it.
using System;
using System.Threading;

namespace GraphHost
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string root = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
			string host = args.Length > 1 ? args[1] : "contoso.sharepoint.com";
			GraphServer server = new GraphServer(root, host, "app-id", "app-secret");
			Console.WriteLine("Serving " + System.IO.Path.Combine(root, host) + " as https://" + host + ". Machine settings SOFTWARE\\JalnoNix\\Misc:");
			Console.WriteLine("SharePointGraphUrl = " + server.GraphUrl);
			Console.WriteLine("SharePointLoginUrl = " + server.BaseUrl);
			Console.WriteLine("SharePointTenantId = " + host.Split('.')[0]);
			Console.WriteLine("SharePointClientId = app-id");
			Console.WriteLine("SharePointClientSecret = app-secret");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
