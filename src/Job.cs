/*
 * Downloads model archives on a background thread and unpacks them into the app's persistent data
 * folder. ThreadFunction splits the URL given to setURL. A .zip URL goes straight to loadZip. A
 * .lst URL is read as a list whose lines each name a zip, optionally followed by two words that
 * become a new first line of the extracted params.txt. loadZip checks names with isInsideFolder,
 * downloads with readWebFile when no local copy exists, extracts with Unzip and then deletes the
 * archive. When the job is finished through Finish, OnFinish asks the Context to load the
 * downloaded models.
 */
using System;
using System.Net;
using System.IO;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;


public class Job : ThreadedJob
{
	private com.evnero.loaders.ac3d.AC3DModel model;

	public float retCode = 0;

	private Context ctx;

	private string path = string.Empty;
	private string url = string.Empty;
	public string zipFileName = string.Empty;
	public string dirFileName = string.Empty;
	public string modelFileName = "body.ac";
	public string modelPath = "A10 Warthog/data/";

	public string logData = string.Empty;


	protected override void OnStart()
	{
		Debug.Log("On Start: Job Started");
		// OnStart runs on the calling thread before the worker thread starts, so path is set
		// before ThreadFunction and loadZip build every file path from it.
		path = Application.persistentDataPath + "/";
	}



	public void setURL(string u)
	{
		url = u;
	}





	//this is the main entry point for the model download. 
	//1) it downloads the .zip or .lst file, 2) extracts it to the working directory and 
	//3) prepends a line to params.txt 
	protected override void ThreadFunction()
	{
		try
		{
			retCode = 1;
			// For example, "dir/a.zip" gives baseUrl "dir" and zipFileName "a.zip". Without a "/",
			// zipFileName keeps its previous value.
			int j = url.LastIndexOf("/");
			if (j == 0) return;
			string baseUrl = string.Empty;
			string zipName = string.Empty;
			if (j > 0)
			{
				baseUrl = url.Substring(0, j);
				zipFileName = url.Substring(j + 1);
				Debug.Log("url=" + url + " zipName=" + zipFileName);
			}
			// Throws for names shorter than 4 characters; the outer catch logs this and
			// retCode stays 1.
			string ending = zipFileName.Substring(zipFileName.Length - 4).ToLower();
			if (ending == ".zip")
			{
				loadZip(baseUrl, zipFileName);
				retCode = 0;
			}
			else if (ending == ".lst")
			{
				string[] lines = null;
				Debug.Log("reading web file=" + url);
				lines = FileUtils.readWebFileLines(url);
				if (lines == null)
				{
					Debug.Log("reading web file=" + url + " failed - not found");
				}

				if (lines == null)
				{
					return;
				}

				

				// Each list line is trimmed and split on spaces. words[0] is the zip location, and
				// lines with exactly three words also carry the text that is prepended to
				// params.txt.
				for (int i = 0; i < lines.Length; i++)
				{
					Debug.Log("Processing Line#=" + i + " line=" + lines[i]);
					lines[i] = lines[i].Trim();
					string[] words = lines[i].Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);

						if (words.Length >= 1)
						{
							Debug.Log("Processing Line#=" + i + " words[0]=" + words[0]);
							j = words[0].LastIndexOf("/");
							if (j == 0)
							{
								Debug.Log("Line#="+i+" skipped  line=" + lines[i]);
								// A list entry that starts with "/" has no host part; only that
								// line is skipped.
								continue;
							}
							
						    string[] zipFileCont = null;

                            if (j > 0)
								{
									baseUrl = words[0].Substring(0, j);
									zipName = words[0].Substring(j + 1);
									Debug.Log("loading url1=" + baseUrl + " zipName1=" + zipName);
									// A failing entry is only logged, so the list continues with
									// the next line. retCode becomes 0 whether or not the download
									// worked.
									try
									{
										zipFileCont = loadZip(baseUrl, zipName);
									}
									catch (Exception err)
									{
										Debug.Log("Line#=" + i + " failed " + err.Message);
									}
									retCode = 0;
								if (zipFileCont == null) {
										continue;
								}

								// The position of params.txt inside an entry name marks the model
								// folder. For "A10/params.txt", pathInd is 4 and dir is "A10",
								// with the separator before it dropped.
								int pathInd = - 1;
								string dir = null;
								for (int k = 0; k < zipFileCont.Length; k++) {
									pathInd = zipFileCont[k].IndexOf("params.txt");
									if (pathInd >= 0) {
										if (pathInd > 0)
											dir = zipFileCont[k].Substring(0,pathInd-1);
										break;
									}
								}
								// An archive without params.txt is not kept: each extracted entry
								// is deleted and the line is skipped.
								if (pathInd < 0) {
									Debug.Log("improper model folder format");
									//delete all files; and not properly formated
									for (int k = 0; k < zipFileCont.Length; k++) {
										FileUtils.DeleteFile(path, string.Empty, zipFileCont[k]);
									}
									continue;
								}
								// params.txt at the archive root means there is no enclosing
								// folder. Directory entries are removed with DeleteDir and files
								// with DeleteFile.
								if (pathInd == 0) {
									Debug.Log("improper model folder format - no main folder");
									//delete all files; and folder is not properly formated
									for (int k = 0; k < zipFileCont.Length; k++) {
										if (zipFileCont[k].EndsWith("/") || zipFileCont[k].EndsWith("\\"))
											FileUtils.DeleteDir(path, zipFileCont[k]);
										else 
											FileUtils.DeleteFile(path, string.Empty, zipFileCont[k]);
									}
									continue;
								}

								    // The original lines shift down by one. For example, the line
								    // "dir/a.zip X Y" makes "X Y" the new first line of
								    // dir/params.txt.
								    if ((pathInd > 0) && (words.Length == 3) && (dir != null)){
										Debug.Log("==== modifying params for dirName=" + dir);
										string[] paramLines = FileUtils.ReadAllLines(path,dir,"params.txt");
									    if (paramLines == null) { 
											Debug.Log("param lines is null for " + path + dir); 
											continue;
										}
										string[] prependedLines  = new string[paramLines.Length + 1];
										for (int l = 0; l < paramLines.Length;l++) {
											prependedLines[l + 1] = paramLines[l];
										}
										prependedLines[0] = words[1] + " " + words[2];
										FileUtils.WriteAllLines(path,dir,"params.txt",prependedLines);

								} 
			
							}
							
						}
				}//end for lines i

			}
		}
		catch (Exception err)
		{
			// An error that is not caught inside the loop ends the whole run. logData keeps the
			// full exception text and retCode keeps its current value.
			Debug.Log("Job: ThreadFunction exception " + err);
			logData = err.ToString();
		}

		return;
	}//end threadFunction
	//end thread function for downloading, unziping, calling directory manipulation processes

	private string[] loadZip(string url, string zipFileName)
	{

		string[] fileNames = null;

		// Names that do not end in ".zip" return null without any download.
		string ending = zipFileName.Substring(zipFileName.Length - 4).ToLower();
		if (ending == ".zip")
		{
			if (!isInsideFolder(path, zipFileName))
			{
				Debug.Log("Job: loadZip rejected zip name " + zipFileName);
				return null;
			}
			try
			{
				// An archive already present at path is reused and not downloaded again.
				if (!File.Exists(path + zipFileName))
					readWebFile(url + "/" + zipFileName, path + zipFileName);
			
				fileNames = Unzip(path, path + zipFileName);
			}
			catch (Exception)
			{
				// A partial or unreadable zip is deleted, so that a later run downloads it again.
				FileUtils.DeleteFile(path, string.Empty, zipFileName);
				throw;
			}

			if (fileNames!=null) Debug.Log("Job: loadZip ret fileNames=" + fileNames.Length);
			if (fileNames == null) Debug.Log("Job: loadZip ret fileNames is null");

			// The archive is removed after extraction. A failure to delete it is only logged, and
			// the extracted names are still returned.
			try
			{

				//delete the zip file
				FileUtils.DeleteFile(path, string.Empty, zipFileName);
			}
			catch (Exception ex)
			{
				Debug.Log("Job: ThreadFunction exception " + ex);
			}
		}

		return fileNames;

	}//end loadZip



	protected override void OnFinish()
	{
		Debug.Log("On Finish: Job Finished");
		ctx = Context.getContext();
		ctx.loadDownloadedModels();
	}

	protected override void OnAbort()
	{
		Debug.Log("On Abort: Job Aborted");
	}


	/// <summary>
	/// Works in two passes. The first records every entry name and checks that each would land
	/// inside path, returning null before anything is written if one would not. The second extracts
	/// everything with FastZip, including empty directories. The returned names are relative to
	/// path and are used by ThreadFunction to find params.txt or to delete the entries.
	/// </summary>
	public string[] Unzip(string path, string zipFileName)
	{
		string[] fileNames = null;
		ZipFile zf = new ZipFile(zipFileName);
		try
		{
			fileNames = new string[zf.Count];
			int n = 0;
			foreach (ZipEntry entry in zf)
			{
				if (!isInsideFolder(path, entry.Name))
				{
					Debug.Log("Job: Unzip rejected entry " + entry.Name);
					return null;
				}
				fileNames[n++] = entry.Name;
			}
		}
		finally
		{
			zf.Close();
		}
		FastZip fz = new FastZip();
		fz.CreateEmptyDirectories = true;
		fz.ExtractZip(zipFileName, path, null);

		return fileNames;

	}

	/// <summary>
	/// A trailing separator is added to the root so that a sibling folder sharing the prefix, such
	/// as "/data2" against "/data", does not match. GetFullPath resolves ".." segments: with root
	/// "/p/", the name "../x.zip" becomes "/x.zip" and fails. Any exception counts as outside.
	/// </summary>
	private static bool isInsideFolder(string baseDir, string name)
	{
		try
		{
			string root = Path.GetFullPath(baseDir);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(Path.Combine(root, name));
			return full.StartsWith(root, StringComparison.Ordinal);
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// loadZip calls this only when the target file is absent, so the OpenOrCreate stream starts
	/// empty. Data is copied in 16 KB chunks. Errors are logged and rethrown so that loadZip
	/// deletes the partial file.
	/// </summary>
	public void readWebFile(string url, string destinationFileName)
	{

		try
		{
			WebClient client = new WebClient();
			using (Stream s = client.OpenRead(url))
			using (FileStream fs = new FileStream(destinationFileName, FileMode.OpenOrCreate, FileAccess.Write))
			{
				byte[] buffer = new byte[16384];
				int bytesRead;
				while ((bytesRead = s.Read(buffer, 0, buffer.Length)) > 0)
					fs.Write(buffer, 0, bytesRead);

			}
		}
		catch (Exception ex)
		{
			Debug.Log("readWebFile Exception " + ex.Message);
			throw;
		}
	}//end readWebFile


   
}//end thread job
