/*
 * Holds product name, version, product code and upgrade code as plain strings, compared by value.
 */
namespace PelbeTor.Studio.Core;

public sealed record MsiMetadata(
    string ProductName,
    string ProductVersion,
    string ProductCode,
    string UpgradeCode);
