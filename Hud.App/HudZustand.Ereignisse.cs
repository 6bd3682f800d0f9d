/*
 * Event handlers for the HUD state. Dock buttons, hotkeys, tray entries, sliders and drag handles
 * write into the shared settings object einst and update the matching widgets. Each then either
 * saves at once or sets einstDirty so the save happens later. Panels are shown by adding them to
 * root.Children, and ctx.Time restarts their pop-in animation. Background work, such as the duty
 * toggle and kill-report polling, hands its UI changes to uiAktionen instead of touching widgets
 * directly. The mapping helpers at the end turn world coordinates into normalized map coordinates
 * through the calibration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Hud.Api;
using Hud.Core;
using Hud.Ui;
using Hud.Voice;

namespace Hud.App;

internal static partial class Program
{
	private sealed partial class HudZustand
	{
	/// <summary>
	/// Win32 virtual-key codes for Enter and Escape, compared with the code that TastenDruck
	/// receives.
	/// </summary>
	const uint VkReturn = 13;
	const uint VkEscape = 27;

	void GarageNeuLaden()
	{
		garageSvc.RefreshNow();
	}

	/// <summary>
	/// v is a percent value, so 125 shows "125 %" and sets a scale of 1.25; the save is deferred
	/// through einstDirty.
	/// </summary>
	void GroesseAendern(float v)
	{
		dockGroesseWert.Text = $"{v:0} %";
		einst.DockSkalierung = v / 100f;
		dock.Skalierung = einst.DockSkalierung;
		einstDirty = true;
	}

	/// <summary>
	/// Index 1 selects Classic and any other index selects Polygon; the enum name is stored and
	/// saved at once.
	/// </summary>
	void StilAendern(int i)
	{
		dock.Stil = i == 1 ? DockStil.Classic : DockStil.Polygon;
		einst.DockStil = dock.Stil.ToString();
		einst.Speichern();
	}

	/// <summary>
	/// The skin panel is left only when switching to a different key; the template panel is always
	/// removed first and added back only alongside "skin"; a null key hides every panel.
	/// </summary>
	void SwitchTo(string? key)
	{
		if (aktiv == skinP.Panel && key != "skin")
			skinP.Verlassen();
		if (aktiv is not null)
			root.Children.Remove(aktiv);
		root.Children.Remove(skinP.VorlagenPanel);
		aktiv = key is not null ? panels[key] : null;
		if (aktiv is null)
			return;
		root.Children.Add(aktiv);
		if (key == "skin")
		{
			root.Children.Add(skinP.VorlagenPanel);
			skinP.VorlagenPanel.PopStart = ctx.Time;
		}
		// Resetting PopStart restarts the pop-in animation of the newly shown panel.
		if (aktiv is PanelFrame frame)
			frame.PopStart = ctx.Time;
		else if (aktiv is PanelGruppe gruppe)
			gruppe.PopStart = ctx.Time;
	}

	void OverlayAusblenden()
	{
		window.SetClickThrough(true);
	}

	/// <summary>
	/// Hotkey ids: 1 toggles click-through, 2 quits, 3 and 4 toggle mic and sound mute, 5 cycles
	/// voice range, 7 toggles duty, 8 and 9 step the minimap range, and 100 and above toggle
	/// panels.
	/// </summary>
	void Taste(int id)
	{
		switch (id)
		{
			case 1: window.SetClickThrough(!window.ClickThrough); break;
			case 2: window.Beenden(); break;
			case 3:
				// The voice client is created lazily on the first mute toggle.
				voice ??= new TsVoiceClient();
				// While NoclipSperre is set, only a warning toast is shown and the mic state stays
				// unchanged.
				if (voice.NoclipSperre)
				{
					toastCenter.Push(I18n.T("voice.noclipGesperrt"), ToastLevel.Warn, null);
					break;
				}
				voice.SetzeMikroStumm(!voice.MikroStumm);
				mikroStummSchalter.An = voice.MikroStumm;
				einst.MikroStumm = voice.MikroStumm;
				einst.Speichern();
				break;
			case 4:
				voice ??= new TsVoiceClient();
				voice.SetzeTonStumm(!voice.TonStumm);
				tonStummSchalter.An = voice.TonStumm;
				einst.TonStumm = voice.TonStumm;
				einst.Speichern();
				break;
			case 7:
				if (DarfDienst(profil.State))
				{
					// Fire-and-forget: the result toast is queued on uiAktionen rather than pushed
					// from the pool thread; a non-null loi is an error text.
					_ = Task.Run(async () =>
					{
						string? loi = await teamSvc.DienstUmschalten();
						uiAktionen.Enqueue(() => toastCenter.Push(loi is not null ? "❌ " + loi : (teamSvc.DienstAn
							? $"🛡 {I18n.T("team.imDienst")}" : $"🛡 {I18n.T("team.ausserDienst")}"),
							loi is not null ? ToastLevel.Error : ToastLevel.Info, null));
					});
				}
				break;
			case 5:
				{
					// A range missing from reichweiten gives IndexOf -1, so the cycle restarts at
					// index 0; the last entry wraps to 0.
					var i = (Array.IndexOf(reichweiten, einst.VoiceReichweite) + 1) % reichweiten.Length;
					einst.VoiceReichweite = reichweiten[i];
					einstDirty = true;
					reichweiteWahl.Index = i;
					// Without a voice client, the range is only stored.
					voice?.SetzeReichweite(einst.VoiceReichweite);
					toastCenter.Push($"🔊 {I18n.T("settings.reichweite")}: {einst.VoiceReichweite} m", ToastLevel.Info, "reichweite");
					break;
				}
			case 8 or 9:
				{
					var stufen = new[] { 100, 150, 200, 300, 400, 600, 800, 1200 };
					var si = Array.IndexOf(stufen, einst.MinimapReichweite);
					// A value missing from the steps falls back to index 3 (300 m), so 250 with id
					// 9 becomes 400.
					if (si < 0) si = 3;
					// id 8 moves to a smaller range and 9 to a larger one, clamped at 100 and
					// 1200.
					si = Math.Clamp(si + (id == 8 ? -1 : 1), 0, stufen.Length - 1);
					einst.MinimapReichweite = stufen[si];
					einstDirty = true;
					mmReichweiteSlider.Value = einst.MinimapReichweite;
					mmReichweiteWert.Text = $"{einst.MinimapReichweite} m";
					toastCenter.Push($"Minimap: {einst.MinimapReichweite} m", ToastLevel.Info, "minimap");
					break;
				}
			default:
				// Panels without permission are silently ignored; click-through is turned off so
				// the opened panel can take input.
				if (id >= 100 && id < 100 + panelKeys.Length)
				{
					var key = panelKeys[id - 100];
					if (key == "team" && !DarfTeamPanel(profil.State))
						return;
					if (key == "rudelverwaltung" && !DarfRudelVerwalten())
						return;
					if (window.ClickThrough)
						window.SetClickThrough(false);
					dock.Toggle(key);
				}
				break;
		}
	}

	/// <summary>
	/// Entry 5 quits; every other entry brings the window forward, and all except 1 open settings
	/// without toggling them closed; 3 also shows the update page and starts a check.
	/// </summary>
	void Eintrag(int id)
	{
		switch (id)
		{
			case 5: window.Beenden(); break;
			default:
				window.Vorholen();
				if (id == 1) break;
				if (dock.Active != "settings")
					dock.Toggle("settings");
				if (id == 3)
				{
					EinstellungsSeiteZeigen("update");
					updater.PruefeJetzt();
				}
				break;
		}
	}

	void SprecherVerschoben(float x, float y)
	{
		// x is the bar's left edge; adding half its width stores the horizontal center.
		einst.SprecherX = x + sprecherLeiste.Desired.Width / 2f;
		einst.SprecherY = y;
		einstDirty = true;
	}

	void MeldungenVerschoben(float x, float y)
	{
		einst.MeldungenX = x;
		einst.MeldungenY = y;
		einstDirty = true;
	}

	void WabenStandard(int i)
	{
		einst.WabenBlock = i == 1;
		vitalWabe.BlockStandard = einst.WabenBlock;
		einst.Speichern();
	}

	void BalkenLayoutGeaendert()
	{
		// NaN from vitalWabe means no custom position and is stored as null.
		einst.BalkenX = float.IsNaN(vitalWabe.BalkenX) ? null : vitalWabe.BalkenX;
		einst.BalkenY = float.IsNaN(vitalWabe.BalkenY) ? null : vitalWabe.BalkenY;
		einstDirty = true;
	}

	void MinimapVerschoben(float x, float y)
	{
		einst.MinimapX = x;
		einst.MinimapY = y;
		einstDirty = true;
	}

	void KompassVerschoben(float x, float y)
	{
		einst.KompassX = x;
		einst.KompassY = y;
		einstDirty = true;
	}

	void KopfVerschoben(float x, float y)
	{
		einst.KopfX = x;
		einst.KopfY = y;
		einstDirty = true;
	}

	/// <summary>
	/// ct true is click-through mode: dragging is disabled, any open panel and dialog are closed,
	/// and the dock is removed.
	/// </summary>
	void ModusShowcase(bool ct)
	{
		modeTile.Value = I18n.T(ct ? "demo.mode.click" : "demo.mode.interactive");
		if (ct)
			skinP.Verlassen();
		himmel.Schleier = !ct;
		sprecherLeiste.Verschiebbar = !ct;
		toastHost.Verschiebbar = !ct;
		vitalWabe.Verschiebbar = !ct;
		minimap.Verschiebbar = !ct;
		kompass.Verschiebbar = !ct;
		kopfLeiste.Verschiebbar = !ct;
		if (ct)
		{
			if (dock.Active != null)
				dock.Toggle(dock.Active);
			DialogZu();
			root.Children.Remove(dock);
		}
		else if (!root.Children.Contains(dock))
		{
			// The dock is put back before the active panel and dialog in the child list, at the
			// smaller of their indices.
			int at = root.Children.Count;
			if (aktiv is not null && root.Children.Contains(aktiv)) at = root.Children.IndexOf(aktiv);
			if (dialogAktiv is not null && root.Children.Contains(dialogAktiv)) at = Math.Min(at, root.Children.IndexOf(dialogAktiv));
			root.Children.Insert(at, dock);
		}
	}

	/// <summary>
	/// Camera drag starts only while the skin panel is open and input is not passed through; false
	/// lets the caller treat the drag otherwise.
	/// </summary>
	bool KameraDragStart(float x, float y)
	{
		if (dock.Active != "skin" || window.ClickThrough)
			return false;
		kameraDrag = true;
		window.FokusAnsSpiel();
		return true;
	}

	/// <summary>
	/// Escape steps back one layer at a time: text focus, then the dialog, then the open panel, and
	/// finally click-through.
	/// </summary>
	void TastenDruck(uint vk)
	{
		if (vk == VkReturn)
		{
			TextBox.TasteEnter();
			return;
		}
		if (vk != VkEscape)
			return;
		if (TextBox.LoeseFokus())
			return;
		if (dialogAktiv is not null)
			DialogZu();
		else if (dock.Active is not null)
			dock.Toggle(dock.Active);
		else
			window.SetClickThrough(true);
	}

	async Task KillOpferAufloesen()
	{
		var todZeit = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		KillReport? kr = null;
		// Up to 18 polls, first after 1.5 s and then every 5 s (86.5 s in all); a report counts
		// only if it is new and at most 2 minutes older than the death.
		for (int versuch = 0; versuch < 18 && kr is null; versuch++)
		{
			await Task.Delay(versuch == 0 ? 1500 : 5000);
			var r = await KillReporte.Letzter(api);
			if (r is not null && r.At != letzterKillAt && r.At >= todZeit - 120_000) kr = r;
		}
		if (kr is null) return;
		// Remembering At keeps the same kill from being reported twice.
		letzterKillAt = kr.At;

		string angreifer = kr.KillerName.Length > 0 ? kr.KillerName : I18n.T("kill.unbekannt");
		string angriffDino = kr.KillerDino.Length > 0 ? DinoBild.Kurz(kr.KillerDino) : "?";
		string opferDino = kr.VictimDino.Length > 0 ? DinoBild.Kurz(kr.VictimDino) : "Dino";
		string unbekannt = I18n.T("kill.unbekannt");
		string zeit = kr.At > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(kr.At).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : unbekannt;
		// Coordinates 0 / 0 are treated as unknown.
		string ort = kr.X is not null && kr.Y is not null && !(kr.X == 0 && kr.Y == 0)
			? $"{Math.Round(kr.X.Value)} / {Math.Round(kr.Y.Value)}" : unbekannt;

		// The report text carries the SteamID and full names for MeldeKill, while the dialog shows
		// shorter fields.
		string bericht = string.Join("\n",
			$"{I18n.T("kill.f.zeit")}: {zeit}",
			$"{I18n.T("kill.f.opfer")}: {(kr.VictimName.Length > 0 ? kr.VictimName : unbekannt)} ({(kr.VictimDino.Length > 0 ? DinoBild.Kurz(kr.VictimDino) : unbekannt)})",
			$"{I18n.T("kill.f.angreifer")}: {(kr.KillerName.Length > 0 ? kr.KillerName : unbekannt)} · SteamID {(kr.KillerSteamId.Length > 0 ? kr.KillerSteamId : unbekannt)} ({(kr.KillerDino.Length > 0 ? DinoBild.Kurz(kr.KillerDino) : unbekannt)})",
			$"{I18n.T("kill.f.ort")}: {ort}");
		// Without a killer name, the SteamID becomes the report target.
		string ziel = kr.KillerName.Length > 0 ? kr.KillerName : kr.KillerSteamId;

		Button meldenBtn = new Button(I18n.T("support.melden"), () => MeldeKill(bericht, ziel), true);
		var daten = new Column { Gap = 3 };
		daten.Children.Add(new Label($"{I18n.T("kill.f.angreifer")}: {angreifer}" + (kr.KillerDino.Length > 0 ? $" · {angriffDino}" : ""), FontRole.Small, TextRole.Muted));
		daten.Children.Add(new Label($"{I18n.T("kill.f.opfer")}: {opferDino}", FontRole.UiBold, TextRole.Body));
		daten.Children.Add(new Label($"{I18n.T("kill.f.ort")}: {ort}", FontRole.UiBold, TextRole.Body));
		daten.Children.Add(new Label($"{I18n.T("kill.f.zeit")}: {zeit}", FontRole.UiBold, TextRole.Body));
		uiAktionen.Enqueue(() => FrageKillMeldung(daten, meldenBtn));
	}

	/// <summary>
	/// Dead players never count and a null Grow counts as 0; the 0.005 tolerance lets 0.746 pass a
	/// 0.75 threshold.
	/// </summary>
	bool SpielerIstWachsen(PollPlayer p) => !p.IsDead && (p.Grow ?? 0f) >= dinoLimitsSvc.GrowSchwelle - 0.005f;

	async Task AdminToastVerzoegert()
	{
		await Task.Delay(2500);
		uiAktionen.Enqueue(LagerAdminSchliessen);
	}

	string TitelVon(string nick) => titelCache.GetValueOrDefault(nick, "");

	bool NichtAusgewaehlt(GarageSlotD s) => s.Id != garAuswahl;

	bool IstAusgewaehlt(GarageSlotD s) => s.Id == garAuswahl;

	(float, float) WeltZuNorm(float wx, float wy) => calSvc.Cal.WorldToNorm(wx, wy);

	MapZone ZoneAbbilden(Zone z) =>
		new MapZone(z.Id, z.Type, z.Name, z.Points.Select(ZonenPunkt).ToList());

	/// <summary>
	/// Uses lastCal, unlike the other mappers, which read calSvc.Cal.
	/// </summary>
	Vector2 ZonenPunkt(ZonePoint p)
	{
		var (nx, ny) = lastCal.WorldToNorm(p.X, p.Y);
		return new Vector2(nx, ny);
	}

	void ZonenZuruecksetzen()
	{
		einst.ZonenAus.Clear();
		einst.Speichern();
		// A new set is shared by mapView and minimap, so both show the same zones.
		mapView.ZonenAus = new HashSet<string>();
		minimap.ZonenAus = mapView.ZonenAus;
		lastZones = null;
	}

	MapTeleport TeleportAbbilden(Teleport tp)
	{
		var (nx, ny) = calSvc.Cal.WorldToNorm(tp.X, tp.Y);
		// PatenReturn teleports get a localized name instead of their own.
		return new MapTeleport(tp.Id, nx, ny, tp.Number, tp.PatenReturn ? I18n.T("map.tpReturnName") : tp.Name, tp.Water, tp.PatenReturn);
	}

	MapWaypoint WegpunktAbbilden((string, float, float) w)
	{
		var (nx, ny) = calSvc.Cal.WorldToNorm(w.Item2, w.Item3);
		return new MapWaypoint(w.Item1, nx, ny);
	}

	MapMarkerV MarkerAbbilden(MarkerStore.Marker m)
	{
		var (nx, ny) = calSvc.Cal.WorldToNorm(m.X, m.Y);
		return new MapMarkerV(m.Id, m.Icon, m.Label, nx, ny);
	}
	}
}
