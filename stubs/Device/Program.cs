// The start, a stand-in for the phone and its user, not MetaMaxx's code: boots the app on the
// phone stand-in in a device folder, then takes one gesture a line and prints the screen after it.
using AndroidStandIn;
using MetaMaxx;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "device");
using var phone = new Phone(folder, Console.WriteLine);
const string Usage = "commands: screen, tap N, back, search [TEXT], import [PATH], view URI";
Console.WriteLine($"Device folder {folder}; {Usage}");
phone.Start<MainApplication, MainActivity>();
Console.Write(phone.Screen);
while (Console.ReadLine() is { } line)
{
    var command = line.Trim().Split(' ', 2);
    var argument = command.Length > 1 ? command[1].Trim() : "";
    switch (command[0])
    {
        case "screen":
            break;
        case "tap" when int.TryParse(argument, out var row):
            phone.Screen.Tap(row);
            break;
        case "back":
            phone.Screen.Click("BackButton");
            break;
        case "search":
            phone.Screen.Type(argument);
            phone.Screen.Click("SearchButton");
            break;
        case "import":
            // With no path the user cancels the picker.
            phone.PickedFile = argument == "" ? null : Path.GetFullPath(argument);
            phone.Screen.Click("RefreshByFileButton");
            break;
        case "view":
            phone.View(argument);
            break;
        default:
            Console.WriteLine(Usage);
            continue;
    }
    Console.Write(phone.Screen);
}
