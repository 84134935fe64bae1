using System.Collections.Generic;
using System.Linq;

namespace Galsanix.Engine.Decks
{
    /// <summary>
    /// A deck as the rules see it: its name, its rune master and its cards, one id per copy.
    /// </summary>
    public sealed class DeckList
    {
        public DeckList(string name, string masterId, IEnumerable<string> cardIds)
        {
            Name = name;
            MasterId = masterId;
            CardIds = (cardIds ?? Enumerable.Empty<string>()).ToList();
        }

        public string Name { get; }
        public string MasterId { get; }
        public IReadOnlyList<string> CardIds { get; }
    }
}
