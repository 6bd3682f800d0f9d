/*
 * Immutable record for one community event, with an optional end time.
 */
using System;
namespace Hud.Api;

public sealed record CommunityEvent(string EventId, string Title, string Description, DateTimeOffset StartsAt, DateTimeOffset? EndsAt, string Location, bool Running);
