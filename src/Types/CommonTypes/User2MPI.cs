/*
 * Declares User2MPI, a class with no members, in CommonTypes.
 */
namespace CommonTypes
{
    public class User2MPI
    {
    }
}
