using System;

namespace Galsanix.Cards
{
    /// <summary>
    /// A card of any kind, known by its id.
    /// </summary>
    public abstract class CardDefinition
    {
        protected CardDefinition(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// A card that may go into a deck: a creature, a spell or a shard.
    /// </summary>
    public abstract class DeckCardDefinition : CardDefinition
    {
        protected DeckCardDefinition(string id, Rune rune) : base(id)
        {
            Rune = rune;
        }

        public Rune Rune { get; }

        /// <summary>How many copies one deck may hold.</summary>
        public virtual int MaxCopies => 3;
    }

    /// <summary>
    /// A creature; a legendary one may be in a deck only once.
    /// </summary>
    public sealed class CreatureDefinition : DeckCardDefinition
    {
        public CreatureDefinition(string id, Rune rune, int manaCost, int attack, int health, bool legendary)
            : base(id, rune)
        {
            ManaCost = manaCost;
            Attack = attack;
            Health = health;
            Legendary = legendary;
        }

        public int ManaCost { get; }
        public int Attack { get; }
        public int Health { get; }
        public bool Legendary { get; }
        public override int MaxCopies => Legendary ? 1 : 3;
    }

    /// <summary>
    /// One invocation form of a spell.
    /// </summary>
    public sealed class SpellInvocation
    {
        public SpellInvocation(int manaCost)
        {
            ManaCost = manaCost;
        }

        public int ManaCost { get; }
    }

    /// <summary>
    /// A spell with its three invocation forms.
    /// </summary>
    public sealed class SpellDefinition : DeckCardDefinition
    {
        public SpellDefinition(string id, Rune rune, SpellInvocation gu, SpellInvocation ardai, SpellInvocation vae)
            : base(id, rune)
        {
            Gu = gu;
            Ardai = ardai;
            Vae = vae;
        }

        public SpellInvocation Gu { get; }
        public SpellInvocation Ardai { get; }
        public SpellInvocation Vae { get; }

        public SpellInvocation this[InvocationForm form] => form switch
        {
            InvocationForm.Gu => Gu,
            InvocationForm.Ardai => Ardai,
            InvocationForm.Vae => Vae,
            _ => throw new ArgumentOutOfRangeException(nameof(form)),
        };
    }

    /// <summary>
    /// A shard: placed, laid as a mana stone, or (if attachable) attached to a creature.
    /// </summary>
    public sealed class ShardDefinition : DeckCardDefinition
    {
        public ShardDefinition(string id, Rune rune, int manaCost, bool attachable) : base(id, rune)
        {
            ManaCost = manaCost;
            Attachable = attachable;
        }

        public int ManaCost { get; }
        public bool Attachable { get; }
    }

    /// <summary>
    /// A rune master, the leader of a deck; its two runes decide which cards the deck may hold.
    /// </summary>
    public sealed class RuneMasterDefinition : CardDefinition
    {
        public RuneMasterDefinition(string id, Rune firstRune, Rune secondRune) : base(id)
        {
            FirstRune = firstRune;
            SecondRune = secondRune;
        }

        public Rune FirstRune { get; }
        public Rune SecondRune { get; }
    }

    /// <summary>
    /// The high rune of a rune, forged from three of its shards.
    /// </summary>
    public sealed class HighRuneDefinition : CardDefinition
    {
        public HighRuneDefinition(string id, Rune rune) : base(id)
        {
            Rune = rune;
        }

        public Rune Rune { get; }
    }
}
