using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;

namespace Hud.Api;

/// <summary>Ein Markt-Angebot.</summary>
public sealed record MarktAuktion(
    string Id, string SellerName, string TokenType, int Qty,
    string PriceKind, long PriceAmount,
    string SellerSteamId = "",
    string PriceTokenType = "",
    long CreatedAt = 0);
