using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZalnoLin.App
{
    /// <summary>
    /// An unassigned or default value of this type means LeftToRight.
    /// </summary>
    internal enum TabNavigationOrder
    {
        LeftToRight,
        MostRecentlyUsed
    }
}
