/*
 * Immutable result of a product check, with bilingual status messages.
 */
namespace PelbeTor.Studio.Core;

public sealed record ManagerSnapshot(
    IReadOnlyList<ManagedProduct> Products,
    string Trust,
    string SourceLabel,
    DateTimeOffset CheckedAt,
    string MessageEs,
    string MessageEn);
