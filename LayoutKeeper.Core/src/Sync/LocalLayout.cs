/*
 * Pairs a Layout with its picture bytes, which may be null.
 */
namespace LayoutKeeper.Core.Sync;

public sealed record LocalLayout(Layout Layout, byte[]? Picture);
