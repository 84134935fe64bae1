using System.Collections.Generic;
using System.Linq;

namespace Galsanix.Cards
{
    /// <summary>
    /// Every card of the game, by id.
    /// </summary>
    public sealed class CardDatabase
    {
        private readonly List<CardDefinition> _cards;
        private readonly Dictionary<string, CardDefinition> _byId;

        public CardDatabase(IEnumerable<CardDefinition> cards)
        {
            _cards = cards.ToList();
            _byId = _cards.ToDictionary(c => c.Id);
        }

        public IEnumerable<CardDefinition> All => _cards;
        public IEnumerable<DeckCardDefinition> DeckCards => _cards.OfType<DeckCardDefinition>();
        public IEnumerable<RuneMasterDefinition> RuneMasters => _cards.OfType<RuneMasterDefinition>();
        public int Count => _cards.Count;

        public bool TryGet(string id, out CardDefinition card)
        {
            card = null;
            return id != null && _byId.TryGetValue(id, out card);
        }

        /// <summary>The card with this id; throws for an unknown id.</summary>
        public CardDefinition Get(string id) => _byId[id];

        /// <summary>The high rune of a rune, or null where the rune has none.</summary>
        public HighRuneDefinition HighRuneOf(Rune rune)
            => _cards.OfType<HighRuneDefinition>().FirstOrDefault(h => h.Rune == rune);
    }
}
