/*
 * Lets a page report a width and a height as whole numbers.
 */
namespace ClientShell
{
    public interface MainPage
    {
        int GetWidth();
        int GetHeight();
    }
}
