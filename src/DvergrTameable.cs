/*
 * The Dvergr's own tameable: the game's taming under a type of its own, so the mod's patches can
 * tell a Dvergr from any other tameable creature.
 */
namespace DvergrAllies
{
    public class DvergrTameable : Tameable
    {
    }
}
