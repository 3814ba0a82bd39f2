/*
 * Applies downloaded update packages to an installed application folder. It either relaunches
 * itself with administrator rights and waits, or runs the patcher directly. The patcher reads the
 * command line, loads a JSON list of patch names and applies them in order. For each patch it
 * unzips the archive to a temporary folder and builds a complete patched copy of the app in a
 * sibling ".tmp" folder from the patch's command list. Only then does it swap that copy in for the
 * original. Failures are recorded through SetError into currentStatus and errorMessage rather than
 * thrown, and callers check currentStatus to stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BinaryDiff;
using Ionic.Zip;
using SimpleJSON;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Environment = System.Environment;

public class PatchClient : MonoBehaviour
{
	const string ERROR_FAILED_TO_PARSE_RESPONSE = "Failed to parse response";
	public const string PatcherURL = "https://update.galmevik.com/set.a.light3DSTUDIO/patcher2-1.php";

	[SerializeField] [TextArea] string editorCmdlineArgs = "";
	public string errorMessage = "";
	public PatchStatus currentStatus;
	public string statusText = "";
	public static float currentProgressPercent;

	public string installerDownloadLink;

	/// <summary>
	/// Static instance assigned in Awake, so it is set only once this component has woken.
	/// </summary>
	public static PatchClient I;

	Dictionary<string, string> parsedArguments;
	Arguments arguments;

	/// <summary>
	/// What ProcessPatch does for one output path; an entry starts as CopyFile and commands may
	/// change it.
	/// </summary>
	enum Action
	{
		CopyFile,
		EditFile,
		CreateDirectory,
		CreateFile
	}

	void Awake()
	{
		Application.targetFrameRate = 60;
		I = this;
	}

	async void Start()
	{
		try
		{
			ReadCommandlineArguments();
			if (arguments.elevate)
				await RunElevated();
			else
				await RunPatcher();
		}
		catch (Exception e)
		{
			Debug.LogException(e);
			SetError(e.Message);
		}
		finally
		{
			// In an interactive session a failed run leaves the application open with
			// currentStatus Failed and errorMessage set; batch mode or any other status quits.
			if (Application.isBatchMode || currentStatus != PatchStatus.Failed)
				Application.Quit();
		}
	}

	/// <summary>
	/// Rebuilds one parsed argument in the "-key=value" form ReadCommandlineArguments accepts,
	/// quoting values with spaces or tabs, e.g. ("run", "C:\My App\a.exe") gives -run="C:\My
	/// App\a.exe"; a null value gives just "-key".
	/// </summary>
	string MakeArg(KeyValuePair<string, string> pair)
	{
		if (pair.Value != null)
		{
			var val = pair.Value;
			if (val.IndexOfAny(new[] { ' ', '\t' }) != -1)
				val = $"\"{val}\"";
			return $"-{pair.Key}={val}";
		}

		return $"-{pair.Key}";
	}

	async Task RunElevated()
	{
		var proc = new Process();
		try
		{
			var file = Process.GetCurrentProcess().MainModule.FileName;
			var currentDirectory = Directory.GetCurrentDirectory();
			// elevate and batchmode are dropped so the relaunched copy runs the patcher itself
			// instead of asking for elevation again.
			var commandLine = string.Join(" ", parsedArguments.Where(x => x.Key != "elevate" && x.Key != "batchmode")
			    .Select(MakeArg).ToArray());
			proc.StartInfo.WorkingDirectory = currentDirectory;

			if (App.IsWindows)
			{
				proc.StartInfo.UseShellExecute = true;
				proc.StartInfo.FileName = file;
				proc.StartInfo.Arguments = commandLine;
				proc.StartInfo.Verb = "runas";
			}
			else if (App.IsOSX)
			{
				proc.StartInfo.FileName = "osascript";
				// The whole command becomes a string inside an AppleScript "do shell script", so
				// double quotes in it are replaced before embedding.
				var shellCommand = $"\"{file}\" {commandLine}".Replace("\"", "\\'");
				proc.StartInfo.Arguments = $"-s o -e 'do shell script \"{shellCommand}\" with administrator privileges'";
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.RedirectStandardOutput = true;
				proc.StartInfo.RedirectStandardInput = false;
				proc.StartInfo.UseShellExecute = false;
				proc.EnableRaisingEvents = true;
				proc.OutputDataReceived += (sender, e) => { Debug.Log("osascript: " + e.Data); };
			}

			Debug.Log(
			    $"Run: {proc.StartInfo.FileName} {proc.StartInfo.Arguments} with workingdir \"{proc.StartInfo.WorkingDirectory}\"");
			proc.Start();
			// Asynchronous output reading can only begin when output is redirected, which is set
			// up only on the macOS path.
			if (proc.StartInfo.RedirectStandardOutput)
				proc.BeginOutputReadLine();
			await proc;
			Debug.Log("=== Patcher ExitCode: " + proc.ExitCode + " ===");
			// The application named by -run is launched only if the elevated patcher exited with
			// code 0.
			if (proc.ExitCode == 0 && arguments.run != null)
			{
				Debug.Log("Starting set.a.light: " + arguments.run);
				currentStatus = PatchStatus.StartingApplication;
				Process.Start(arguments.run);
			}
		}
		finally
		{
			proc.Dispose();
		}
	}

	async Task RunPatcher()
	{
		SceneManager.LoadScene(1, LoadSceneMode.Additive);
		// Patch archives are looked up in the same directory as the patch info file.
		var patchDir = Path.GetDirectoryName(arguments.patchInfoPath);
		var patchInfoJson = File.ReadAllText(arguments.patchInfoPath);
		var patchInfo = JsonUtility.FromJson<ApplyPatchInfo>(patchInfoJson);
		var patches = patchInfo.patches;
		for (var i = 0; i < patches.Length; i++)
		{
			var patchName = patches[i];
			// Patches are applied in list order, each on the result of the one before. A failure
			// sets an error and returns, and no later patch is tried.
			await ApplyPatchAsync(patchDir, patchName, patchInfo.appPath);
			if (currentStatus == PatchStatus.Failed)
				return;
		}

		statusText = "Up to date!";
		await new WaitForSeconds(0.1f);
	}

	/// <summary>
	/// Tokenises the command line itself: space or tab separates tokens, and a ' or " quote groups
	/// text up to the matching quote, dropping the quotes. Text next to a quote joins the same
	/// token, so -patchInfo="C:\a b\p.json" becomes -patchInfo=C:\a b\p.json. An unclosed quote
	/// runs to the end of the line.
	/// </summary>
	void ReadCommandlineArguments()
	{
		var cmdLine = Environment.CommandLine;
		if (App.IsEditor)
			cmdLine = editorCmdlineArgs;
		parsedArguments = new Dictionary<string, string>();

		arguments = new Arguments();
		cmdLine = cmdLine.Replace("\\\"", "");

		Debug.Log("Commandline: " + cmdLine);
		Debug.Log("Current Directory: " + Environment.CurrentDirectory);

		var split = new List<string>();
		var i = 0;
		var sb = new System.Text.StringBuilder();
		while (i < cmdLine.Length)
		{
			if (cmdLine[i] == ' ' || cmdLine[i] == '\t')
			{
				if (sb.Length > 0)
					split.Add(sb.ToString());
				sb.Clear();
				i++;
			}
			else if (cmdLine[i] == '"' || cmdLine[i] == '\'')
			{
				var startChar = cmdLine[i];
				i++;
				var start = i;
				for (; i < cmdLine.Length && cmdLine[i] != startChar; i++)
				{
				}

				sb.Append(cmdLine.Substring(start, i - start));
				i++;
			}
			else
			{
				sb.Append(cmdLine[i]);
				i++;
			}
		}

		// Flushes the last token, which has no trailing separator.
		if (sb.Length > 0)
			split.Add(sb.ToString());

		Debug.Log("Split arguments: \n    " + string.Join("\n     ", split.ToArray()));
		foreach (var arg in split)
		{
			// Tokens not starting with '-', such as the executable path, are ignored; tokens are
			// never empty because only non-empty buffers are added.
			if (arg[0] != '-')
				continue;

			// find =
			var idx = 1;
			for (; idx < arg.Length && arg[idx] != '='; idx++)
			{
			}

			// The name is everything after '-' up to the first '='. "-elevate" and "-x=" both give
			// a null value, and a repeated name keeps its last value.
			var name = arg.Substring(1, idx - 1);
			idx++;

			string value = null;
			if (idx < arg.Length)
				value = arg.Substring(idx);

			parsedArguments[name] = value;
		}

		// patchInfo is the only required argument; its absence aborts Start through the exception
		// handler.
		if (!parsedArguments.TryGetValue("patchInfo", out arguments.patchInfoPath))
			throw new Exception("Missing patch info argument");

		if (parsedArguments.ContainsKey("elevate"))
			arguments.elevate = true;

		if (parsedArguments.TryGetValue("run", out var runPath))
			arguments.run = runPath;
	}

	/// <summary>
	/// Filled by JsonUtility from the patch info file; fields missing from the JSON keep these
	/// defaults.
	/// </summary>
	[Serializable]
	public sealed class ApplyPatchInfo
	{
		public string appPath = "";
		public string executablePath = "";
		public string[] patches = new string[0];
	}


	async Task ApplyPatchAsync(string patchDir, string patchName, string appPath)
	{
		Debug.Log("Applying patch " + Path.GetFileName(patchName));
		var patchFile = Path.Combine(patchDir, patchName + ".patch");
		var tmpExtractionFolder = Path.Combine(Application.temporaryCachePath, " MINEVELPatcherTMP", patchName);
		// The patched app is built next to the original and moved into place only after
		// ProcessPatch has produced the whole tree.
		var tmpPatchFolder = appPath + ".tmp";
		try
		{
			// unzip
			currentStatus = PatchStatus.Unzipping;
			Debug.Log("Unzipping patch");
			statusText = "Unzipping...";
			await new WaitForSeconds(0.1f);
			// Leftovers from an earlier run are cleared silently so extraction and building start
			// from empty folders.
			TryDeleteFolder(tmpExtractionFolder, true);
			TryDeleteFolder(tmpPatchFolder, true);
			try
			{
				await Task.Run(() => { UnzipThread(tmpExtractionFolder, patchFile); });
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				SetError("Couldn't unzip the latest update.\nDo you have write permission and sufficient disk space?");
				return;
			}

			statusText = "Processing...";
			try
			{
				// The original folder is deleted only after ProcessPatch returns without throwing.
				await Task.Run(() => { ProcessPatch(tmpExtractionFolder, appPath, tmpPatchFolder); });
				Directory.Delete(appPath, true);
				Directory.Move(tmpPatchFolder, appPath);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				SetError(e.Message + "\nThe installation might be corrupt!\nPlease reinstall a newer version.");
				return;
			}
		}
		finally
		{
			TryDeleteFolder(tmpPatchFolder, false);
			TryDeleteFolder(tmpExtractionFolder, false);
		}

		await new WaitForSeconds(0.1f);
		Debug.Log("Applied patch " + Path.GetFileName(patchName));
	}

	static void TryDeleteFile(string file)
	{
		try
		{
			File.Delete(file);
		}
		catch (Exception e)
		{
			Debug.LogWarning($"Failed to delete \"{file}\": {e.Message}");
		}
	}

	static void TryDeleteFolder(string folder, bool ignoreError = false)
	{
		try
		{
			Directory.Delete(folder, true);
		}
		catch (Exception e)
		{
			if (!ignoreError)
				Debug.LogError($"Failed to delete \"{folder}\": {e.Message}");
		}
	}

	/// <summary>
	/// Strips the base prefix, compared case-insensitively, and normalises to forward slashes
	/// without a leading slash, e.g. ("C:\app", "C:\app\Data\x.bin") gives "Data/x.bin"; patch
	/// commands are matched against this form.
	/// </summary>
	static string GetRelativePath(string relativeTo, string path)
	{
		if (!path.StartsWith(relativeTo, StringComparison.OrdinalIgnoreCase))
			throw new Exception("Path does not have the same root");
		return path.Substring(relativeTo.Length).Replace('\\', '/').TrimStart('/');
	}

	/// <summary>
	/// One planned output path: patchFile holds the diff for EditFile, newFile the extracted file
	/// for CreateFile, and permissions a chmod mode string.
	/// </summary>
	class FileSystemEntry
	{
		public string path;
		public Action action;
		public string command;
		public string patchFile;
		public string newFile;
		public string permissions;
	}

	/// <summary>
	/// Works in two passes. The first starts from every existing file and directory as a copy and
	/// applies the commands to that list in order: C creates a directory, N adds a new file, P sets
	/// permissions, E marks a binary edit and R drops the entry. Each command checks whether the
	/// entry exists and throws on a mismatch. The second pass writes the resulting tree into
	/// outputDir.
	/// </summary>
	static void ProcessPatch(string patchDir, string sourceDir, string outputDir)
	{
		var patchDataFile = Path.Combine(patchDir, "PATCHDATA.MINEVEL");
		var json = File.ReadAllText(patchDataFile, System.Text.Encoding.UTF8);
		var root = (JSONObject)JSON.Parse(json);
		var commands = (JSONArray)root["commands"];

		// Get the current file listing of the folder
		sourceDir = Path.GetFullPath(sourceDir);
		var entries = Directory.GetFileSystemEntries(sourceDir, "*", SearchOption.AllDirectories)
		    .Select(x => new FileSystemEntry { path = GetRelativePath(sourceDir, x), action = Action.CopyFile })
		    .ToList();

		Directory.CreateDirectory(outputDir);
		for (var i = 0; i < commands.Count; i++)
		{
			var cmd = (JSONObject)commands[i];
			var chr = cmd.GetString("cmd");
			var file = cmd.GetString("file");
			var perm = cmd.GetStringOrDefault("perm", null);
			// Exact, case-sensitive match against the relative form produced by GetRelativePath.
			var entry = entries.Find(x => string.Equals(x.path, file, StringComparison.InvariantCulture));
			// Source inside the extracted patch, used by N and E; CombineInside rejects names that
			// leave the extraction folder.
			var src = CombineInside(patchDir, file);

			switch (chr)
			{
				case "C":
					if (entry != null)
						throw new InvalidOperationException(
						    $"Trying to create directory that already exists \"{file}\", existing:  \"{entry.path}\"");
					entry = new FileSystemEntry
					{
						path = file,
						action = Action.CreateDirectory,
						permissions = perm
					};
					entries.Add(entry);
					break;
				case "N":
					if (entry != null)
						throw new InvalidOperationException(
						    $"Trying to create file that already exists \"{file}\", existing:  \"{entry.path}\"");
					entry = new FileSystemEntry
					{
						path = file,
						action = Action.CreateFile,
						newFile = src,
						permissions = perm
					};
					entries.Add(entry);
					break;
				case "P":
					if (entry == null)
						throw new InvalidOperationException(
						    $"Trying to change permissions of a file that does not exist \"{file}\"");
					if (perm == null)
						throw new ArgumentException($"No permissions set on command {i} for file \"{file}\"");

					entry.permissions = perm;
					break;
				case "E":
					if (entry == null)
						throw new InvalidOperationException($"Trying to edit file that does not exist \"{file}\"");
					entry.patchFile = src;
					entry.action = Action.EditFile;
					break;
				case "R":
					if (entry == null)
						throw new InvalidOperationException($"Trying to remove file that does not exist \"{file}\"");
					entries.Remove(entry);
					break;
				default:
					throw new InvalidDataException($"Invalid command char '{chr}' at line {i + 1}");
			}
		}

		// A directory's path is a prefix of its children's paths, so it sorts before them and
		// exists before any file is copied into it.
		entries.Sort((x, y) => StringComparer.InvariantCulture.Compare(x.path, y.path));

		for (var i = 0; i < entries.Count; i++)
		{
			var e = entries[i];
			// Progress for the UI, e.g. entry 3 of 12 gives 0.25; written from the worker thread.
			currentProgressPercent = (float)i / entries.Count;
			var src = Path.Combine(sourceDir, e.path);
			var dst = CombineInside(outputDir, e.path);
			if (e.action == Action.CreateFile)
			{
				Debug.Log($"Create File at \"{dst}\"");
				File.Copy(e.newFile, dst);
			}
			else if (e.action == Action.CreateDirectory)
			{
				Debug.Log($"Create Directory at \"{dst}\"");
				Directory.CreateDirectory(dst);
			}
			else if (e.action == Action.EditFile)
			{
				Debug.Log($"Modify file at \"{dst}\"");
				BinaryDiff.BinaryDiff.ApplyPatch(src, e.patchFile, dst);
			}
			else
			{ // copy
				Debug.Log($"Copy file at \"{dst}\"");
				// Unchanged entries include directories from the original listing, which must be
				// created rather than copied.
				if ((File.GetAttributes(src) & FileAttributes.Directory) != 0)
					Directory.CreateDirectory(dst);
				else
					File.Copy(src, dst);
			}

			// Permissions are applied only on macOS; elsewhere any mode string is ignored.
			if (App.IsOSX && e.permissions != null)
			{
				Debug.Log($"Set permissions at \"{dst}\": {e.permissions}");
				Chmod(dst, e.permissions);
			}
		}

		currentProgressPercent = 1;
	}

	static void Chmod(string file, string permissions)
	{
		// The mode must be a single token with no quote or backslash, because it is spliced
		// unquoted into the chmod argument string.
		if (permissions.IndexOfAny(new[] { ' ', '\t', '"', '\'', '\\' }) != -1)
			throw new ArgumentException($"Invalid permissions \"{permissions}\" for file \"{file}\"");
		var escapedFile = file.Replace("\\", "\\\\").Replace("\"", "\\\"");
		using (var proc = Process.Start("chmod", $"{permissions} \"{escapedFile}\""))
		{
			proc.WaitForExit();
			if (proc.ExitCode != 0)
				throw new Exception($"Failed to set permissions for file \"{file}\"");
		}
	}

	/// <summary>
	/// Runs on a worker thread through Task.Run. Each entry is extracted under tmpFolder, with
	/// CombineInside rejecting names that escape it. CreateNew makes a second entry with the same
	/// name throw.
	/// </summary>
	static void UnzipThread(string tmpFolder, string file)
	{
		Directory.CreateDirectory(tmpFolder);
		using (var input = File.OpenRead(file))
		{
			using (var zipFile = ZipFile.Read(input))
			{
				var total = zipFile.Entries.Count;
				var i = 0;
				foreach (var zipEntry in zipFile.Entries)
				{
					currentProgressPercent = (float)i / total;
					var finalPath = CombineInside(tmpFolder, zipEntry.FileName);
					if (zipEntry.IsDirectory)
					{
						Directory.CreateDirectory(finalPath);
					}
					else
					{
						// Parent folders are created for each file, since the archive need not
						// list directory entries.
						EnsureFolders(finalPath);
						using (var output = File.Open(finalPath, FileMode.CreateNew, FileAccess.Write))
						{
							zipEntry.Extract(output);
						}
					}

					i++;
				}
			}
		}

		currentProgressPercent = 1f;
		Debug.Log("Unzipped to:" + tmpFolder);
	}

	/// <summary>
	/// Resolves relativePath under baseDir and throws unless the result is baseDir or below it,
	/// e.g. base "/tmp/x" with "a/../../etc" resolves to "/tmp/etc" and is rejected. Comparison is
	/// ordinal and case-sensitive, and the trailing separator stops "/tmp/xy" from counting as
	/// inside "/tmp/x".
	/// </summary>
	static string CombineInside(string baseDir, string relativePath)
	{
		var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
		var baseWithSep = fullBase.EndsWith(Path.DirectorySeparatorChar.ToString())
		    ? fullBase
		    : fullBase + Path.DirectorySeparatorChar;
		var full = Path.GetFullPath(Path.Combine(fullBase, relativePath));
		if (!full.StartsWith(baseWithSep, StringComparison.Ordinal) && !string.Equals(full, fullBase, StringComparison.Ordinal))
			throw new InvalidDataException($"Path \"{relativePath}\" is outside of \"{baseDir}\"");
		return full;
	}

	static void EnsureFolders(string path)
	{
		var p = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(p))
			Directory.CreateDirectory(p);
	}

	/// <summary>
	/// Marks the run as failed; RunPatcher stops after the current patch and Start leaves the app
	/// open unless in batch mode.
	/// </summary>
	void SetError(string err)
	{
		Debug.LogError(err);
		currentStatus = PatchStatus.Failed;
		errorMessage = err;
	}
}
