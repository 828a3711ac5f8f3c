/*
 * Tests the downloader Job end to end against a local HTTP server. Each test points
 * Application.persistentDataPath at a fresh temporary data folder and fills the files table with
 * the bytes to serve. It then drives a Job through Run, or by hand, and checks retCode, logData,
 * the files the job left behind and downloadedModels. The constructor seeds that list with
 * "stale", so a test can tell a rebuilt list from an untouched one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using Xunit;

// Drives Job as the game does (setURL, Start, Finish each frame) against a server of the test's own on 127.0.0.1.
public class DownloadTests : IDisposable
{
	private readonly string oldDataPath = Application.persistentDataPath;
	/// <summary>
	/// A unique folder for each test instance; Dispose deletes it with everything under it, so
	/// files from one test never reach the next.
	/// </summary>
	private readonly string root = Path.Combine(Path.GetTempPath(), "dltest-" + Guid.NewGuid().ToString("N"));
	private readonly string data;
	private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
	private readonly HttpListener http = new HttpListener();
	private readonly string url;

	public DownloadTests()
	{
		data = Path.Combine(root, "data");
		Directory.CreateDirectory(data);
		Application.persistentDataPath = data;
		Context.getContext().downloadedModels = new ArrayList { "stale" };
		// Binding port 0 lets the system pick a free port; the probe is stopped at once so
		// HttpListener can take that same port for its prefix.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		http.Prefixes.Add(url);
		http.Start();
		// Background, so a blocked GetContext cannot keep the test process alive.
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Dispose()
	{
		// Closing the listener makes the blocked GetContext throw, which ends Serve through its
		// catch.
		http.Close();
		Application.persistentDataPath = oldDataPath;
		Directory.Delete(root, true);
	}

	private void Serve()
	{
		try
		{
			while (true)
			{
				HttpListenerContext c = http.GetContext();
				byte[] body;
				if (files.TryGetValue(c.Request.Url.AbsolutePath, out body))
					c.Response.OutputStream.Write(body, 0, body.Length);
				else
					c.Response.StatusCode = 404;
				c.Response.Close();
			}
		}
		catch (Exception)
		{
		}
	}

	// Pairs of entry name and text; a name ending with "/" is a folder entry and its text is ignored.
	private static byte[] Zip(params string[] entries)
	{
		MemoryStream ms = new MemoryStream();
		using (ZipOutputStream zos = new ZipOutputStream(ms))
		{
			for (int i = 0; i < entries.Length; i += 2)
			{
				zos.PutNextEntry(new ZipEntry(entries[i]));
				if (!entries[i].EndsWith("/"))
				{
					byte[] b = Encoding.UTF8.GetBytes(entries[i + 1]);
					zos.Write(b, 0, b.Length);
				}
			}
		}
		// The bytes are read only after the using block, because disposing the zip stream writes
		// the zip's central directory; ToArray still works on a closed MemoryStream.
		return ms.ToArray();
	}

	/// <summary>
	/// Polls Finish every 5 ms, as a frame loop would, and fails the test if the job is still
	/// running after 10 s.
	/// </summary>
	private Job Run(string file)
	{
		Job job = new Job();
		job.setURL(url + file);
		job.Start();
		DateTime end = DateTime.UtcNow.AddSeconds(10);
		while (!job.Finish())
		{
			Assert.True(DateTime.UtcNow < end, "the job did not finish within 10 s");
			Thread.Sleep(5);
		}
		return job;
	}

	private string At(string name)
	{
		return Path.Combine(data, name);
	}

	private static object[] Models()
	{
		return Context.getContext().downloadedModels.ToArray();
	}

	[Fact]
	public void ZipUrlIsExtractedDeletedAndRegistered()
	{
		files["/models/Plane1.zip"] = Zip("Plane1/", null, "Plane1/params.txt", "p", "Plane1/data/body.ac", "AC3Db");
		Job job = Run("models/Plane1.zip");
		Assert.Equal(0f, job.retCode);
		Assert.Equal("AC3Db", File.ReadAllText(At("Plane1/data/body.ac")));
		Assert.False(File.Exists(At("Plane1.zip")));
		// Only "Plane1": the seeded "stale" entry is gone, so a finished job replaces the list
		// rather than adding to it.
		Assert.Equal(new object[] { "Plane1" }, Models());
	}

	// The "/" line, a missing zip, a short name, an unreadable zip and both bad zips come before the good
	// one, so ending the list early at any of them fails.
	[Fact]
	public void ListSkipsBadEntriesAndPrependsToParams()
	{
		files["/Broken.zip"] = Encoding.UTF8.GetBytes("not a zip");
		files["/NoParams.zip"] = Zip("Boat/", null, "Boat/body.ac", "b");
		files["/RootParams.zip"] = Zip("params.txt", "r", "body.ac", "c", "Car/", null, "Car/car.ac", "c");
		files["/Plane1.zip"] = Zip("Plane1/", null, "Plane1/params.txt", "old1\nold2", "Plane1/body.ac", "p");
		// Words after a URL become a new first line of that model's params.txt: here "a b" goes
		// above old1 and old2, as asserted below.
		files["/models.lst"] = Encoding.UTF8.GetBytes("/x.zip\n" + url + "Missing.zip\n" + url + "a\n" + url + "Broken.zip\n"
			+ url + "NoParams.zip\n" + url + "RootParams.zip\n" + url + "Plane1.zip a b\n");
		Job job = Run("models.lst");
		Assert.Equal(0f, job.retCode);
		Assert.False(File.Exists(At("Boat/body.ac")));
		Assert.False(File.Exists(At("params.txt")));
		Assert.False(File.Exists(At("body.ac")));
		Assert.False(Directory.Exists(At("Car")));
		Assert.Equal(new[] { "a b", "old1", "old2" }, File.ReadAllLines(At("Plane1/params.txt")));
		Assert.True(File.Exists(At("Plane1/body.ac")));
		Assert.Empty(Directory.GetFiles(data, "*.zip"));
		Assert.Equal(new object[] { "Plane1" }, Models());
	}

	/// <summary>
	/// Calls base.OnAbort first, then records that Abort reached this hook, which the abort test
	/// checks.
	/// </summary>
	private class RecordingJob : Job
	{
		public bool aborted;

		protected override void OnAbort()
		{
			base.OnAbort();
			aborted = true;
		}
	}

	[Fact]
	public void AbortStopsAHangingDownload()
	{
		// A bare TCP listener rather than the HTTP server, so the test decides exactly which bytes
		// are sent and when.
		TcpListener hang = new TcpListener(IPAddress.Loopback, 0);
		hang.Start();
		TcpClient held = null;
		try
		{
			Task<TcpClient> accept = hang.AcceptTcpClientAsync();
			RecordingJob job = new RecordingJob();
			job.setURL("http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port + "/Hang.zip");
			job.Start();
			Assert.True(accept.Wait(10000), "the job never connected");
			held = accept.Result;
			// Headers and the first bytes of the zip arrive, the rest never does.
			byte[] part = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\nPK");
			held.GetStream().Write(part, 0, part.Length);
			DateTime end = DateTime.UtcNow.AddSeconds(10);
			// Once Hang.zip exists, the job is past the headers and writing the file, so Abort is
			// tried mid-transfer.
			while (!File.Exists(At("Hang.zip")))
			{
				Assert.True(DateTime.UtcNow < end, "the zip was never started");
				Thread.Sleep(5);
			}
			job.Abort();
			Assert.True(job.aborted);
			// The connection stays open, so only a thread that Abort ended lets Finish return true.
			end = DateTime.UtcNow.AddSeconds(10);
			while (!job.Finish())
			{
				Assert.True(DateTime.UtcNow < end, "the aborted job never ended");
				Thread.Sleep(5);
			}
			// An aborted job leaves the seeded list alone and removes its partial zip.
			Assert.Equal(new object[] { "stale" }, Models());
			Assert.False(File.Exists(At("Hang.zip")));
		}
		finally
		{
			if (held != null)
				held.Close();
			hang.Stop();
		}
	}

	[Fact]
	public void FailedZipDownloadIsReported()
	{
		Job job = Run("Missing.zip");
		Assert.Equal(1f, job.retCode);
		Assert.Contains("404", job.logData);
		Assert.Empty(Directory.GetFileSystemEntries(data));
	}

	[Fact]
	public void ZipWithParentEntryIsRefusedWhole()
	{
		files["/Evil.zip"] = Zip("Good/", null, "Good/params.txt", "p", "Good/body.ac", "g", "../evil.txt", "x");
		Run("Evil.zip");
		// Nothing reached root and nothing was extracted at all: the "../" entry makes the whole
		// zip refused, its good entries included.
		Assert.Equal(new[] { data }, Directory.GetFileSystemEntries(root));
		Assert.Empty(Directory.GetFileSystemEntries(data));
		Assert.Empty(Models());
	}
}
