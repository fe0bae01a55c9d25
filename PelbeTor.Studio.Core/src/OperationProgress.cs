/*
 * Progress report with a required stage; percentage, byte counts and message are optional and
 * default to null.
 */
namespace PelbeTor.Studio.Core;

public sealed record OperationProgress(
    string Stage,
    double? Percentage = null,
    long? ReceivedBytes = null,
    long? TotalBytes = null,
    string? Message = null);
