/*
 * Declares three values for where a catalog came from.
 */
namespace PelbeTor.Studio.Core;

public enum CatalogOrigin { Bundled, SignedOnline, SignedLocal }
