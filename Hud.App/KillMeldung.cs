using Hud.Api;

namespace Hud.App;

internal static partial class Program
{
    private sealed partial class HudZustand
    {
        private bool ichLebteVorher;

        /// <summary>Je Frame: stirbt der eigene Dino (lebend → tot), wird der Kill einmal zum Melden angeboten.</summary>
        internal void TodPruefen(PollSnapshot snap)
        {
            if (snap.Me is not { } ich) return;
            // Fires only on the live-to-dead transition, so a dino that stays dead is offered
            // once.
            if (ich.IsDead && ichLebteVorher) _ = KillOpferAufloesen();
            ichLebteVorher = !ich.IsDead;
        }
    }
}
