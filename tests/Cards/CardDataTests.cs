/*
 * Checks card rules and localized card texts against the bundled database: which shards
 * ShardRules.IsAttachable accepts, and how CardTextCatalog falls back across languages.
 */
using System.Collections.Generic;
using Galsanix.Cards;
using Galsanix.Cards.Localization;
using Galsanix.Engine.Rules;
using Xunit;

namespace Galsanix.Tests.Cards
{
    public class CardDataTests
    {
        private static readonly CardDatabase Db = BundledCards.Database;

        [Fact]
        public void OnlyShardsMarkedAttachableCanBeAttached()
        {
            Assert.True(ShardRules.IsAttachable("feuersplitter"));
            Assert.False(ShardRules.IsAttachable("aethersplitter"));
            Assert.False(ShardRules.IsAttachable("glutwolf"));
            // An unknown id gives false rather than an error.
            Assert.False(ShardRules.IsAttachable("gibt-es-nicht"));
        }

        [Fact]
        public void CatalogGivesTheLanguageThenGermanThenTheId()
        {
            var de = BundledCards.Catalog("de");
            var en = BundledCards.Catalog("en");
            // Every card has an English name and a German text that differ from its id.
            Assert.All(Db.All, c => Assert.NotEqual(c.Id, en.NameOf(c)));
            Assert.All(Db.All, c => Assert.NotEqual(c.Id, de.TextOf(c)));
            Assert.Equal("Glutwolf", de.NameOf(Db.Get("glutwolf")));
            Assert.Equal("Ember Wolf", en.NameOf(Db.Get("glutwolf")));
            // A language without texts falls back to German.
            Assert.Equal("Glutwolf", BundledCards.Catalog("fr").NameOf(Db.Get("glutwolf")));

            var texts = new Dictionary<string, Dictionary<string, CardText>>
            {
                ["de"] = new Dictionary<string, CardText> { ["glutwolf"] = new CardText { Name = "Glutwolf", Text = "Asche." } },
                ["en"] = new Dictionary<string, CardText>(),
            };
            // English is preferred but empty, so the text comes from German, and a card absent
            // from every language gets its id as its name.
            var partial = new CardTextCatalog(texts, "en");
            Assert.Equal("Asche.", partial.TextOf(Db.Get("glutwolf")));
            Assert.Equal("felsgolem", partial.NameOf(Db.Get("felsgolem")));
        }
    }
}
