namespace GalsaNex
{
    /// <summary>
    /// A <see cref="FileContainer"/> whose body is written back <b>verbatim</b>
    /// rather than re-serialised from a <see cref="Foamonary"/> tree.
    ///
    /// Used for user-declared function objects whose body may contain constructs that
    /// re-serialisation would change, such as a coded function object's <c>#{ ... #}</c> block,
    /// <c>#include</c>, <c>#calc</c> or <c>#codeStream</c>. The GalreDor header is still written.
    /// </summary>
    public sealed class RawDictContainer : FileContainer
    {
        /// <summary>The exact text to write.</summary>
        public string RawContent { get; set; } = string.Empty;

        /// <summary>
        /// Parameterless constructor leaves RawContent empty and sets no address.
        /// </summary>
        public RawDictContainer() { }

        public RawDictContainer(Address address, string rawContent)
            : base("RawDictContainer", address)
        {
            RawContent = rawContent ?? string.Empty;
            // An empty tree is attached so code that walks Foamonary finds a dictionary rather
            // than null; the text written comes from RawContent.
            Foamonary = new Foamonary();
        }

        protected override bool WriteGalreDorHeader => true;

        public override string GetRawContent() => RawContent;

        /// <summary>
        /// The copy shares the same RawContent string; strings are immutable, so the two cannot
        /// affect each other.
        /// </summary>
        public override FileContainer Copy() => new RawDictContainer(Address, RawContent);
    }
}
