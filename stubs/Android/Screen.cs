// Stand-in for the phone's touch screen, not MetaMaxx's code: reads what the page shows and does
// the user's gestures on it, for the device program and the tests.
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace AndroidStandIn;

public sealed class Screen
{
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly Phone _phone;

    internal Screen(Phone phone)
    {
        _phone = phone;
    }

    public string Title => Read(page => page.FindByName<Label>("CurrentPathLabel").Text);

    public bool BackEnabled => Read(page => page.FindByName<Button>("BackButton").IsEnabled);

    /// <summary>The list's rows, each the text it shows.</summary>
    public IReadOnlyList<string> Rows => Read(page => Children(page).Select(RowText).ToList());

    /// <summary>The overlay's text while it is shown over the page, else null.</summary>
    public string? Overlay => Read(page => page.FindByName<View>("LoadingOverlay").IsVisible ? page.FindByName<Label>("LoadingTextLabel").Text : null);

    /// <summary>Taps list row <paramref name="row"/>, counted from 1.</summary>
    public void Tap(int row)
    {
        _phone.Run(() =>
        {
            var view = Children(CurrentPage).ElementAt(row - 1);
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
            {
                SendTapped.Invoke(tap, [view, null]);
            }
        });
    }

    public void Click(string button) => _phone.Run(() => ((IButton)CurrentPage.FindByName<Button>(button)).Clicked());

    public void Type(string text) => _phone.Run(() => CurrentPage.FindByName<Entry>("SearchEntry").Text = text);

    public override string ToString()
    {
        var text = new StringBuilder($"== {Title} == Back: {(BackEnabled ? "on" : "off")}\n");
        var rows = Rows;
        for (int i = 0; i < rows.Count; i++)
        {
            // The bars show where each row's text ends, trailing spaces included.
            text.Append($"{i + 1,3} |{rows[i]}|\n");
        }
        return Overlay is { } overlay ? text.Append($"[{overlay}]\n").ToString() : text.ToString();
    }

    private static Page CurrentPage => Shell.Current?.CurrentPage ?? Application.Current!.Windows[0].Page!;

    private static IEnumerable<View> Children(Page page) => page.FindByName<Layout>("ItemListLayout").Children.OfType<View>();

    private static string RowText(View row) => row is Border { Content: Label label } ? label.Text : ((Label)row).Text;

    private T Read<T>(Func<Page, T> look) => _phone.UiThread.Invoke(() => look(CurrentPage));
}
