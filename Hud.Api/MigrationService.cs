/*
 * Polls /me/migration every 30 seconds through PeriodicService, replacing the stored MigrationData
 * with the returned dino name and updating rename availability and cost; ClearState resets it to
 * Empty.
 */
using System.Text.Json.Serialization;

namespace Hud.Api;

/// <summary>Name + Namenswechsel-Status, 30s-Takt.</summary>
public sealed class MigrationService : PeriodicService
{
    /// <summary>
    /// Volatile so other threads read the latest record that Tick or ClearState wrote.
    /// </summary>
    private volatile MigrationData _state = MigrationData.Empty;
    public MigrationData State => _state;

    public (bool Frei, long Kosten) Rename { get; private set; } = (true, 2_500);

    public MigrationService(BfClient api, Func<bool> auth) : base(api, auth, 30_000) { }

    protected override async Task Tick(CancellationToken ct)
    {
        var dto = await Api.Bf<Dto>("/me/migration", ct: ct).ConfigureAwait(false);
        // Without a rename block the previous values stay; a non-positive cost falls back to 2500.
        if (dto.Rename is not null)
            Rename = (dto.Rename.Free, dto.Rename.Cost > 0 ? dto.Rename.Cost : 2_500);
        _state = new MigrationData(dto.DinoName ?? "", true);
    }

    public override void ClearState() => _state = MigrationData.Empty;

    private sealed record Dto([property: JsonPropertyName("dinoName")] string? DinoName,
                              [property: JsonPropertyName("rename")] RenameDto? Rename);
    private sealed record RenameDto([property: JsonPropertyName("cost")] long Cost,
                                    [property: JsonPropertyName("free")] bool Free);
}
