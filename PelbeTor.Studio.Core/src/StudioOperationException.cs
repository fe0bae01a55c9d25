/*
 * Sealed exception built from a message only, passed straight to the base constructor without an
 * inner exception.
 */
namespace PelbeTor.Studio.Core;

public sealed class StudioOperationException(string message) : Exception(message);
