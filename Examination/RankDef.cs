/*
 * Plain settable data for one rank; Id and NameTag default to empty, Sidearm may stay null.
 */
namespace Examination
{
    // One display rank from ranks.json.
    public class RankDef
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to zero when unset.
        /// </summary>
        public int Badges { get; set; }
        public string NameTag { get; set; } = string.Empty;
        public string? Sidearm { get; set; }
    }
}
