namespace Galsanix.Engine.State
{
    /// <summary>What an <see cref="Galsanix.Protocol.Views.EventView"/> tells of.</summary>
    public enum GameEventKind
    {
        TurnStarted,
        CardDrawn,
        CreaturePlayed,
        SpellCast,
        ShardPlaced,
        ManaStoneLaid,
        RuneForged,
        RuneFaded,
        MadnessDamage,
        CardBorrowed,
        CardReturned,
        AttackersDeclared,
        BlockersDeclared,
        CreatureDamaged,
        PlayerDamaged,
        CreatureDied,
        GameEnded
    }
}

namespace Galsanix.Engine.Actions
{
    /// <summary>
    /// What a choice picks from. The board gives every scope from Hand to Runes a list of
    /// buttons and picks creatures on the board, so Creatures lies outside that range.
    /// </summary>
    public enum ChoiceScope
    {
        Creatures,
        Hand,
        Graveyard,
        Shards,
        Runes,
        RevealedCards
    }
}
