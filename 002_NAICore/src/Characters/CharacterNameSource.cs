namespace NAI.Core.Characters;

/// <summary>
/// Origin of a name entry; LoadNames always marks entries TagManager.
/// </summary>
public enum CharacterNameSource
{
    TagManager = 0,
    Learned = 1,
}
