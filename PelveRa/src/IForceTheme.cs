/*
 * Abstracts turning a forced dark theme on or off with a boolean.
 */
namespace PelveRa
{
    public interface IForceTheme
    {
        void ForceDark(bool force);
    }
}
