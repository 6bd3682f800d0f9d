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
            _t[i].Dauer = 0f;
        }
        Aktiv = 0;
    }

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
        int num = 0;
        float num2 = MathF.Max(0f, 1f - Bremse * dt);
        for (int i = 0; i < _t.Length; i++)
        {
            ref Teil reference = ref _t[i];
            if (!(reference.Alter >= reference.Dauer))
            {
                reference.Alter += dt;
                reference.VY += Schwerkraft * dt;
                reference.VX *= num2;
                reference.VY *= num2;
                reference.X += (reference.VX + ((Wackeln != 0f) ? (MathF.Sin((float)zeit * 3.1f + reference.Phase) * Wackeln) : 0f)) * dt;
                reference.Y += reference.VY * dt;
                if (reference.Alter < reference.Dauer)
                {
                    num++;
                }
            }
        }
        Aktiv = num;
    }

    public void Zeichne(UiContext ctx, SzenenPinsel pinsel, GradientStop[] glow = null)
    {
        for (int i = 0; i < _t.Length; i++)
        {
            Teil t = _t[i];
            if (!(t.Alter >= t.Dauer))
            {
                float num = t.Alter / t.Dauer;
                float num2 = t.Farbe.A * MathF.Min(1f, num * 8f) * (1f - num * num);
                if (!(num2 <= 0.01f))
                {
                    Vector2 vector = new Vector2(t.X, t.Y);
                    if (glow != null)
                    {
                        pinsel.Glow(ctx, glow, vector, t.Groesse * 4f, t.Groesse * 4f, num2 * 0.5f);
                    }
                    SzenenPinsel szenenPinsel = pinsel;
                    UiContext ctx2 = ctx;
                    Color4 farbe = new Color4(t.Farbe.R, t.Farbe.G, t.Farbe.B, num2);
                    ID2D1SolidColorBrush solidColorBrush = szenenPinsel.Voll(ctx2, in farbe);
                    if (t.Stern)
                    {
                        float num3 = t.Groesse * 2.6f;
                        ctx.Dc.DrawLine(vector - new Vector2(num3, 0f), vector + new Vector2(num3, 0f), solidColorBrush, 1.1f);
                        ctx.Dc.DrawLine(vector - new Vector2(0f, num3), vector + new Vector2(0f, num3), solidColorBrush, 1.1f);
                    }
                    ctx.Dc.FillEllipse(new Ellipse(in vector, t.Groesse, t.Groesse), solidColorBrush);
                }
            }
        }
    }
}
