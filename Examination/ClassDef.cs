namespace Examination
{
    public class ClassDef
    {
        public string Id { get; set; } = string.Empty;

        // RASONIA or MENLO. Drives the section each class lands under and which
        // team may pick it.
        public string Faction { get; set; } = "MENLO";

        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public string? Avatar { get; set; }
        // Guns equipped when the class is applied.
        public string? Primary { get; set; }
        public string? Secondary { get; set; }
        /// <summary>
        /// Defaults to "back"; the tooltip names it beside the primary.
        /// </summary>
        public string PrimaryHolster { get; set; } = "back";
        public string? Item1 { get; set; }
        public string? Item2 { get; set; }

        public string? RankRequired { get; set; }

        // Nametag suffix shown above the head.
        public string? Tag { get; set; }
        public string? TagColor { get; set; }

        /// <summary>
        /// Defaults to "standard" when ranks.json or classes.json leaves it out.
        /// </summary>
        public string Tier { get; set; } = "standard";
    }
}
