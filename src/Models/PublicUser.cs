/*
 * Immutable user summary with id, email, plan name and an admin flag.
 */
namespace JalroVex.Client.Models;

public sealed record PublicUser(string Id, string Email, string Plan, bool IsAdmin);
