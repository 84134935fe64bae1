using Galsanix.Cards;

namespace Galsanix.Engine.Rules
{
    /// <summary>
    /// Rules of shards that the card data decides.
    /// </summary>
    public static class ShardRules
    {
        /// <summary>Whether the shard with this card id may be attached to a creature.</summary>
        public static bool IsAttachable(string cardId)
            => BundledCards.Database.TryGet(cardId, out var card) && card is ShardDefinition { Attachable: true };
    }
}
