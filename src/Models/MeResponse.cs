/*
 * Immutable current-user result: the user plus the game IDs connected to it.
 */
namespace JalroVex.Client.Models;

public sealed record MeResponse(PublicUser User, List<string> ConnectedGameIds);
