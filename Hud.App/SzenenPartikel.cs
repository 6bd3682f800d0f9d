/*
 * Keeps particles in a fixed array, where a slot counts as free once Alter reaches Dauer; a zeroed
 * slot is therefore free from the start. Emit copies a particle into the first free slot. Schritt
 * advances every live slot by gravity, damping and an optional sideways wobble, and counts the
 * survivors in Aktiv. Zeichne fades each live particle in and out and draws it with brushes from
 * SzenenPinsel.
 */
using System;
using System.Numerics;
using Hud.Ui;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Hud.App;

/// <summary>Einfaches Partikelsystem mit festem Puffer.</summary>
internal sealed class Partikel
{
    public struct Teil
    {
        public float X;
        public float Y;
        public float VX;
        public float VY;
        public float Alter;
        public float Dauer;
        public float Groesse;
        public float Phase;
        public Color4 Farbe;
        public bool Stern;
    }

    private readonly Teil[] _t;
    public int Aktiv { get; private set; }

    public float Schwerkraft;

    public float Bremse = 0.6f;

    public float Wackeln;

    public Partikel(int max)
    {
        _t = new Teil[max];
    }

    public void Leeren()
    {
        for (int i = 0; i < _t.Length; i++)
        {
            // Setting Dauer to 0 makes the slot free, because Alter is then at or above Dauer.
            _t[i].Dauer = 0f;
        }
        Aktiv = 0;
    }

    /// <summary>
    /// When every slot is in use, the new particle is silently dropped.
    /// </summary>
    public void Emit(in Teil t)
    {
        for (int i = 0; i < _t.Length; i++)
        {
            if (_t[i].Alter >= _t[i].Dauer)
            {
                _t[i] = t;
                break;
            }
        }
    }

    public void Schritt(float dt, double zeit)
    {
        int aktiv = 0;
        // Per-step velocity factor, floored at 0 for large steps. Bremse 0.6 and dt 0.016 give
        // 0.9904.
        float daempfung = MathF.Max(0f, 1f - Bremse * dt);
        for (int i = 0; i < _t.Length; i++)
        {
            ref Teil teil = ref _t[i];
            if (!(teil.Alter >= teil.Dauer))
            {
                teil.Alter += dt;
                // Gravity is added before damping, so it is damped in the same step.
                teil.VY += Schwerkraft * dt;
                teil.VX *= daempfung;
                teil.VY *= daempfung;
                // The wobble moves X by a sine of time and Phase but is never stored in VX, so it
                // does not accumulate.
                teil.X += (teil.VX + ((Wackeln != 0f) ? (MathF.Sin((float)zeit * 3.1f + teil.Phase) * Wackeln) : 0f)) * dt;
                teil.Y += teil.VY * dt;
                if (teil.Alter < teil.Dauer)
                {
                    aktiv++;
                }
            }
        }
        Aktiv = aktiv;
    }

    public void Zeichne(UiContext ctx, SzenenPinsel pinsel, GradientStop[] glow = null)
    {
        for (int i = 0; i < _t.Length; i++)
        {
            Teil t = _t[i];
            if (!(t.Alter >= t.Dauer))
            {
                float lebensAnteil = t.Alter / t.Dauer;
                // Fades in over the first eighth of life and out quadratically. At half life,
                // alpha is A × 1 × 0.75.
                float alpha = t.Farbe.A * MathF.Min(1f, lebensAnteil * 8f) * (1f - lebensAnteil * lebensAnteil);
                if (!(alpha <= 0.01f))
                {
                    Vector2 mitte = new Vector2(t.X, t.Y);
                    if (glow != null)
                    {
                        pinsel.Glow(ctx, glow, mitte, t.Groesse * 4f, t.Groesse * 4f, alpha * 0.5f);
                    }
                    Color4 farbe = new Color4(t.Farbe.R, t.Farbe.G, t.Farbe.B, alpha);
                    // One shared brush is recolored for each particle.
                    ID2D1SolidColorBrush pinselVoll = pinsel.Voll(ctx, in farbe);
                    if (t.Stern)
                    {
                        // A star adds a cross of two 1.1-wide lines reaching 2.6 times the radius
                        // on each side.
                        float strahl = t.Groesse * 2.6f;
                        ctx.Dc.DrawLine(mitte - new Vector2(strahl, 0f), mitte + new Vector2(strahl, 0f), pinselVoll, 1.1f);
                        ctx.Dc.DrawLine(mitte - new Vector2(0f, strahl), mitte + new Vector2(0f, strahl), pinselVoll, 1.1f);
                    }
                    ctx.Dc.FillEllipse(new Ellipse(in mitte, t.Groesse, t.Groesse), pinselVoll);
                }
            }
        }
    }
}
