/*
 * Builds a random label by picking one word from each of four fixed lists and joining them with
 * hyphens, in adjective, animal, place, noun order. Each pick is independent and no state is kept
 * between calls, so the same name can come back.
 */
using System;

namespace Outdoor;

/// <summary>
/// Generates kebab-case `adjective-animal-place-noun` names, drawn from a fixed wordlist.
/// </summary>
public static class RandomName
{
    // Wordlists kept deliberately short. The names are just human-friendly labels.
    private static readonly string[] Adjectives = [
        "brave", "calm", "clever", "cozy", "eager", "fancy", "gentle", "happy",
        "jolly", "keen", "lively", "merry", "nimble", "polite", "quiet", "rapid",
        "shiny", "sturdy", "sunny", "swift", "tidy", "warm", "wise", "witty",
        "bold", "bright", "crisp", "fresh", "mellow", "snug"
    ];

    /// <summary>
    /// Like the other lists, this holds 30 entries, so the four lists together allow 30 × 30 × 30 ×
    /// 30 = 810,000 distinct names.
    /// </summary>
    private static readonly string[] Animals = [
        "otter", "giraffe", "octopus", "panda", "falcon", "heron", "lynx", "marmot",
        "narwhal", "ocelot", "puffin", "quokka", "raccoon", "salmon", "tapir", "urchin",
        "viper", "walrus", "yak", "zebra", "badger", "cobra", "dingo", "egret",
        "ferret", "gecko", "ibis", "jackal", "koala", "lemur"
    ];

    private static readonly string[] Places = [
        "house", "canyon", "harbor", "meadow", "summit", "lagoon", "orchard", "plateau",
        "ridge", "valley", "grove", "cove", "delta", "fjord", "glade", "knoll",
        "mesa", "oasis", "prairie", "quay", "reef", "steppe", "tundra", "atoll",
        "bay", "dune", "isle", "marsh", "vale", "wharf"
    ];

    private static readonly string[] Nouns = [
        "lantern", "anchor", "compass", "beacon", "kettle", "ladder", "mirror", "paddle",
        "quill", "rocket", "satchel", "thimble", "umbrella", "violin", "whistle", "anvil",
        "basket", "candle", "drum", "ember", "feather", "goblet", "hammer", "ink",
        "kite", "lens", "marble", "needle", "orb", "prism"
    ];

    public static string Generate()
    {
        // Random.Shared can be used from several threads at once, so concurrent callers need no
        // lock.
        var rng = Random.Shared;
        // Next(Length) returns 0 through Length − 1, so each index stays in bounds; with 30
        // entries the largest index is 29.
        return $"{Adjectives[rng.Next(Adjectives.Length)]}-"
             + $"{Animals[rng.Next(Animals.Length)]}-"
             + $"{Places[rng.Next(Places.Length)]}-"
             + $"{Nouns[rng.Next(Nouns.Length)]}";
    }
}
