/*
 * Three metadata sources, TextChunk and Stealth, with None as the zero default.
 */
namespace NAI.Core.Metadata;

public enum MetadataSource
{
    None = 0,
    TextChunk = 1,
    Stealth = 2,
}
