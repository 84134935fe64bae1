using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Galsanix.Cards.Localization;

namespace Galsanix.Cards.Loading
{
    /// <summary>
    /// Builds the card database and the card texts from their JSON.
    /// </summary>
    public static class CardLoader
    {
        /// <summary>One entry of cards.json; which fields count depends on the kind.</summary>
        private sealed class CardEntry
        {
            public string Id { get; set; }
            public string Kind { get; set; }
            public Rune Rune { get; set; }
            public Rune SecondRune { get; set; }
            public int ManaCost { get; set; }
            public int Attack { get; set; }
            public int Health { get; set; }
            public bool Legendary { get; set; }
            public bool Attachable { get; set; }
            public int Gu { get; set; }
            public int Ardai { get; set; }
            public int Vae { get; set; }
        }

        /// <summary>The text of an embedded data file, found by its name under Cards/Data.</summary>
        public static string ReadBundled(string fileName)
        {
            var assembly = typeof(CardLoader).Assembly;
            var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(".Cards.Data." + fileName));
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
            return reader.ReadToEnd();
        }

        /// <summary>
        /// The database from cards.json: <c>{"cards": [{"id", "kind", "rune", …}]}</c>, kind one of
        /// creature, spell, shard, master (with secondRune), highRune.
        /// </summary>
        public static CardDatabase LoadDatabase(string json)
        {
            var entries = JsonConvert.DeserializeObject<Dictionary<string, List<CardEntry>>>(json)["cards"];
            return new CardDatabase(entries.Select(ToCard));
        }

        /// <summary>The texts from texts.json: language → card id → name and text.</summary>
        public static Dictionary<string, Dictionary<string, CardText>> LoadTexts(string json)
            => JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, CardText>>>(json);

        private static CardDefinition ToCard(CardEntry e) => e.Kind switch
        {
            "creature" => new CreatureDefinition(e.Id, e.Rune, e.ManaCost, e.Attack, e.Health, e.Legendary),
            "spell" => new SpellDefinition(e.Id, e.Rune, new SpellInvocation(e.Gu), new SpellInvocation(e.Ardai), new SpellInvocation(e.Vae)),
            "shard" => new ShardDefinition(e.Id, e.Rune, e.ManaCost, e.Attachable),
            "master" => new RuneMasterDefinition(e.Id, e.Rune, e.SecondRune),
            "highRune" => new HighRuneDefinition(e.Id, e.Rune),
            _ => throw new InvalidDataException($"Card '{e.Id}' has the unknown kind '{e.Kind}'."),
        };
    }
}
