/*
 * A shell with a single content item, whose page is made from MainPage.
 */
namespace MetaMaxx;

public class AppShell : Shell
{
    public AppShell()
    {
        Items.Add(new ShellContent { ContentTemplate = new DataTemplate(typeof(MainPage)) });
    }
}
