/*
 * Runs the updater end to end against a local HTTP server. Update keys are parsed and checked, the
 * manifest is fetched, and the payload is downloaded and verified by size, SHA-256 and leading
 * bytes. UpdateApplier then replaces files in a scratch install folder and keeps a backup. The
 * failing cases check that a bad registration, or an entry path that leaves the stage folder,
 * leaves the old install in place, and that an HTML page is not taken for a manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Simple.FileFunctions.Update;
using Xunit;

namespace Simple.Tests.FileFunctions
{
	[Collection("FileFunctions")]
	public class UpdateTests : IDisposable
	{
		private readonly string _folder = Scratch.Folder();
		private readonly string _install;
		private readonly LocalHttp _server = new LocalHttp();

		public UpdateTests()
		{
			// Every test starts with bin/app.txt holding old and keep.txt holding kept, so
			// replaced, added and untouched files can be told apart.
			_install = Path.Combine(_folder, "install");
			Directory.CreateDirectory(Path.Combine(_install, "bin"));
			File.WriteAllText(Path.Combine(_install, "bin", "app.txt"), "old");
			File.WriteAllText(Path.Combine(_install, "keep.txt"), "kept");
		}

		public void Dispose()
		{
			_server.Dispose();
		}

		private static byte[] Zip(params string[] entries)
		{
			using (var memory = new MemoryStream())
			{
				// The archive must be disposed before ToArray, because its central directory is
				// written only on dispose.
				using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
					foreach (string entry in entries)
						using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
							writer.Write("new");
				return memory.ToArray();
			}
		}

		private static string Manifest(byte[] payload, string extra = "")
		{
			// The hash is written as lowercase hex. stripComponents 1 drops the leading pkg/
			// folder of each entry, so pkg/bin/app.txt lands at bin/app.txt, the sentinel path.
			string sha = string.Concat(SHA256.Create().ComputeHash(payload).Select(b => b.ToString("x2")));
			return "{\"manifestVersion\":1,\"productVersion\":\"2.0\",\"payload\":{\"file\":\"payload.zip\",\"sizeBytes\":" + payload.Length +
				",\"sha256\":\"" + sha + "\",\"stripComponents\":1},\"sentinels\":[\"bin/app.txt\"]" + extra + "}";
		}

		private static string Key(string json)
		{
			using (var memory = new MemoryStream())
			{
				using (var gz = new GZipStream(memory, CompressionMode.Compress))
				{
					byte[] bytes = Encoding.UTF8.GetBytes(json);
					gz.Write(bytes, 0, bytes.Length);
				}
				// The key is the gzipped JSON in URL-safe base64 without padding, placed after
				// UpdateKey.Prefix.
				return UpdateKey.Prefix + Convert.ToBase64String(memory.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			}
		}

		private DownloadRequest Request(string file, UpdateManifest manifest)
		{
			// The expected size and hash come from the manifest; every zip archive begins with the
			// bytes PK, so a body that is not a zip fails the magic check.
			return new DownloadRequest
			{
				Url = _server.BaseUrl + file,
				DestinationPath = Path.Combine(_folder, "download", "payload.zip"),
				ExpectedSizeBytes = manifest.PayloadSizeBytes,
				ExpectedSha256 = manifest.PayloadSha256,
				ExpectedMagic = new byte[] { (byte)'P', (byte)'K' },
				ContentDescription = "update package"
			};
		}

		private UpdateManifest FetchManifest()
		{
			return UpdateManifest.Parse(FileDownloader.GetTextAsync(_server.BaseUrl + "manifest.json", "update manifest", null, CancellationToken.None).GetAwaiter().GetResult());
		}

		[Fact]
		public void KeyIsCheckedThenAVerifiedPayloadIsAppliedWithABackup()
		{
			Assert.Contains("damaged", Assert.Throws<UpdateException>(() => UpdateKey.Parse("SIU1-not*base64")).Message);
			Assert.Contains("expired", Assert.Throws<UpdateException>(() => UpdateKey.Parse(Key(
				"{\"v\":1,\"ver\":\"2.0\",\"exp\":\"2020-01-01T00:00:00Z\",\"manifest\":\"https://localhost/m.json\",\"payload\":\"https://localhost/p.zip\"}"))).Message);

			byte[] payload = Zip("pkg/bin/app.txt", "pkg/bin/added.txt");
			byte[] bad = (byte[])payload.Clone();
			// Flipping the lowest bit of the last byte keeps the size but changes the hash, so
			// only the integrity check can catch it.
			bad[bad.Length - 1] ^= 1;
			_server.Files["/manifest.json"] = Tuple.Create("application/json", Encoding.UTF8.GetBytes(Manifest(payload)));
			_server.Files["/payload.zip"] = Tuple.Create("application/zip", payload);
			_server.Files["/bad.zip"] = Tuple.Create("application/zip", bad);

			UpdateManifest manifest = FetchManifest();
			Assert.Equal("2.0", manifest.ProductVersion);

			DownloadRequest request = Request("bad.zip", manifest);
			Assert.Contains("integrity check", Assert.Throws<UpdateException>(() =>
				FileDownloader.DownloadAsync(request, null, CancellationToken.None).GetAwaiter().GetResult()).Message);
			// A failed download must not leave its file behind.
			Assert.False(File.Exists(request.DestinationPath));

			request = Request("payload.zip", manifest);
			Assert.Equal(manifest.PayloadSha256, FileDownloader.DownloadAsync(request, null, CancellationToken.None).GetAwaiter().GetResult());

			var stages = new List<UpdateStage>();
			new UpdateApplier(_install, (stage, message, percent) => stages.Add(stage)).Apply(request.DestinationPath, manifest, Path.Combine(_folder, "work"));

			Assert.Equal("new", File.ReadAllText(Path.Combine(_install, "bin", "app.txt")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(_install, "bin", "added.txt")));
			Assert.Equal("kept", File.ReadAllText(Path.Combine(_install, "keep.txt")));
			// The backup is a single subfolder of JalnoNix.backup beside the install folder, and
			// it holds the old bin/app.txt.
			string backup = Directory.GetDirectories(Path.Combine(_folder, "JalnoNix.backup")).Single();
			Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "bin", "app.txt")));
			Assert.Equal(UpdateStage.Done, stages.Last());
			Assert.Equal(string.Empty, UpdateState.PendingBackup);

			// A file ending in PendingDeleteSuffix stands for one set aside earlier; the sweep is
			// expected to count exactly one.
			File.WriteAllText(Path.Combine(_install, "bin", "app.txt.1a2b3c4d" + UpdateApplier.PendingDeleteSuffix), "aside");
			Assert.Equal(1, UpdateApplier.SweepPendingDeletes(_install));
		}

		[Fact]
		public void FailedRegistrationRestoresThePreviousVersion()
		{
			byte[] payload = Zip("pkg/bin/app.txt");
			// registerAssemblies names a file that the payload does not contain, so registration
			// fails; the old app.txt and an empty PendingBackup show the install was rolled back.
			UpdateManifest manifest = UpdateManifest.Parse(Manifest(payload, ",\"registerAssemblies\":[\"bin/missing.dll\"]"));
			string zip = Path.Combine(_folder, "payload.zip");
			File.WriteAllBytes(zip, payload);

			var ex = Assert.Throws<UpdateException>(() => new UpdateApplier(_install, null).Apply(zip, manifest, Path.Combine(_folder, "work")));

			Assert.Contains("bin/missing.dll", ex.Message);
			Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "bin", "app.txt")));
			Assert.Equal(string.Empty, UpdateState.PendingBackup);
		}

		[Fact]
		public void EntryClimbingOutOfTheStageIsRefusedBeforeAnythingChanges()
		{
			// After one leading folder is stripped, pkg/../../evil.txt still points above the
			// stage folder.
			byte[] payload = Zip("pkg/bin/app.txt", "pkg/../../evil.txt");
			UpdateManifest manifest = UpdateManifest.Parse(Manifest(payload));
			string zip = Path.Combine(_folder, "payload.zip");
			File.WriteAllBytes(zip, payload);

			var ex = Assert.Throws<UpdateException>(() => new UpdateApplier(_install, null).Apply(zip, manifest, Path.Combine(_folder, "work")));

			Assert.Contains("invalid file path", ex.Message);
			Assert.Equal("old", File.ReadAllText(Path.Combine(_install, "bin", "app.txt")));
			// The absence of a backup folder shows the path was refused before the install was
			// touched.
			Assert.False(Directory.Exists(Path.Combine(_folder, "JalnoNix.backup")));
		}

		[Fact]
		public void WebPageInPlaceOfTheManifestIsRefused()
		{
			// A byte-order mark and a space before the doctype still lead to the web-page message.
			_server.Files["/manifest.json"] = Tuple.Create("text/html", Encoding.UTF8.GetBytes("\uFEFF <!DOCTYPE html><html>sign in</html>"));

			Assert.Contains("web page", Assert.Throws<UpdateException>(() => FetchManifest()).Message);
		}
	}
}
