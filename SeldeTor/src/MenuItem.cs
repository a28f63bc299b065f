/*
 * A menu entry holding a title key, an icon name and a destination, each copied unchanged from the
 * constructor's three arguments.
 */
namespace SeldeTor
{
    public class MenuItem
    {
        public string TitleKey { get; set; }
        public string IconName { get; set; }
        public string Destination { get; set; }

        public MenuItem(string pTitle, string pIconName, string pDestination)
        {
            TitleKey = pTitle;
            IconName = pIconName;
            Destination = pDestination;
        }
    }
}
