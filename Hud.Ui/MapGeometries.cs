/*
 * Immutable map records: players with position, heading and flags; zones with normalised outline
 * points.
 */
using System.Numerics;

namespace Hud.Ui;

public sealed record MapPlayer(
	float X,
	float Y,
	float Heading,
	string Name,
	bool IsMe,
	bool Team);

public sealed record MapZone(
	string Id,
	string Type,
	string Name,
	IReadOnlyList<Vector2> NormPoints);
