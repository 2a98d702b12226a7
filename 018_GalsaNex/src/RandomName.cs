/*
 * Generates a readable label of the form adjective-animal-place-noun, such as
 * brave-otter-harbor-lantern, by picking one entry at random from each of four fixed word lists.
 */
using System;

namespace GalsaNex
{
    public static class RandomName
    {
        /// <summary>
        /// Each list holds 30 words, giving 30^4 = 810,000 combinations. Names are not checked for
        /// uniqueness, so repeats can occur.
        /// </summary>
        private static readonly string[] Adjectives = { "brave", "calm", "clever", "cozy", "eager", "fancy", "gentle", "happy", "jolly", "keen", "lively", "merry", "nimble", "polite", "quiet", "rapid", "shiny", "sturdy", "sunny", "swift", "tidy", "warm", "wise", "witty", "bold", "bright", "crisp", "fresh", "mellow", "snug" };
        private static readonly string[] Animals = { "otter", "giraffe", "octopus", "panda", "falcon", "heron", "lynx", "marmot", "narwhal", "ocelot", "puffin", "quokka", "raccoon", "salmon", "tapir", "urchin", "viper", "walrus", "yak", "zebra", "badger", "cobra", "dingo", "egret", "ferret", "gecko", "ibis", "jackal", "koala", "lemur" };
        private static readonly string[] Places = { "house", "canyon", "harbor", "meadow", "summit", "lagoon", "orchard", "plateau", "ridge", "valley", "grove", "cove", "delta", "fjord", "glade", "knoll", "mesa", "oasis", "prairie", "quay", "reef", "steppe", "tundra", "atoll", "bay", "dune", "isle", "marsh", "vale", "wharf" };
        private static readonly string[] Nouns = { "lantern", "anchor", "compass", "beacon", "kettle", "ladder", "mirror", "paddle", "quill", "rocket", "satchel", "thimble", "umbrella", "violin", "whistle", "anvil", "basket", "candle", "drum", "ember", "feather", "goblet", "hammer", "ink", "kite", "lens", "marble", "needle", "orb", "prism" };

        public static string Generate()
        {
            // Random.Shared can be used from several threads at once, so no instance is created
            // per call.
            var r = Random.Shared;
            return $"{Adjectives[r.Next(Adjectives.Length)]}-{Animals[r.Next(Animals.Length)]}-{Places[r.Next(Places.Length)]}-{Nouns[r.Next(Nouns.Length)]}";
        }
    }
}
