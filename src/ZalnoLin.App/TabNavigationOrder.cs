/*
 * Names the two tab navigation orders: left to right, or most recently used.
 */
namespace ZalnoLin.App
{
    internal enum TabNavigationOrder
    {
        LeftToRight,
        MostRecentlyUsed
    }
}
