/*
 * Shows the LexikonDaten.Alle entries as tiles, five per row, narrowed by a case-insensitive name
 * search and a diet chip. Clicking a tile swaps the panel's content to a detail view. The search
 * box and the four chips store their state in _filter and _diet and then call BaueGrid, which
 * rebuilds the tile rows from scratch. Oeffne replaces the children of _inhalt with a freshly
 * filled _detail. Zurueck reattaches the same header and grid instances, so the search text, chip
 * selection and filtered rows are still there on return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hud.Ui;
using V = Vortice.Mathematics;

namespace Hud.App;

internal sealed class LexikonPanel
{
    /// <summary>
    /// Pairs each diet key with its chip, so a click can highlight exactly one chip by comparing
    /// keys.
    /// </summary>
    private readonly List<(string Key, Chip Chip)> _dietListe;
    private readonly Column _grid;
    private readonly Column _detail;
    private readonly TextBox _suche;
    private readonly Column _inhalt;
    private readonly Row _dietChips;
    private readonly Row _kopfzeile;
    /// <summary>
    /// Current search text. The empty string means no name filter, so the first BaueGrid shows
    /// every entry.
    /// </summary>
    private string _filter;
    /// <summary>
    /// Selected diet key. "alle" turns the diet filter off; any other key must equal
    /// LexEintrag.Diet exactly.
    /// </summary>
    private string _diet;
    public PanelFrame Panel { get; }
    public LexikonPanel()
    {
        Column grid = new Column();
        grid.Gap = 10f;
        _grid = grid;
        _suche = new TextBox
        {
            Platzhalter = "Suchen …",
            Width = 300f
        };
        Column detail = new Column();
        detail.Gap = 8f;
        _detail = detail;
        Row chips = new Row();
        chips.Gap = 6f;
        _dietChips = chips;
        _dietListe = new List<(string Key, Chip Chip)>();
        _filter = "";
        _diet = "alle";
        // Every text change rebuilds the grid at once with the new filter.
        _suche.Geaendert = delegate
        {
            _filter = _suche.Text;
            BaueGrid();
        };
        foreach ((string key, string label) in new (string Key, string Label)[4]
        {
            ("alle", "Alle"),
            ("carni", "🥩 Carni"),
            ("herbi", "🌿 Herbi"),
            ("both", "🥩🌿 Omni")
        })
        {
            // Local copy of the key for the click handler below, which runs long after this loop.
            string k = key;
            Chip chip = new Chip(label, delegate
            {
                _diet = k;
                // Deselects every other chip, so only the clicked one stays highlighted.
                foreach ((string, Chip) eintrag in _dietListe)
                {
                    eintrag.Item2.Selected = eintrag.Item1 == k;
                }
                BaueGrid();
            })
            {
                // Only the "alle" chip starts selected, matching the initial _diet.
                Selected = key == "alle"
            };
            _dietListe.Add((k, chip));
            _dietChips.Children.Add(chip);
        }
        Row kz = new Row();
        kz.Gap = 12f;
        kz.Children.Add(_suche);
        kz.Children.Add(_dietChips);
        _kopfzeile = kz;
        Column inhalt = new Column();
        inhalt.Gap = 12f;
        _inhalt = inhalt;
        _inhalt.Children.Add(_kopfzeile);
        _inhalt.Children.Add(_grid);
        BaueGrid();
        // The header chip counts all entries, not the filtered ones, and is set only here.
        Panel = new PanelFrame(I18n.T("dock.lexikon"), _inhalt)
        {
            KopfRechts = new Chip($"{LexikonDaten.Alle.Length} {I18n.T("lexikon.arten")}", null)
        };
    }
    private void BaueGrid()
    {
        // Old rows are dropped first, since each call builds the grid anew from the current filter
        // and diet.
        _grid.Children.Clear();
        // Keeps an entry when the search text is empty or occurs anywhere in Art ignoring case,
        // and when _diet is "alle" or equals e.Diet. With _diet "herbi", an entry whose Diet is
        // "both" is left out.
        List<LexEintrag> liste = LexikonDaten.Alle.Where((LexEintrag e) => _filter.Length == 0 || e.Art.Contains(_filter, StringComparison.OrdinalIgnoreCase)).Where((LexEintrag e) => !(_diet != "alle") || !(e.Diet != _diet)).ToList();
        // Splits the list into rows of five. For example, 12 matches give rows starting at 0, 5
        // and 10, holding 5, 5 and 2 tiles.
        for (int i = 0; i < liste.Count; i += 5)
        {
            Row reihe = new Row();
            reihe.Gap = 10f;
            foreach (LexEintrag e2 in liste.Skip(i).Take(5))
            {
                reihe.Children.Add(new ArtKachel(e2, Oeffne));
            }
            _grid.Children.Add(reihe);
        }
        // When nothing matches, a muted label stands in for the rows.
        if (liste.Count == 0)
        {
            _grid.Children.Add(new Label(I18n.T("feed.empty"), FontRole.Small, TextRole.Muted));
        }
    }
    private void Oeffne(LexEintrag e)
    {
        // _detail is reused, so its previous content is removed before the chosen entry is added.
        _detail.Children.Clear();
        _detail.Children.Add(new Row
        {
            Gap = 10f,
            Children = { (Widget)new Button(I18n.T("lexikon.zurueck"), Zurueck) }
        });
        _detail.Children.Add(new Row
        {
            Gap = 16f,
            Children = 
            {
                (Widget)new Bild
                {
                    Url = DinoBild.Url(e.Art),
                    W = 190f,
                    H = 120f
                },
                (Widget)new Column
                {
                    Gap = 4f,
                    Children = 
                    {
                        (Widget)new Label(e.Art, FontRole.Display),
                        (Widget)new Label($"{Diaet(e.Diet)} · {e.Rolle} · {I18n.T("lexikon.wachstum")} {e.Wachstum}", FontRole.Small, TextRole.Muted),
                        (Widget)new Label("💡 " + e.Tipp, FontRole.Body)
                    }
                }
            }
        });
        _detail.Children.Add(Deko.H3(I18n.T("lexikon.staerken")));
        _detail.Children.Add(new Label(string.Join("  ·  ", e.Staerken), FontRole.Body, TextRole.Ok));
        _detail.Children.Add(Deko.H3(I18n.T("lexikon.schwaechen")));
        _detail.Children.Add(new Label(string.Join("  ·  ", e.Schwaechen), FontRole.Body, TextRole.Bad));
        _detail.Children.Add(Deko.H3(I18n.T("lexikon.fakt")));
        _detail.Children.Add(new AbsatzLabel(e.Fakt));
        // The detail view replaces the header and grid entirely; both stay alive in their fields
        // for Zurueck.
        _inhalt.Children.Clear();
        _inhalt.Children.Add(_detail);
    }
    private void Zurueck()
    {
        _inhalt.Children.Clear();
        _inhalt.Children.Add(_kopfzeile);
        _inhalt.Children.Add(_grid);
    }
    /// <summary>
    /// Maps "carni" and "herbi" to their labels. Every other value, "both" included, shows as
    /// omnivore.
    /// </summary>
    private static string Diaet(string d)
    {
        return d switch
        {
            "carni" => "🥩 Carnivor",
            "herbi" => "🌿 Herbivor",
            _ => "🥩🌿 Omnivor",
        };
    }

    /// <summary>
    /// Text block for the fact text. It is measured against the available width minus 4, padded by
    /// 4 by 2, and drawn in the theme's muted color.
    /// </summary>
    private sealed class AbsatzLabel : Widget
    {
        private readonly string _text;

        public AbsatzLabel(string text)
        {
            _text = text;
        }

        public override void Measure(UiContext ctx, System.Drawing.SizeF available)
        {
            base.Desired = ctx.MeasureText(_text, FontRole.Body, available.Width - 4f) + new System.Drawing.SizeF(4f, 2f);
        }

        public override void Draw(UiContext ctx)
        {
            ctx.DrawText(_text, FontRole.Body, base.Bounds, ref ctx.Theme.Muted);
        }
    }

    /// <summary>
    /// Clickable tile for one entry with a fixed 190 by 118 size. A click hands its entry to the
    /// callback passed in by the panel, which is Oeffne.
    /// </summary>
    private sealed class ArtKachel : Widget
    {
        private readonly LexEintrag _e;

        private readonly Action<LexEintrag> _oeffne;

        public override bool Interactive => true;

        public ArtKachel(LexEintrag e, Action<LexEintrag> oeffne)
        {
            _e = e;
            _oeffne = oeffne;
        }

        public override void OnClick()
        {
            _oeffne(_e);
        }

        public override void Measure(UiContext ctx, System.Drawing.SizeF available)
        {
            base.Desired = new System.Drawing.SizeF(190f, 118f);
        }

        public override void Draw(UiContext ctx)
        {
            Theme theme = ctx.Theme;
            // Hovering switches fill and border to the accent colors.
            V::Color4 a = (base.Hovered ? theme.AccentSoft : Deko.KartenBg);
            ctx.FillRounded(base.Bounds, 11f, ref a);
            V::Color4 b = (base.Hovered ? theme.Accent : Deko.KartenRand);
            ctx.DrawRounded(base.Bounds, 11f, ref b, 1f);
            Vortice.Direct2D1.ID2D1Bitmap url = ctx.Images.Get(DinoBild.Url(_e.Art));
            if (url != null)
            {
                // Scales the image to fit inside the tile width minus 16 and a 74-high band,
                // keeping its aspect ratio. For a 190-wide tile and a 400 by 200 image,
                // min(174/400, 74/200) = 0.37, giving 148 by 74, placed at x + 21.
                float massstab = Math.Min((base.Bounds.Width - 16f) / url.Size.Width, 74f / url.Size.Height);
                float breite = url.Size.Width * massstab;
                float hoehe = url.Size.Height * massstab;
                ctx.Dc.DrawBitmap(url, new V::Rect(base.Bounds.X + (base.Bounds.Width - breite) / 2f, base.Bounds.Y + 8f + (74f - hoehe) / 2f, breite, hoehe), 1f, Vortice.Direct2D1.BitmapInterpolationMode.Linear, new V::Rect(0f, 0f, url.Size.Width, url.Size.Height));
            }
            else
            {
                // Without a loaded image, a 22-pixel paw icon sits in the same band with its top
                // at 8 + 26. Its middle therefore lands at 45, the band's center.
                Icon.DrawAt(ctx, base.Bounds.X + (base.Bounds.Width - 22f) / 2f, base.Bounds.Y + 8f + 26f, 22f, IconTone.Accent, "paw");
            }
            // The name is measured without a width limit and centered 26 above the tile's bottom
            // edge.
            float width = ctx.MeasureText(_e.Art, FontRole.Small, float.MaxValue).Width;
            ctx.DrawText(_e.Art, FontRole.Small, new System.Drawing.RectangleF(base.Bounds.X + (base.Bounds.Width - width) / 2f, base.Bounds.Bottom - 26f, width + 2f, 16f), ref theme.Text);
        }
    }
}
