/*
 * Immutable result of an authentication call, pairing a user with a token.
 */
namespace JalroVex.Client.Models;

public sealed record AuthResponse(PublicUser User, string Token);
