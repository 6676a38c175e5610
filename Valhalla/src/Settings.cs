using Godot;
using System;
using System.Text.Json;
using Valhalla.Core.Characters;

namespace Valhalla;

public static class Settings {
	public static ControlScheme Controls { get; set; } = ControlScheme.Wasd;
	public static bool CameraRotation { get; set; }
	public static bool ThirdPerson { get; set; } = false;
	public static int? Look { get; set; }
	public static bool Free { get; set; } = false;
	public static bool ShowHelp { get; set; } = false;

	/// <summary>The player's identity. Falls back to the machine id when nothing
	/// else has set it.</summary>
	public static string PlayerId { get; set; } = "";

	/// <summary>Hardware identity: one random id per installation, created on the
	/// first launch and kept in settings.cfg.</summary>
	public static string MachineId { get; private set; } = "";

	/// <summary>The game server the peer connects to for characters. Kept per
	/// installation.</summary>
	public static string ServerAddress { get; set; } = "game.example";

	/// <summary>The identity's password, kept per installation.</summary>
	public static string ServerPassword { get; set; } = "";
	const string Path = "user://settings.cfg";
	const string RosterPath = "user://characters.json";

	/// <summary>The cached character roster, stored beside settings.cfg under
	/// <c>user://</c>.</summary>
	public static CharacterRoster Roster { get; private set; } = new();

	/// <summary>The running session's own character, or null when none is known.</summary>
	public static CharacterProfile? Character { get; set; }

	/// <summary>Stores a new look for the own character in the roster and saves
	/// the roster.</summary>
	public static void CharacterLookChanged(int look) {
		var own = Character;
		if (own is null) return;
		Roster.SetLook(own.Id, look);
		Character = Roster.Find(own.Id);
		SaveRoster();
	}

	public static void SaveRoster() {
		using var file = Godot.FileAccess.Open(RosterPath, Godot.FileAccess.ModeFlags.Write);
		if (file is null) return;
		file.StoreString(Roster.ToJson());
	}
	public static void Load() {
		var cfg = new ConfigFile();
		if (cfg.Load(Path) == Error.Ok) {
			Controls = (ControlScheme)(int)cfg.GetValue("input", "controls", (int)Controls);
			CameraRotation = (bool)cfg.GetValue("camera", "rotation", CameraRotation);
			ThirdPerson = (bool)cfg.GetValue("camera", "third_person", ThirdPerson);
			ShowHelp = (bool)cfg.GetValue("ui", "help", ShowHelp);
			if (cfg.HasSectionKey("player", "look"))
				Look = (int)cfg.GetValue("player", "look");
			MachineId = (string)cfg.GetValue("player", "id", "");
			ServerAddress = (string)cfg.GetValue("server", "address", ServerAddress);
			ServerPassword = (string)cfg.GetValue("server", "password", ServerPassword);
		}
		if (Godot.FileAccess.FileExists(RosterPath))
			Roster = CharacterRoster.FromJson(Godot.FileAccess.GetFileAsString(RosterPath));
		if (MachineId == "") {
			MachineId = Guid.NewGuid().ToString("N");
			Save();
		}
		if (PlayerId == "") PlayerId = MachineId;
	}

	public static void Save() {
		var cfg = new ConfigFile();
		cfg.SetValue("input", "controls", (int)Controls);
		cfg.SetValue("camera", "rotation", CameraRotation);
		cfg.SetValue("camera", "third_person", ThirdPerson);
		cfg.SetValue("ui", "help", ShowHelp);
		if (Look is int look) cfg.SetValue("player", "look", look);
		cfg.SetValue("player", "id", MachineId);
		cfg.SetValue("server", "address", ServerAddress);
		cfg.SetValue("server", "password", ServerPassword);
		cfg.Save(Path);
	}
}
