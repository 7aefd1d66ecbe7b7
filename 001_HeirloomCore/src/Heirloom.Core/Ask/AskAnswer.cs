/*
 * Immutable record pairing a question with its answer text, found flag, sources, unsupported
 * strings and seconds.
 */
namespace Heirloom.Core.Ask;

public sealed record AskAnswer(
    string Question,
    string Text,
    bool Found,
    IReadOnlyList<AskSource> Sources,
    IReadOnlyList<string> Unsupported,
    double Seconds);
