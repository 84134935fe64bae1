namespace Galsanix.Cards
{
    /// <summary>
    /// The runes of the game. The numbers go over the wire (rune choices are sent as numbers),
    /// so the order is fixed; Neutral is the rune of cards that belong to none.
    /// </summary>
    public enum Rune
    {
        Fire,
        Aether,
        Air,
        Earth,
        Water,
        Neutral,
    }

    /// <summary>
    /// The five named runes, without Neutral, in the enum's order.
    /// </summary>
    public static class RuneNames
    {
        public static readonly Rune[] All = { Rune.Fire, Rune.Aether, Rune.Air, Rune.Earth, Rune.Water };
    }

    /// <summary>
    /// The three invocation forms of a spell.
    /// </summary>
    public enum InvocationForm
    {
        Gu,
        Ardai,
        Vae,
    }
}
