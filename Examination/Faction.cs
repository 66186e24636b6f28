/*
 * Declares the team identities an entity can belong to, including no team.
 */
namespace Examination;

public enum Faction
{
    None,
    Rasonia,
    Menlo,
}
