using System;
using System.Collections.Generic;
using Galsanix.Cards.Loading;
using Galsanix.Cards.Localization;

namespace Galsanix.Cards
{
    /// <summary>
    /// The cards shipped with the game (embedded Cards/Data/cards.json and texts.json), read once.
    /// </summary>
    public static class BundledCards
    {
        private static readonly Lazy<CardDatabase> LoadedDatabase =
            new Lazy<CardDatabase>(() => CardLoader.LoadDatabase(CardLoader.ReadBundled("cards.json")));

        private static readonly Lazy<Dictionary<string, Dictionary<string, CardText>>> LoadedTexts =
            new Lazy<Dictionary<string, Dictionary<string, CardText>>>(() => CardLoader.LoadTexts(CardLoader.ReadBundled("texts.json")));

        public static CardDatabase Database => LoadedDatabase.Value;

        /// <summary>The card names and texts in a language ("de", "en"), German where it has none.</summary>
        public static CardTextCatalog Catalog(string language) => new CardTextCatalog(LoadedTexts.Value, language);
    }
}
