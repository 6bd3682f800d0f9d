/*
 * Shows a hotkey as text such as "Strg+Alt+A"; a click starts capture, which only completes inside
 * Pollen, called every frame while Erfasst is set. A key counts only on an up-to-down edge
 * compared with the snapshot in _war. A captured key is stored as Vk plus modifier bits in Mod and
 * reported through Changed, while clearing reports (0, 0). When the field is clearable and a key
 * is set, the rightmost 26 pixels act as a delete button.
 */
using System.Drawing;
using System.Runtime.InteropServices;
namespace Hud.Ui;

// Hotkey-Feld: zeigt die gewählte Kombination an; ein Klick erfasst die
// nächste. Erfasst wird per Polling (GetAsyncKeyState). Reine Modifikator-
// tasten lösen nichts aus; Esc bricht ab, Rück/Entf löscht (wenn löschbar).
public sealed class TastenFeld : Widget
{
    public uint Vk, Mod;
    public bool Loeschbar;
    public bool Erfasst;
    public Action<uint, uint>? Changed;
    /// <summary>
    /// Last seen down state per virtual-key code, used to detect fresh presses.
    /// </summary>
    private readonly bool[] _war = new bool[256];
    /// <summary>
    /// Press x-position, kept because OnClick receives no coordinates.
    /// </summary>
    private float _pressX;
    private const float PadX = 12, H = 28;
    /// <summary>
    /// Bit flags combined in Mod, e.g. Alt plus Ctrl gives 3.
    /// </summary>
    private const uint ModAlt = 1, ModCtrl = 2, ModUmsch = 4;

    public TastenFeld(uint vk, uint mod, bool loeschbar, Action<uint, uint>? changed)
    {
        Vk = vk; Mod = mod; Loeschbar = loeschbar; Changed = changed;
    }

    public override bool Interactive => true;

    public override void OnPress(float x, float y) => _pressX = x;

    /// <summary>
    /// The delete zone exists only while a clearable key is set and no capture runs, matching where
    /// Draw paints the ×.
    /// </summary>
    private bool AufX(float x) => Loeschbar && Vk != 0 && !Erfasst && x >= Bounds.Right - 26;

    public override void OnClick()
    {
        if (AufX(_pressX))
        {
            Vk = 0; Mod = 0;
            Changed?.Invoke(0, 0);
            return;
        }
        Erfasst = !Erfasst;
        if (!Erfasst) return;
        // Snapshot every key, so anything already held when capture starts counts only after it is
        // released and pressed again.
        for (int vk = 0; vk < 256; vk++) _war[vk] = Taste(vk);
    }

    // Jeden Frame pollen, solange erfasst wird — direkt den Tastenzustand
    // abfragen.
    public void Pollen()
    {
        if (!Erfasst) return;
        for (int vk = 0x04; vk < 0x100; vk++)
        {
            if (vk is 0x07) continue;        // reserviert
            // The high bit of GetAsyncKeyState means the key is down now; neu is true only on the
            // transition from up to down.
            bool jetzt = Taste(vk), neu = jetzt && !_war[vk];
            _war[vk] = jetzt;
            if (!neu) continue;
            // Modifier keys alone are skipped; their state is read below once a non-modifier key
            // arrives.
            if (vk is >= 0x10 and <= 0x12 or >= 0x5B and <= 0x5C or >= 0xA0 and <= 0xA5) continue;
            // Capture ends on the first new non-modifier key, whichever branch follows.
            Erfasst = false;
            if (vk == 0x1B) return;                               // Esc
            // When the field is not clearable, Backspace and Delete fall through and become the
            // hotkey like any other key.
            if (vk is 0x08 or 0x2E && Loeschbar)                  // Rück / Entf
            {
                Vk = 0; Mod = 0;
                Changed?.Invoke(0, 0);
                return;
            }
            uint mod = 0;
            if (Taste(0x12)) mod |= ModAlt;
            if (Taste(0x11)) mod |= ModCtrl;
            if (Taste(0x10)) mod |= ModUmsch;
            Vk = (uint)vk; Mod = mod;
            Changed?.Invoke(Vk, Mod);
            return;
        }
    }

    private static readonly Func<int, bool> Taste = vk => (User32Lite.GetAsyncKeyState(vk) & 0x8000) != 0;

    public static string Name(uint vk, uint mod)
    {
        // 0 means unset. Prefixes follow the fixed order Ctrl, Alt, Shift, e.g. vk 0x41 with Mod 3
        // gives "Strg+Alt+A".
        if (vk == 0) return "—";
        string p = "";
        if ((mod & ModCtrl) != 0) p += "Strg+";
        if ((mod & ModAlt) != 0) p += "Alt+";
        if ((mod & ModUmsch) != 0) p += "Shift+";
        return p + TastenName(vk);
    }

    /// <summary>
    /// Digit and letter codes equal their ASCII characters. Numpad and function keys are offsets,
    /// e.g. 0x70 gives "F1", and unknown codes show as hex.
    /// </summary>
    private static string TastenName(uint vk) => vk switch
    {
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        0xC0 => "^", 0xDB => "ß", 0xBA => "Ü", 0xDD => "´", 0xDE => "Ä",
        0xBB => "+", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xDC => "<", 0xBF => "#",
        0x08 => "Rück", 0x09 => "Tab", 0x0D => "Enter", 0x20 => "Leer",
        0x21 => "Bild↑", 0x22 => "Bild↓", 0x23 => "Ende", 0x24 => "Pos1",
        0x25 => "←", 0x26 => "↑", 0x27 => "→", 0x28 => "↓",
        0x2D => "Einfg", 0x2E => "Entf", 0x14 => "Caps",
        0x01 => "Maus L", 0x02 => "Maus R", 0x04 => "Maus M", 0x05 => "Maus 4", 0x06 => "Maus 5",
        _ => $"VK {vk:X2}",
    };

    /// <summary>
    /// At least 120 pixels wide, plus 22 for the × when it is shown.
    /// </summary>
    public override void Measure(UiContext ctx, SizeF available)
        => Desired = new(MathF.Max(120,
                ctx.MeasureText(Text(), FontRole.Small, float.MaxValue).Width
                + PadX * 2 + (Loeschbar && Vk != 0 ? 22 : 0)), H);

    private string Text() => Erfasst ? "Taste drücken…" : Name(Vk, Mod);

    public override void Draw(UiContext ctx)
    {
        var th = ctx.Theme;
        ctx.FillRounded(Bounds, 8, Erfasst ? th.AccentSoft : Deko.KartenBg);
        ctx.DrawRounded(Bounds, 8, Erfasst || Hovered ? th.Accent : th.Line, 1);
        bool km = Loeschbar && Vk != 0 && !Erfasst;
        ctx.DrawText(Text(), FontRole.Small,
                    new RectangleF(Bounds.X + PadX, Bounds.Y + 6,
                                   Bounds.Width - PadX * 2 + 4 - (km ? 22 : 0), 16),
                    Erfasst ? th.Accent2 : th.Text);
        if (km)
        {
            ctx.FillRounded(new(Bounds.Right - 26, Bounds.Y + 6, 1, 16), 0,
                            new(1, 1, 1, 0.10f));
            ctx.DrawText("×", FontRole.Small,
                        new(Bounds.Right - 19, Bounds.Y + 4.5f, 14, 19),
                        Hovered ? th.Bad : th.Muted);
        }
    }
}
