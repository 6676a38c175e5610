using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Valhalla.Core.Net;

namespace Valhalla;

/// <summary>
/// Checks and applies updates: reads manifest.json from the update server,
/// downloads the changed files into a staging folder and hands over to a
/// script that copies them in and restarts the game.
/// </summary>
public partial class Updater : Node {
	/// <summary>The update server; <c>VALHALLA_UPDATE_URL</c> overrides it.</summary>
	public static string BaseUrl =>
		OS.GetEnvironment("VALHALLA_UPDATE_URL") is { Length: > 0 } over ? over.TrimEnd('/') + "/" :
		"https://game.example/update/";

	List<UpdateFile> _needed = new();
	UpdateManifest? _manifest;

	public event Action<string, bool>? Found;
	public event Action<string>? Progress;

	/// <summary>Which blob prefix belongs to this executable, or null when the game
	/// runs from the editor and there is nothing to update.</summary>
	public static string? Platform {
		get {
			if (!OS.HasFeature("template")) return null;
			return OS.GetName() switch {
				"Windows" => "windows",
				"macOS" => "mac",
				_ => null,
			};
		}
	}

	/// <summary>The folder the game is installed in. On macOS it is the app
	/// bundle.</summary>
	public static string Root =>
		Platform == "mac"
			? OS.GetExecutablePath().GetBaseDir().GetBaseDir().GetBaseDir()
			: OS.GetExecutablePath().GetBaseDir();

	string Staging => ProjectSettings.GlobalizePath($"user://update/{_manifest?.Commit}");

	/// <summary>Fetches the manifest and hashes the installed files off the main
	/// thread to find which ones need updating.</summary>
	public async void Check() {
		if (Platform is not { } platform) return;
		var json = await Fetch($"{BaseUrl}manifest.json");
		if (json is null) {
			Found?.Invoke("", false);
			return;
		}
		try {
			_manifest = UpdateManifest.FromJson(json);
			var root = Root;
			_needed = await Task.Run(() => _manifest.Needed(platform, p => HashOf(Path.Combine(root, p))));
		}
		catch (Exception e) {
			GD.PrintErr($"[update] {e.Message}");
			Found?.Invoke("", false);
			return;
		}
		var totalBytes = _needed.Sum(f => f.Size);
		GD.Print($"[update] {_manifest.Commit}: {_needed.Count} files, {totalBytes / 1e6:0.0} MB");
		Found?.Invoke(_needed.Count == 0 ? "" : $"Ny version ({_manifest.Commit}, {totalBytes / 1e6:0} MB)", _needed.Count > 0);
	}

	/// <summary>Downloads every changed file into the staging folder, then starts the
	/// hand script (which waits for this process to exit) and quits.</summary>
	public async void Apply() {
		if (_manifest is null || _needed.Count == 0) return;
		var total = _needed.Sum(f => f.Size);
		long done = 0;
		foreach (var file in _needed) {
			var target = Path.Combine(Staging, file.Path);
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			if (!File.Exists(target) || Hash(target) != file.Sha256) {
				Progress?.Invoke($"Hämtar {done * 100 / Math.Max(1, total)} % …");
				if (await Fetch($"{BaseUrl}blobs/{file.Sha256}", target) is null || Hash(target) != file.Sha256) {
					Progress?.Invoke("Uppdateringen misslyckades, försök igen");
					return;
				}
			}
			done += file.Size;
		}
		Progress?.Invoke("Startar om …");
		Hand();
	}

	void Hand() {
		var pid = OS.GetProcessId();
		var staging = Staging;
		var root = Root;
		if (Platform == "mac") {
			var script = Path.Combine(staging, "..", "apply.sh");
			File.WriteAllText(script,
				"#!/bin/sh\n" +
				$"while kill -0 {pid} 2>/dev/null; do sleep 0.2; done\n" +
				$"ditto \"{staging}\" \"{root}\" && rm -rf \"{staging}\"\n" +
				$"open \"{root}\"\n");
			OS.CreateProcess("/bin/sh", [script]);
		}
		else {
			staging = Path.GetFullPath(staging).Replace('/', '\\');
			root = Path.GetFullPath(root).Replace('/', '\\');
			var script = Path.Combine(staging, "..", "apply.cmd");
			File.WriteAllText(script,
				"@echo off\r\n" +
				":wait\r\n" +
				$"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)\r\n" +
				$"robocopy \"{staging}\" \"{root}\" /E /NFL /NDL /NJH /NJS >nul\r\n" +
				$"rmdir /S /Q \"{staging}\"\r\n" +
				$"start \"\" \"{Path.Combine(root, "Valhalla.exe")}\"\r\n");
			OS.CreateProcess("cmd.exe", ["/c", script]);
		}
		GetTree().Quit();
	}

	static string? HashOf(string path) => File.Exists(path) ? Hash(path) : null;

	static string Hash(string path) {
		using var stream = File.OpenRead(path);
		return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
	}

	/// <summary>Raw download. Returns the body, or the target path when the
	/// download is saved to disk.</summary>
	async Task<string?> Fetch(string url, string? saveTo = null) {
		var request = new HttpRequest { Timeout = saveTo is null ? 10 : 0, UseThreads = true };
		if (saveTo is not null) request.DownloadFile = saveTo;
		AddChild(request);
		if (request.Request(url) != Error.Ok) {
			request.QueueFree();
			return null;
		}
		var reply = await ToSignal(request, HttpRequest.SignalName.RequestCompleted);
		request.QueueFree();
		var result = reply[0].AsInt64();
		var status = reply[1].AsInt64();
		if (result != 0 || status != 200) {
			GD.PrintErr($"[update] {url}: result {result}, HTTP {status}");
			return null;
		}
		return saveTo ?? ((byte[])reply[3]).GetStringFromUtf8();
	}
}
