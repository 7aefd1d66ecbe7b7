namespace Heirloom.Core.Ask;

/// <param name="Cited">True if the answer actually drew on this passage.</param>
public sealed record AskSource(int Number, long ItemId, string Title, string Date, string Quote, bool Cited);
