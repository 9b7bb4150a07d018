/*
 * Builds the two list item templates in code. EntryTemplate stacks a semibold title, a wrapping
 * message, and muted detail and time lines. LineTemplate puts a muted time 48 wide beside a
 * wrapping message. Both ignore the item passed in and bind by property name to the data context,
 * so any item with Title, Message, Detail and Time properties fills them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Core.Desktop.Views;

public partial class MainWindow
{
    private const string MutedBrushKey = "CoreTextMutedBrush";

    public static readonly FuncDataTemplate<object> EntryTemplate = new((_, _) => BuildEntryItem());

    internal static readonly FuncDataTemplate<object> LineTemplate = new((_, _) => BuildLineItem());

    private static Control BuildEntryItem()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 0)
        };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        panel.Children.Add(message);

        panel.Children.Add(CreateMutedText("Detail"));
        panel.Children.Add(CreateMutedText("Time"));

        return panel;
    }

    private static Control BuildLineItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 4, 0, 0)
        };

        var label = CreateMutedText("Time");
        label.Width = 48;
        panel.Children.Add(label);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("Message"));
        panel.Children.Add(text);

        return panel;
    }

    private static TextBlock CreateMutedText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // The foreground follows the resource through an observable, so the brush resolves once
        // the text is in a tree that defines the key, and it changes if the resource changes.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(MutedBrushKey));
        return text;
    }
}
