/*
 * Runs FTPFactory against a live FTP server in passive, active and TLS mode. Each of those three
 * tests pushes one generated binary file through a shared round trip of upload, size, download,
 * list and delete; the other tests cover directories and a failed login. Each test instance has
 * its own local folder and a random remote file name, so runs do not collide.
 */
using System;
using System.IO;
using System.Linq;
using FtpLib;
using Xunit;

namespace Simple.Tests.FtpLib
{
	// FTPFactory against the vsftpd that .ci/vsftpd.sh starts on 127.0.0.1.
	public class FtpFactoryTests : IDisposable
	{
		/// <summary>
		/// Reads an environment variable and falls back to the given default when it is unset, so
		/// the server and account can change without editing the tests.
		/// </summary>
		static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

		readonly string local = Path.Combine(Path.GetTempPath(), "ftplib-" + Guid.NewGuid().ToString("N"));
		readonly string name = "f" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";

		public FtpFactoryTests() => Directory.CreateDirectory(local);

		public void Dispose() => Directory.Delete(local, true);

		static FTPFactory Connect(string password = null) =>
			new FTPFactory(Env("FTP_TEST_USER", "ftptest"), password ?? Env("FTP_TEST_PASSWORD", "ftptest-pw"),
				Env("FTP_TEST_HOST", "127.0.0.1"), int.Parse(Env("FTP_TEST_PORT", "2121")));

		// Uploads a binary file, checks SIZE, and downloads it over a longer local file: it must come back byte-identical.
		void UploadAndDownload(FTPFactory ftp)
		{
			// Byte i is i*7 truncated to a byte (i = 40 gives 280, stored as 24), so the content
			// is not one repeated value.
			byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
			string src = Path.Combine(local, name);
			File.WriteAllBytes(src, data);
			ftp.upload(src);
			Assert.Equal(data.Length, ftp.getFileSize(name));

			string dest = Path.Combine(local, "copy.bin");
			// The destination is prefilled with 25000 zero bytes, so the byte-for-byte check below
			// fails unless the download leaves exactly the 20000 uploaded bytes.
			File.WriteAllBytes(dest, new byte[data.Length + 5000]);
			ftp.download(name, dest);
			Assert.Equal(data, File.ReadAllBytes(dest));
			Assert.Contains(name, ftp.getFileList(name));
			ftp.deleteRemoteFile(name);
		}

		[Fact]
		public void Passive_UploadDownloadSize()
		{
			FTPFactory ftp = Connect();
			ftp.login();
			UploadAndDownload(ftp);
			ftp.close();
			// The second close checks that closing an already closed connection does not throw.
			ftp.close();
		}

		[Fact]
		public void Active_UploadDownloadNlst()
		{
			FTPFactory ftp = Connect();
			ftp.UsePassive = false;
			UploadAndDownload(ftp);
			ftp.close();
		}

		[Fact]
		public void Tls_UploadDownloadNlst()
		{
			FTPFactory ftp = Connect();
			ftp.EnableSsl = true;
			UploadAndDownload(ftp);
			ftp.close();
		}

		[Fact]
		public void ListMkdirRenameDelete()
		{
			FTPFactory ftp = Connect();
			string dir = "d" + name.Substring(1, 8);
			ftp.mkdir(dir);
			ftp.chdir(dir);
			string src = Path.Combine(local, name);
			File.WriteAllText(src, "x");
			ftp.upload(src);
			ftp.renameRemoteFile(name, "renamed.bin");
			Assert.Contains(ftp.getFileListDetailed(), l => l.EndsWith(" renamed.bin"));
			Assert.DoesNotContain(name, ftp.getFileList("*"));
			ftp.deleteRemoteFile("renamed.bin");
			ftp.chdir("..");
			ftp.rmdir(dir);
			Assert.DoesNotContain(dir, ftp.getFileList("*"));
			ftp.close();
		}

		[Fact]
		public void WrongPassword_ThrowsFtpException()
		{
			FtpException ex = Assert.Throws<FtpException>(() => Connect("wrong").login());
			// 530 is the FTP reply code for a login that was refused.
			Assert.Equal(530, ex.ErrorCode);
			Assert.Equal("PASS", ex.Command);
		}
	}
}
