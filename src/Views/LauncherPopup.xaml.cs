/*
 * Builds a window that lists launcher items as buttons and, for menus, as expandable sections,
 * then pins itself to the bottom right of the work area. The constructor stores the controller's
 * callbacks and fills ItemsPanel by calling AddSection three times, so section order is fixed.
 * CreateItemControl calls itself for each menu's children, and every button click or context menu
 * command only invokes one of the stored callbacks. ShowNearTaskbar is the entry point for
 * display, and each later size change repeats the placement.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TaskbarLauncher.Models;

namespace TaskbarLauncher.Views;

/// <summary>
/// The launcher: pinned items from anywhere in the tree, then the config's items with each menu as
/// an expandable section, then the recent items. Disabled items are left out, and so is everything
/// under a disabled menu. Every action is handed back to the controller's callbacks.
/// </summary>
public partial class LauncherPopup : Window
{
    /// <summary>
    /// Each callback receives the item that was clicked or whose context menu was used.
    /// </summary>
    private readonly Action<LauncherItem> launchItem;
    private readonly Action<LauncherItem> openAllItems;
    private readonly Action showSettings;
    private readonly Action<LauncherItem> editItem;
    private readonly Action<LauncherItem> openContainingFolder;

    public LauncherPopup(
        LauncherConfig config,
        Action<LauncherItem> launchItem,
        Action<LauncherItem> openAllItems,
        Action showSettings,
        Action<LauncherItem> editItem,
        Action<LauncherItem> openContainingFolder)
    {
        InitializeComponent();
        this.launchItem = launchItem;
        this.openAllItems = openAllItems;
        this.showSettings = showSettings;
        this.editItem = editItem;
        this.openContainingFolder = openContainingFolder;

        // An item marked favorite is also drawn again at its place in the tree, so it appears
        // twice.
        var pinned = new List<LauncherItem>();
        CollectPinned(config.Items, pinned);
        AddSection("Pinned", pinned);
        AddSection(null, config.Items);
        AddSection("Recent", config.RecentItems);
    }

    /// <summary>
    /// Show comes first because ActualWidth and ActualHeight are only measured once the window is
    /// shown. Activate comes last so the popup takes keyboard focus.
    /// </summary>
    public void ShowNearTaskbar()
    {
        Show();
        PlaceAboveTaskbar();
        Activate();
    }

    private static void CollectPinned(IEnumerable<LauncherItem> items, List<LauncherItem> pinned)
    {
        // The traversal is depth first with a parent before its children, so a favorite menu A
        // holding a favorite B gives [A, B]. Disabled items are not descended into, which hides
        // favorites under them.
        foreach (var item in items.Where(item => !item.IsDisabled))
        {
            if (item.IsFavorite)
            {
                pinned.Add(item);
            }

            CollectPinned(item.Children, pinned);
        }
    }

    private void AddSection(string? heading, IEnumerable<LauncherItem> items)
    {
        // Only this level is filtered here. Disabled children of menus are dropped in
        // CreateItemControl.
        var shown = items.Where(item => !item.IsDisabled).ToList();
        // An empty section adds nothing, not even its heading.
        if (shown.Count == 0)
        {
            return;
        }

        if (heading is not null)
        {
            var label = new TextBlock { Text = heading, Margin = new Thickness(6, 6, 0, 2) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
            ItemsPanel.Children.Add(label);
        }

        foreach (var item in shown)
        {
            ItemsPanel.Children.Add(CreateItemControl(item));
        }
    }

    private FrameworkElement CreateItemControl(LauncherItem item)
    {
        // Drawn by the settings window's preview, so the preview shows what the launcher shows.
        var content = MainWindow.CreatePreviewControl(item, item.DisplayMode);

        // A nested menu becomes an Expander inside its parent's panel, indented 16 more per level.
        if (item.Type == LauncherItemType.Menu)
        {
            var children = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
            foreach (var child in item.Children.Where(child => !child.IsDisabled))
            {
                children.Children.Add(CreateItemControl(child));
            }

            var section = new Expander
            {
                Header = content,
                Content = children,
                ContextMenu = new ContextMenu
                {
                    Items =
                    {
                        CreateCommand("Open All", () => openAllItems(item)),
                        CreateCommand("Edit", () => editItem(item))
                    }
                }
            };
            // SetResourceReference keeps the brush following later changes to that resource.
            section.SetResourceReference(ForegroundProperty, "AppTextBrush");
            return section;
        }

        var button = new Button
        {
            Content = content,
            ToolTip = item.Title,
            Style = (Style)FindResource("ItemButtonStyle"),
            ContextMenu = new ContextMenu
            {
                Items =
                {
                    CreateCommand("Open", () => launchItem(item)),
                    CreateCommand("Open Containing Folder", () => openContainingFolder(item), MainWindow.CanOpenContainingFolder(item)),
                    CreateCommand("Edit", () => editItem(item))
                }
            }
        };
        // A left click does the same thing as the Open command.
        button.Click += (_, _) => launchItem(item);
        return button;
    }

    private static MenuItem CreateCommand(string header, Action run, bool isEnabled = true)
    {
        var command = new MenuItem { Header = header, IsEnabled = isEnabled };
        command.Click += (_, _) => run();
        return command;
    }

    /// <summary>
    /// The work area leaves the taskbar out, so its bottom right corner is beside the taskbar.
    /// </summary>
    private void PlaceAboveTaskbar()
    {
        var workArea = SystemParameters.WorkArea;
        // With a work area right edge of 1920 and a width of 300, Left becomes 1620.
        Left = workArea.Right - ActualWidth;
        Top = workArea.Bottom - ActualHeight;
    }

    /// <summary>
    /// Opening or closing a section changes the height; the popup keeps to the corner.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceAboveTaskbar();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the popup rather than hiding it, so it must be constructed again to show
        // again.
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => showSettings();
}
