// Stand-in till: its dialogs on the console. Each prints its title and choices and reads one line; an
// empty line (or the end of the input) cancels, and a line starting with ';' is a swiped card whose
// track 2 follows.
using System.Globalization;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace FrontHost;

class ConsoleView(TextReader input, TextWriter output) : IViewManager
{
    private string Ask(string title)
    {
        output.WriteLine($"? {title}");
        var line = input.ReadLine();
        return string.IsNullOrEmpty(line) ? null : line;
    }

    public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider, int maxLength = int.MaxValue, bool isMultiline = false, bool capitalize = false, bool enableBarcode = false)
    {
        var line = Ask(title);
        if (line == null)
        {
            return null;
        }
        return line.StartsWith(';') ? new CardInputDialogResult(line[1..]) : new StringInputDialogResult(line);
    }

    public string ShowKeyboard(string title, string initialText, bool isMultiline) => Ask(title);

    public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type) =>
        decimal.TryParse(Ask(title), CultureInfo.InvariantCulture, out var number) ? new NumberInputDialogResult(number) : null;

    public bool ShowYesNoPopup(string title, string message) => Ask($"{title} {message} (y/n)") == "y";

    public void ShowErrorPopup(string message) => output.WriteLine($"error: {message}");

    public void ShowOkPopup(string title, string message) => output.WriteLine($"ok: {title}: {message}");

    public int ShowChooserPopup(string title, string[] items)
    {
        var choices = string.Concat(items.Select((a, i) => $"\n  {i + 1}. {a}"));
        return int.TryParse(Ask(title + choices), out var number) && number >= 1 && number <= items.Length ? number - 1 : -1;
    }
}
