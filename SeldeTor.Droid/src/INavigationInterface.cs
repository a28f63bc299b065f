/*
 * Contract for an object that can open the menu on request.
 */
namespace SeldeTor.Droid
{
    public interface INavigationInterface
    {
        void OpenMenu();
    }
}
