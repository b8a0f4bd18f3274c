/*
 * Hands the owning Item to the base peer's constructor and keeps it for the peer's own members.
 */
namespace Galsaria.Shell;

internal sealed partial class TrayMenu
{
    private sealed partial class Item
    {
        private sealed partial class ItemPeer
        {
            public ItemPeer(Item owner)
                : base(owner)
            {
                _owner = owner;
            }
        }
    }
}
