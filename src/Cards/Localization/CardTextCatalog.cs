using System.Collections.Generic;

namespace Galsanix.Cards.Localization
{
    /// <summary>
    /// A card's name and rules text in one language.
    /// </summary>
    public sealed class CardText
    {
        public string Name;
        public string Text;
    }

    /// <summary>
    /// Card names and texts in one language: that language's text, else the German one, else the
    /// card's id.
    /// </summary>
    public sealed class CardTextCatalog
    {
        private const string Fallback = "de";
        private readonly Dictionary<string, Dictionary<string, CardText>> _texts;
        private readonly string _language;

        public CardTextCatalog(Dictionary<string, Dictionary<string, CardText>> texts, string language)
        {
            _texts = texts;
            _language = language;
        }

        public string NameOf(CardDefinition card) => Find(_language, card, t => t.Name) ?? Find(Fallback, card, t => t.Name) ?? card.Id;

        public string TextOf(CardDefinition card) => Find(_language, card, t => t.Text) ?? Find(Fallback, card, t => t.Text) ?? card.Id;

        private string Find(string language, CardDefinition card, System.Func<CardText, string> part)
        {
            if (language != null && _texts.TryGetValue(language, out var table)
                && table.TryGetValue(card.Id, out var text) && !string.IsNullOrEmpty(part(text)))
            {
                return part(text);
            }
            return null;
        }
    }
}
