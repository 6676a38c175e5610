/*
 * A side panel for editing the local character's look, kept hidden until Toggle opens it. Opening
 * it loads the appearance definitions from the session's main object, turns the camera and fills
 * _choices with rows. Each row holds a label, an option count, the current index and a setter, all
 * closing over _look. Build turns the rows into arrow buttons that call a setter and then Changed.
 * Changed encodes _look to an int, stores and saves it in Settings, reports it, sends it through
 * the session and rebuilds the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Characters;
using Valhalla.Net;

namespace Valhalla.UI;

/// <summary>Figurskaparen (P). Varje rad bläddrar ett val; en ändring sparas
/// och skickas direkt. Kameran vänds så att figuren syns framifrån.</summary>
public partial class CharacterCreator : PanelContainer
{
	public Session Session { get; set; }

	// rubrik, antal, nu, sätt
	private (string Label, Func<int> Count, Func<int> Now, Action<int> Set)[] _choices = Array.Empty<(string, Func<int>, Func<int>, Action<int>)>();
	private AppearanceDef _def;
	private Appearance _look;
	private VBoxContainer _rows;

	public override void _Ready()
	{
		Visible = false;
		// till vänster, på halva höjden
		AnchorLeft = 0;
		AnchorTop = 0.5f;
		AnchorBottom = 0.5f;
		OffsetLeft = 24;
		OffsetRight = 404;
		OffsetTop = -230;
		OffsetBottom = 230;
		AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = new Color(0.08f, 0.08f, 0.07f, 0.88f),
			ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 12, ContentMarginBottom = 12,
			CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
		});
		_rows = new VBoxContainer();
		_rows.AddThemeConstantOverride("separation", 8);
		AddChild(_rows);
	}

	public void Toggle()
	{
		// Without a session and its main object there are no appearance definitions, so the panel
		// does not open at all.
		if (Session?.Main == null)
		{
			return;
		}
		Visible = !Visible;
		if (!Visible)
		{
			return;
		}
		_def = Session.Main.Data.Appearance;
		// visa figuren framifrån
		Session.Main.CameraRig?.ViewFront();
		// _look is rebuilt from the session's look every time the panel opens.
		_look = Appearance.FromLook(_def, Session.LocalLook);
		var c = _def.Colors;
		// Hair and beard have two options: 0 is "none" and 1 is one fixed style. Tunic and
		// trousers index the same Cloth palette but set different colour roles.
		_choices =
		[
			("Hår", () => 2, () => _look.Hair == "none" ? 0 : 1, i => _look = _look with { Hair = i == 0 ? "none" : "hair_long" }),
			("Skägg", () => 2, () => _look.Beard == "none" ? 0 : 1, i => _look = _look with { Beard = i == 0 ? "none" : "beard_full" }),
			("Hudfärg", countOf(c.Skin), () => c.Skin.IndexOf(_look.Colors["skin"]), i => SetColor("skin", c.Skin[i])),
			("Hårfärg", countOf(c.Hair), () => c.Hair.IndexOf(_look.Colors["hair"]), i => SetColor("hair", c.Hair[i])),
			("Tunika", countOf(c.Cloth), () => c.Cloth.IndexOf(_look.Colors["cloth_main"]), i => SetColor("cloth_main", c.Cloth[i])),
			("Byxor", countOf(c.Cloth), () => c.Cloth.IndexOf(_look.Colors["cloth_accent"]), i => SetColor("cloth_accent", c.Cloth[i])),
			("Läder", countOf(c.Leather), () => c.Leather.IndexOf(_look.Colors["leather"]), i => SetColor("leather", c.Leather[i])),
		];
		// The beard row is removed for the "woman" body, and Build lays out whichever rows remain.
		if (_look.Body == "woman")
		{
			_choices = [.. _choices.Where(a => a.Label != "Skägg")];
		}
		Build();

		// Returns a closure, so the palette size is read when Build calls it, not when the row is
		// made.
		static Func<int> countOf(System.Collections.ICollection list) => () => list.Count;
	}

	private void SetColor(string role, string hex)
	{
		// Copies the colours into a new dictionary, so the previous look's dictionary keeps its
		// values.
		var colors = new Dictionary<string, string>(_look.Colors) { [role] = hex };
		_look = _look with { Colors = colors };
	}

	private void Build()
	{
		// QueueFree frees the old rows only at the end of the frame, while the new ones are added
		// at once.
		foreach (Node ch in _rows.GetChildren())
		{
			ch.QueueFree();
		}
		_rows.AddChild(Label("Din figur  (P)", 19));
		foreach (var (label, count, now, set) in _choices)
		{
			var row = new HBoxContainer();
			row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(110, 0) });
			Button back = Button("◀"), forward = Button("▶");
			// Math.Max turns a -1 from IndexOf into 0, so a colour missing from a palette of 5
			// shows "1 / 5".
			int n = count(), i = Math.Max(0, now());
			var value = new Label { CustomMinimumSize = new Vector2(150, 0), HorizontalAlignment = HorizontalAlignment.Center,
				Text = label is "Hår" or "Skägg" ? i == 0 ? "Inget" : "Ja" : $"{i + 1} / {n}" };
			var swatch = new ColorRect { CustomMinimumSize = new Vector2(22, 22), Visible = label is not ("Hår" or "Skägg") };
			if (swatch.Visible)
			{
				swatch.Color = Color.FromHtml(ColorOf(label));
			}
			// Both arrows wrap around. With n = 5 and i = 0, back sets (0 - 1 + 5) % 5 = 4, and
			// forward from 4 sets 0. Each row captures i at build time, which stays correct
			// because Changed rebuilds every row.
			back.Pressed += () => { set((i - 1 + n) % n); Changed(); };
			forward.Pressed += () => { set((i + 1) % n); Changed(); };
			row.AddChild(back);
			row.AddChild(value);
			row.AddChild(forward);
			row.AddChild(swatch);
			_rows.AddChild(row);
		}
		var bar = new HBoxContainer();
		Button spin = Button("Slumpa"), close = Button("Klar");
		// Keeps the current body and rerolls the rest, seeded from GD.Randi.
		spin.Pressed += () => { _look = Appearance.NewCharacter(_def, _look.Body, GD.Randi()); Changed(); };
		close.Pressed += () => Visible = false;
		bar.AddChild(spin);
		bar.AddChild(close);
		_rows.AddChild(bar);
		_rows.AddChild(Label("Mittenknappen vrider kameran så du ser dig framifrån.", 13));
	}

	/// <summary>
	/// Any other label falls through to leather. Build calls this only for colour rows.
	/// </summary>
	private string ColorOf(string label) => label switch
	{
		"Hudfärg" => _look.Colors["skin"],
		"Hårfärg" => _look.Colors["hair"],
		"Tunika" => _look.Colors["cloth_main"],
		"Byxor" => _look.Colors["cloth_accent"],
		_ => _look.Colors["leather"],
	};

	private void Changed()
	{
		int code = _look.Encode(_def);
		Settings.Look = code;
		Settings.Save();
		Settings.CharacterLookChanged(code);
		Session.ChangeLook(code);
		// Rebuilding is what updates the shown indexes and swatches after the change.
		Build();
	}

	/// <summary>
	/// With FocusMode None the buttons never take keyboard focus.
	/// </summary>
	private static Button Button(string text) => new() { Text = text, FocusMode = FocusModeEnum.None };

	private static Label Label(string text, int size)
	{
		var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		label.AddThemeFontSizeOverride("font_size", size);
		return label;
	}
}
