/*
 * Host-facing page contract: busy state and a shown notification.
 */
namespace MiroRia
{
    public interface IPage
    {
        bool IsBusy { get; }
        void OnShown();
    }
}
