/*
 * Caches one Direct2D bitmap per URL string and draws map tiles through that cache. "res:" URLs
 * are decoded at once from an entry-assembly resource whose name ends with the rest of the URL.
 * Any other URL is fetched on a background task, through V2Lader for "v2:" when one is set or else
 * over HTTP, and Get keeps returning null until a later call finds the bytes and decodes them.
 * KartenKacheln calls Get each frame for the visible tiles and, past a tile limit, makes the store
 * forget the least recently used ones.
 */
using System.Net.Http;
using System.Reflection;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Vortice.WIC;

namespace Hud.Ui;

/// <summary>
/// Lädt Bilder aus eingebetteten Ressourcen (<c>res:</c>), über einen eigenen Lader (<c>v2:</c>)
/// oder per HTTP und hält sie als Direct2D-Bitmaps vor. Fehlgeschlagene Downloads ruhen 30 s.
/// </summary>
public sealed class ImageStore : IDisposable
{
	readonly ID2D1DeviceContext _dc;

	public Func<string, Task<byte[]>>? V2Lader;

	readonly IWICImagingFactory _wic = new();
	readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
	readonly object _gate = new();
	/// <summary>
	/// A null value marks a fetch in progress and a byte array marks a finished download not yet
	/// decoded; worker tasks write it, so every access holds _gate.
	/// </summary>
	readonly Dictionary<string, byte[]?> _downloads = new();
	/// <summary>
	/// A cached null records a missing resource or undecodable data, and that URL is not tried
	/// again until Vergiss removes it.
	/// </summary>
	readonly Dictionary<string, ID2D1Bitmap?> _bitmaps = new();
	readonly Dictionary<string, long> _fehlerBis = new();

	public ImageStore(ID2D1DeviceContext dc) => _dc = dc;

	public void Vergiss(string url)
	{
		if (_bitmaps.Remove(url, out var bmp))
			bmp?.Dispose();
	}

	public ID2D1Bitmap? Get(string url)
	{
		if (string.IsNullOrEmpty(url)) return null;
		if (_bitmaps.TryGetValue(url, out var fertig)) return fertig;

		if (url.StartsWith("res:"))
		{
			try
			{
				var asm = Assembly.GetEntryAssembly()!;
				var name = asm.GetManifestResourceNames()
					.FirstOrDefault(n => n.EndsWith(url[4..], StringComparison.OrdinalIgnoreCase));
				if (name is null) return _bitmaps[url] = null;
				using var s = asm.GetManifestResourceStream(name)!;
				using var ms = new MemoryStream();
				s.CopyTo(ms);
				return _bitmaps[url] = Decode(ms.ToArray());
			}
			catch
			{
				return _bitmaps[url] = null;
			}
		}

		byte[]? daten;
		lock (_gate)
		{
			if (!_downloads.TryGetValue(url, out daten))
			{
				// A failed fetch blocks retries of that URL for 30 s.
				if (_fehlerBis.TryGetValue(url, out var bis) && Environment.TickCount64 < bis) return null;
				_downloads[url] = null;
				Task.Run(async () =>
				{
					try
					{
						byte[] bytes;
						if (url.StartsWith("v2:") && V2Lader is { } lader)
							bytes = await lader(url[3..]).ConfigureAwait(false);
						else
							bytes = await _http.GetByteArrayAsync(url).ConfigureAwait(false);
						lock (_gate) _downloads[url] = bytes;
					}
					catch
					{
						lock (_gate)
						{
							_downloads.Remove(url);
							_fehlerBis[url] = Environment.TickCount64 + 30000;
						}
					}
				});
				return null;
			}
		}

		if (daten is null) return null;
		try
		{
			return _bitmaps[url] = Decode(daten);
		}
		catch
		{
			return _bitmaps[url] = null;
		}
		finally
		{
			// Runs after either return, so the raw bytes are dropped once a decode has been
			// attempted.
			lock (_gate) _downloads.Remove(url);
		}
	}

	ID2D1Bitmap Decode(byte[] bytes)
	{
		using var ms = new MemoryStream(bytes);
		using var stream = _wic.CreateStream(ms);
		using var decoder = _wic.CreateDecoderFromStream(stream, DecodeOptions.CacheOnLoad);
		using var frame = decoder.GetFrame(0);
		using var konverter = _wic.CreateFormatConverter();
		konverter.Initialize(frame, PixelFormat.Format32bppPBGRA);
		return _dc.CreateBitmapFromWicBitmap(konverter);
	}

	public void Dispose()
	{
		foreach (var b in _bitmaps.Values) b?.Dispose();
		_bitmaps.Clear();
		_wic.Dispose();
		_http.Dispose();
	}
}

/// <summary>
/// Zeichnet Kacheln einer Pyramide unter <c>{Basis}/{z}/{x}/{y}.jpg</c>, sobald die Vergrößerung
/// über die Grundstufe hinausgeht.
/// </summary>
public static class KartenKacheln
{
	public const string Grundbild = "res:gateway-v11-4096.jpg";

	const int GrundStufe = 4; // bis hierher reicht das Grundbild

	const int MaxStufe = 6;

	const int Kante = 256; // Pixel pro Kachel
	const int MaxKacheln = 192; // darüber werden die am längsten ungenutzten vergessen

	static readonly Dictionary<string, long> Benutzt = new();
	static long _frame;

	public static string? Basis { get; set; }

	/// <summary>Zeichnet den sichtbaren Ausschnitt (normierte Koordinaten nx0..nx1, ny0..ny1) einer
	/// Karte der Kantenlänge <paramref name="s"/> mit Ursprung (ox, oy).</summary>
	public static void Zeichne(UiContext ctx, float ox, float oy, float s, float nx0, float ny0, float nx1, float ny1, float deckkraft = 1f)
	{
		_frame++;
		var skala = MathF.Max(ctx.Scale, 0.01f);
		// Picks the level, up to 6, whose tiles show at most 256 px: s=8192 at scale 1 gives
		// log2(32)=5, a 32×32 grid, while s=2048 gives 3, at or below the base level, so no tiles
		// are drawn.
		var stufe = Math.Clamp((int)MathF.Ceiling(MathF.Log2(s * skala / Kante)), 0, MaxStufe);
		if (stufe <= GrundStufe)
		{
			Aufraeumen(ctx);
			return;
		}
		var n = 1 << stufe;
		var x0 = Math.Clamp((int)MathF.Floor(nx0 * n), 0, n - 1);
		var x1 = Math.Clamp((int)MathF.Floor(nx1 * n), 0, n - 1);
		var y0 = Math.Clamp((int)MathF.Floor(ny0 * n), 0, n - 1);
		var y1 = Math.Clamp((int)MathF.Floor(ny1 * n), 0, n - 1);
		// With more than 96 visible tiles nothing is drawn.
		if ((x1 - x0 + 1) * (y1 - y0 + 1) > 96)
		{
			Aufraeumen(ctx);
			return;
		}
		var kachel = s / n;
		// Tiles grow by about 0.6 device pixels so that neighbours overlap slightly.
		var naht = 0.6f / skala; // gegen Haarlinien zwischen den Kacheln
		for (var x = x0; x <= x1; x++)
		{
			for (var y = y0; y <= y1; y++)
			{
				var url = $"{Basis}/{stufe}/{x}/{y}.jpg";
				Benutzt[url] = _frame;
				var bmp = ctx.Images.Get(url);
				if (bmp is null) continue;
				ctx.Dc.DrawBitmap(bmp, new Rect(ox + x * kachel, oy + y * kachel, kachel + naht, kachel + naht),
					deckkraft, BitmapInterpolationMode.Linear, new Rect(0, 0, bmp.Size.Width, bmp.Size.Height));
			}
		}
		Aufraeumen(ctx);
	}

	static void Aufraeumen(UiContext ctx)
	{
		if (Benutzt.Count <= MaxKacheln) return;
		// Removes the oldest entries above 192, except those stamped this frame, so the count can
		// stay above the limit.
		foreach (var (url, _) in Benutzt.OrderBy(kv => kv.Value).Take(Benutzt.Count - MaxKacheln).ToList())
		{
			if (Benutzt[url] == _frame) continue;
			Benutzt.Remove(url);
			ctx.Images.Vergiss(url);
		}
	}
}
