/*
 * Builds the row visuals in code for two lists in the main window: cloud items and sync folders.
 * Each public template field calls a factory in the nested helper class. Each factory lays a row
 * out on a single-row grid and binds its texts to properties of the row's data item. Its buttons
 * take their commands from the enclosing window's data context and pass the row's item as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace Core.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// Both template arguments are ignored and a new row is built each time the template is
    /// applied. The item reaches the bindings through the row's inherited DataContext.
    /// </summary>
    public static readonly FuncDataTemplate<object> CloudItemTemplate = new((_, _) => RowTemplates.BuildCloudItemRow());

    public static readonly FuncDataTemplate<object> SyncFolderTemplate = new((_, _) => RowTemplates.BuildSyncFolderRow());

    private static class RowTemplates
    {
        private const string MutedBrushKey = "CoreTextMutedBrush";

        public static Control BuildCloudItemRow()
        {
            // The columns hold the type label, the details, the size and the action button. Only
            // the details column stretches, so a long name wraps instead of pushing the size and
            // button out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto"),
                Margin = new Thickness(0, 6, 0, 0)
            };

            var typeText = new TextBlock();
            grid.Children.Add(typeText);
            typeText.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            UseMutedForeground(typeText);

            var details = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            details.Children.Add(nameText);

            var modifiedText = new TextBlock();
            details.Children.Add(modifiedText);
            modifiedText.Bind(TextBlock.TextProperty, new Binding("ModifiedLabel"));
            UseMutedForeground(modifiedText);

            var sizeText = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(sizeText, 2);
            grid.Children.Add(sizeText);
            sizeText.Bind(TextBlock.TextProperty, new Binding("SizeLabel"));
            UseMutedForeground(sizeText);

            // The row's DataContext is the item, so the command has to be found on the window's
            // data context.
            var actionButton = CreateSecondaryButton(3, "DataContext.OpenCloudItemCommand");
            // The button text comes from the item, so each row can label its action differently.
            actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            grid.Children.Add(actionButton);

            return grid;
        }

        public static Control BuildSyncFolderRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto"),
                Margin = new Thickness(0, 6, 0, 0)
            };

            var details = new StackPanel
            {
                Spacing = 2
            };
            grid.Children.Add(details);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            // The title shows Path, and the wrapping status line sits beneath it in the same
            // stack.
            nameText.Bind(TextBlock.TextProperty, new Binding("Path"));
            details.Children.Add(nameText);

            var pathText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            details.Children.Add(pathText);
            pathText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            UseMutedForeground(pathText);

            // Both buttons send the folder item as their parameter, which lets one shared command
            // act on the right folder.
            var openButton = CreateSecondaryButton(1, "DataContext.OpenSyncFolderCommand");
            openButton.Content = "Ouvrir";
            grid.Children.Add(openButton);

            var removeButton = CreateSecondaryButton(2, "DataContext.RemoveSyncFolderCommand");
            removeButton.Content = "Retirer";
            grid.Children.Add(removeButton);

            return grid;
        }

        private static void UseMutedForeground(TextBlock textBlock)
        {
            // Binding to the resource observable, rather than looking the brush up once, resolves
            // it after the block joins a tree that holds the key. It also updates if that resource
            // changes.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(MutedBrushKey));
        }

        private static Button CreateSecondaryButton(int column, string commandPath)
        {
            var button = new Button
            {
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(button, column);
            button.Classes.Add("secondary");
            // FindAncestor walks up to the nearest Window, and the path then reads the command
            // from that window's DataContext.
            button.Bind(Button.CommandProperty, new Binding(commandPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // A binding with no path yields the row's own DataContext, which is the list item.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }
    }
}
