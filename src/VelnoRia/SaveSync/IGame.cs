/*
 * Declares a contract pairing a start action with a read-only running flag.
 */
namespace VelnoRia.SaveSync
{
    public interface IGame
    {
        void Launch();
        bool Running { get; }
    }
}
