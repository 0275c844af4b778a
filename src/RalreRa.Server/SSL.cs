/*
 * Loads the configured PFX certificate with its password and rewrites it without a password as
 * <port>.pfx, for example 443.pfx, in the listener's certificate folder.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using SocketHttpListener.Net;

namespace RalreRa.Server
{
	public static class SSL
	{
		public static void SetupSSL(int port)
		{
			var s = ConfigurationManager.AppSettings;
			var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s["sslCertificatePath"]), s["sslCertificatePassword"], X509KeyStorageFlags.Exportable);
			Directory.CreateDirectory(HttpListener.CertificateFolder);
			File.WriteAllBytes(Path.Combine(HttpListener.CertificateFolder, port + ".pfx"), cert.Export(X509ContentType.Pfx, ""));
		}
	}
}
