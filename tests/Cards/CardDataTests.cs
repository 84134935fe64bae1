using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galsanix.Cards;
using Galsanix.Cards.Loading;
using Galsanix.Cards.Localization;
using Galsanix.Engine.Rules;
using Xunit;

namespace Galsanix.Tests.Cards
{
    public class CardDataTests
    {
        private static readonly CardDatabase Db = BundledCards.Database;

        [Fact]
        public void BundledDataHoldsMastersHighRunesAndEveryKindInEveryRune()
        {
            var masters = Db.RuneMasters.ToList();
            Assert.Equal(11, masters.Count);
            Assert.All(masters, m => Assert.NotEqual(m.FirstRune, m.SecondRune));
            Assert.Equal(RuneNames.All.OrderBy(r => r), masters.SelectMany(m => new[] { m.FirstRune, m.SecondRune }).Distinct().OrderBy(r => r));
            foreach (var rune in RuneNames.All.Append(Rune.Neutral))
            {
                var cards = Db.DeckCards.Where(c => c.Rune == rune).ToList();
                Assert.Contains(cards, c => c is CreatureDefinition);
                Assert.Contains(cards, c => c is SpellDefinition);
                Assert.Contains(cards, c => c is ShardDefinition);
            }
            Assert.Contains(Db.DeckCards, c => c is CreatureDefinition { Legendary: true });
            Assert.Equal(Db.All.Count(), Db.Count);
        }

        [Fact]
        public void LookupsGiveNothingForUnknownIdsAndTheHighRuneOfEachRune()
        {
            Assert.False(Db.TryGet("gibt-es-nicht", out var none));
            Assert.Null(none);
            Assert.False(Db.TryGet(null, out _));
            Assert.True(Db.TryGet("feuerstoss", out var spell));
            Assert.Equal(5, ((SpellDefinition)spell)[InvocationForm.Vae].ManaCost);
            foreach (var rune in RuneNames.All)
            {
                Assert.Equal(rune, Db.HighRuneOf(rune).Rune);
            }
            Assert.Null(Db.HighRuneOf(Rune.Neutral));
        }

        [Fact]
        public void OnlyShardsMarkedAttachableCanBeAttached()
        {
            Assert.True(ShardRules.IsAttachable("feuersplitter"));
            Assert.False(ShardRules.IsAttachable("aethersplitter"));
            Assert.False(ShardRules.IsAttachable("glutwolf"));
            Assert.False(ShardRules.IsAttachable("gibt-es-nicht"));
        }

        [Fact]
        public void LoaderRefusesAnUnknownKind()
        {
            Assert.Throws<InvalidDataException>(() => CardLoader.LoadDatabase("{\"cards\":[{\"id\":\"x\",\"kind\":\"artifact\"}]}"));
        }

        [Fact]
        public void CatalogGivesTheLanguageThenGermanThenTheId()
        {
            var de = BundledCards.Catalog("de");
            var en = BundledCards.Catalog("en");
            Assert.All(Db.All, c => Assert.NotEqual(c.Id, en.NameOf(c)));
            Assert.All(Db.All, c => Assert.NotEqual(c.Id, de.TextOf(c)));
            Assert.Equal("Glutwolf", de.NameOf(Db.Get("glutwolf")));
            Assert.Equal("Ember Wolf", en.NameOf(Db.Get("glutwolf")));
            Assert.Equal("Glutwolf", BundledCards.Catalog("fr").NameOf(Db.Get("glutwolf")));

            var texts = new Dictionary<string, Dictionary<string, CardText>>
            {
                ["de"] = new Dictionary<string, CardText> { ["glutwolf"] = new CardText { Name = "Glutwolf", Text = "Asche." } },
                ["en"] = new Dictionary<string, CardText>(),
            };
            var partial = new CardTextCatalog(texts, "en");
            Assert.Equal("Asche.", partial.TextOf(Db.Get("glutwolf")));
            Assert.Equal("felsgolem", partial.NameOf(Db.Get("felsgolem")));
        }
    }
}
