/*
 * Holds the migration data record and its empty unloaded default.
 */
using System.Text.Json;
namespace Hud.Api;

public sealed record MigrationData(string DinoName, bool Loaded)
{
    public static readonly MigrationData Empty = new("", false);
}
