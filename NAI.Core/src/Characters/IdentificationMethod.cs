/*
 * Three identification values; None is zero, so a default value reads as None.
 */
namespace NAI.Core.Characters;

public enum IdentificationMethod
{
    None = 0,
    KnownTag = 1,
    Dictionary = 2,
}
