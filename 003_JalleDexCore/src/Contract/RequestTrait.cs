/*
 * Pairs a trait key with its name for a request.
 */
namespace JalleDex.Core.Contract;

public sealed record RequestTrait( string Key, string Name )
{
}
