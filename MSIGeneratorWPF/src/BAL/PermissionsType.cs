/*
 * Declares PermissionsType, whose only value, Secedit, is explicitly numbered zero.
 */
namespace MSIGeneratorWPF.BAL
{
    public enum PermissionsType
    {
        Secedit = 0,
    }
}
