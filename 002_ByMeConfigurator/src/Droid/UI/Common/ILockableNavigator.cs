/*
 * A locker holds a settable reference to a navigator whose navigation can be locked or unlocked.
 */
namespace ByMeConfigurator.Droid.UI.Common
{
    public interface ILockableNavigator
    {
        bool NavigationLocked { get; set; }
    }

    public interface INavigationLocker
    {
        ILockableNavigator LockableNavigator { get; set; }
    }
}
