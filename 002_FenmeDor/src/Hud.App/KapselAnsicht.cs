using Hud.Ui;

namespace Hud.App;

internal static partial class Program
{
    /// <summary>Der Kapsel-Bereich (gefallene Dinos) als Fold unter der Garage, der Dino-Seite; der Dialog ist der des HUD,
    /// nach einer Wiederbelebung lädt die Garage neu.</summary>
    private sealed partial class HudZustand
    {
        internal KapselBereich kapselB;

        internal void KapselBereichAnhaengen(PanelFrame garage)
        {
            kapselB = new KapselBereich(kapselSvc) { DialogOeffnen = DialogZeigen, DialogSchliessen = DialogZu, NachWiederbelebung = bjg };
            ((Column)((ScrollView)garage.Children[0]).Children[0]).Add(kapselB.Fold);
        }
    }
}
