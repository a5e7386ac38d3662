/*
 * Drives the settings window that edits the launcher item tree held in LauncherController.Config.
 * The TreeView is rebuilt from the config after each structural change, and each node is tagged
 * with its LauncherItem. The edit fields load from the selected item, and ApplyCurrentItem writes
 * them back before selection switches, tree edits and saves, so pending field edits reach the
 * model. Tree edits, drag and drop, imports and toggles change only the in-memory config. Save
 * applies the fields, writes the file through ConfigService and reloads the controller, and
 * selectedPath, an index path from the root, lets the view reselect the same item afterwards.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using TaskbarLauncher.Models;
using TaskbarLauncher.Services;

namespace TaskbarLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shell URL clipboard format names, checked in drag data as the last source of dropped text;
    /// GetDroppedText decodes the W variant as UTF-16 and the other as UTF-8.
    /// </summary>
    private const string BrowserUrlFormatW = "UniformResourceLocatorW";
    private const string BrowserUrlFormatAscii = "UniformResourceLocator";

    /// <summary>
    /// Null only when the parameterless constructor is used; handlers that need the config check it
    /// first and return early.
    /// </summary>
    private readonly LauncherController? controller;
    /// <summary>
    /// The LauncherItem whose values the edit fields show. It is the object taken from the tree
    /// node's Tag, which is the instance inside Config.Items, so ApplyCurrentItem writes straight
    /// into the tree.
    /// </summary>
    private LauncherItem? selectedItem;
    /// <summary>
    /// Raised while fields are filled from code, so the change handlers neither write half-loaded
    /// values back nor clear fields when the type box changes.
    /// </summary>
    private bool isLoadingSelection;
    /// <summary>
    /// Suppresses StartWithWindowsBox_Changed while the checkbox is set from the current startup
    /// state, so reading the state does not also write it.
    /// </summary>
    private bool isLoadingStartupState;
    /// <summary>
    /// Index path from the root to the selected item, e.g. [2, 0] for the first child of the third
    /// root item; used to find the item again by position after the config is reloaded.
    /// </summary>
    private List<int>? selectedPath;
    /// <summary>
    /// The icon path that counts as automatic, one copied from the target. While IconPathBox still
    /// holds this value, changing the target moves the icon path along; null means the icon path
    /// was picked by hand or none is tracked.
    /// </summary>
    private string? loadedAutoIconPath;
    /// <summary>
    /// Captured while the left button is up; a drag starts only after the pointer moves past the
    /// system drag distance from this point.
    /// </summary>
    private Point dragStartPoint;

    /// <summary>
    /// Leaves controller null, so the combo boxes stay empty and RefreshView and most handlers
    /// return without doing anything.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The combo sources are filled before RefreshView so its SelectedItem assignments find
    /// matching enum values.
    /// </summary>
    public MainWindow(LauncherController controller)
    {
        InitializeComponent();
        this.controller = controller;
        DisplayModeBox.ItemsSource = Enum.GetValues<LauncherDisplayMode>();
        ItemDisplayModeBox.ItemsSource = Enum.GetValues<LauncherDisplayMode>();
        ThemeSchemeBox.ItemsSource = Enum.GetValues<LauncherThemeScheme>();
        TypeBox.ItemsSource = Enum.GetValues<LauncherItemType>();
        VersionText.Text = $"Version {AppInfo.Version}  Build {AppInfo.Build}";
        RefreshView();
    }

    /// <summary>
    /// Rebuilds the tree with item selected and its fields loaded, then shows and activates the
    /// window; if item is not in the config, RefreshView clears the fields instead.
    /// </summary>
    public void SelectItemForEdit(LauncherItem item)
    {
        if (controller is null)
        {
            return;
        }

        RefreshView(item);
        Show();
        Activate();
    }

    /// <summary>
    /// Rebuilds every node from Config.Items, reloads the global settings and the startup checkbox,
    /// then tries to select itemToSelect. The fields load from that item only if it was found in
    /// the new tree; otherwise, or with no item given, the fields are cleared and the selection is
    /// dropped.
    /// </summary>
    private void RefreshView(LauncherItem? itemToSelect = null)
    {
        if (controller is null)
        {
            return;
        }

        ItemsTree.Items.Clear();
        foreach (var item in controller.Config.Items)
        {
            ItemsTree.Items.Add(CreateTreeItem(item));
        }

        HotkeyBox.Text = controller.Config.Hotkey;
        DisplayModeBox.SelectedItem = controller.Config.DisplayMode;
        ThemeSchemeBox.SelectedItem = controller.Config.ThemeScheme;
        LoadStartupState();
        StatusText.Text = "Config file: config.json beside TaskbarLauncher.exe";

        // SelectTreeItem matches by reference against node tags, so itemToSelect must be the same
        // object that sits in Config.Items, not a copy.
        if (itemToSelect is not null && SelectTreeItem(itemToSelect))
        {
            selectedItem = itemToSelect;
            selectedPath = FindItemPath(itemToSelect);
            LoadItemFields(itemToSelect);
            return;
        }

        ClearItemFields();
    }

    /// <summary>
    /// Builds the node for one item and, recursively, for its children. The five context menu
    /// entries call handlers that act on selectedItem, so the node is selected on right-click
    /// before its menu opens.
    /// </summary>
    private TreeViewItem CreateTreeItem(LauncherItem item)
    {
        var pinItem = new System.Windows.Controls.MenuItem
        {
            Header = item.IsFavorite ? "Unpin from Top" : "Pin to Top"
        };
        pinItem.Click += ToggleFavorite_Click;

        var disableItem = new System.Windows.Controls.MenuItem
        {
            Header = item.IsDisabled ? "Enable Item" : "Disable Item"
        };
        disableItem.Click += ToggleDisabled_Click;

        // Disabled up front when CanOpenContainingFolder rejects the item.
        var openContainingFolderItem = new System.Windows.Controls.MenuItem
        {
            Header = "Open Containing Folder",
            IsEnabled = CanOpenContainingFolder(item)
        };
        openContainingFolderItem.Click += OpenContainingFolder_Click;

        var duplicateItem = new System.Windows.Controls.MenuItem
        {
            Header = "Duplicate Item"
        };
        duplicateItem.Click += DuplicateItem_Click;

        // The wording follows SortSelected_Click: a menu sorts its own children, while any other
        // item sorts the level it lives on.
        var sortItem = new System.Windows.Controls.MenuItem
        {
            Header = item.Type == LauncherItemType.Menu ? "Sort This Menu" : "Sort This Level"
        };
        sortItem.Click += SortSelected_Click;

        // Header example: a pinned, disabled app titled Notepad shows as "[Pinned, Disabled]
        // Notepad (App)".
        var treeItem = new TreeViewItem
        {
            Header = $"{GetTreeStatusPrefix(item)}{item.Title} ({item.Type})",
            Tag = item,
            ContextMenu = new System.Windows.Controls.ContextMenu()
        };
        treeItem.ContextMenu.Items.Add(pinItem);
        treeItem.ContextMenu.Items.Add(disableItem);
        treeItem.ContextMenu.Items.Add(openContainingFolderItem);
        treeItem.ContextMenu.Items.Add(duplicateItem);
        treeItem.ContextMenu.Items.Add(sortItem);
        // Selecting the node here updates selectedItem through ItemsTree_SelectedItemChanged;
        // leaving Handled false keeps the event routing so the context menu still opens.
        treeItem.PreviewMouseRightButtonDown += (_, e) =>
        {
            treeItem.IsSelected = true;
            e.Handled = false;
        };
        foreach (var child in item.Children)
        {
            treeItem.Items.Add(CreateTreeItem(child));
        }

        return treeItem;
    }

    /// <summary>
    /// Builds the status tag shown before a title: "" for a plain item, "[Pinned] " or "[Disabled]
    /// " for one flag, "[Pinned, Disabled] " for both. The trailing space separates it from the
    /// title.
    /// </summary>
    private static string GetTreeStatusPrefix(LauncherItem item)
    {
        var flags = new List<string>();
        if (item.IsFavorite)
        {
            flags.Add("Pinned");
        }
        if (item.IsDisabled)
        {
            flags.Add("Disabled");
        }

        return flags.Count == 0 ? "" : $"[{string.Join(", ", flags)}] ";
    }

    /// <summary>
    /// Searches each root node depth first and stops at the first node whose Tag is item.
    /// </summary>
    private bool SelectTreeItem(LauncherItem item)
    {
        foreach (var treeItem in ItemsTree.Items.OfType<TreeViewItem>())
        {
            if (SelectTreeItem(treeItem, item))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when item is at treeItem or anywhere below it; each ancestor expands on the way
    /// back up, so the selected node ends up visible.
    /// </summary>
    private static bool SelectTreeItem(TreeViewItem treeItem, LauncherItem item)
    {
        if (treeItem.Tag == item)
        {
            treeItem.IsSelected = true;
            treeItem.BringIntoView();
            return true;
        }

        foreach (var childItem in treeItem.Items.OfType<TreeViewItem>())
        {
            if (SelectTreeItem(childItem, item))
            {
                treeItem.IsExpanded = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the fields back into the previously selected item before the new one is loaded. The
    /// write is skipped while fields are being filled from code or when nothing was selected.
    /// </summary>
    private void ItemsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (!isLoadingSelection && selectedItem is not null)
        {
            ApplyCurrentItem();
        }

        // A null NewValue, or a node without a LauncherItem tag, clears the editor.
        if (e.NewValue is not TreeViewItem { Tag: LauncherItem item })
        {
            selectedItem = null;
            ClearItemFields();
            return;
        }

        selectedItem = item;
        selectedPath = FindItemPath(item);
        LoadItemFields(item);
    }

    private void ItemsTree_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            dragStartPoint = e.GetPosition(ItemsTree);
            return;
        }

        var currentPoint = e.GetPosition(ItemsTree);
        // The move is ignored only while both axes stay under the system minimum; moving far
        // enough on either axis starts the drag.
        if (Math.Abs(currentPoint.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(currentPoint.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        if (ItemsTree.SelectedItem is TreeViewItem { Tag: LauncherItem item })
        {
            // The drag payload is the LauncherItem object itself; ItemsTree_Drop reads it back by
            // type to tell an internal move from an external drop.
            System.Windows.DragDrop.DoDragDrop(ItemsTree, item, System.Windows.DragDropEffects.Move);
        }
    }

    /// <summary>
    /// Move is shown for a tree item over a place that accepts it, Copy for external files, text or
    /// links, and None otherwise. Handled is set so the effect chosen here is the one shown.
    /// </summary>
    private void ItemsTree_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (CanMoveDroppedItem(e))
        {
            e.Effects = System.Windows.DragDropEffects.Move;
        }
        else if (CanAddExternalDroppedItems(e.Data))
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
        }
        else
        {
            e.Effects = System.Windows.DragDropEffects.None;
        }

        e.Handled = true;
    }

    /// <summary>
    /// An internal LauncherItem payload is moved; anything else goes to AddExternalDroppedItems,
    /// which does nothing when no item can be made from the data.
    /// </summary>
    private void ItemsTree_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        if (e.Data.GetDataPresent(typeof(LauncherItem)) &&
            e.Data.GetData(typeof(LauncherItem)) is LauncherItem draggedItem)
        {
            MoveDroppedItem(e, draggedItem);
            return;
        }

        AddExternalDroppedItems(e);
    }

    /// <summary>
    /// A drop on empty tree space appends draggedItem at the root. A drop on a Menu node adds it as
    /// that menu's last child, and a drop on any other node inserts it right after that node among
    /// its siblings.
    /// </summary>
    private void MoveDroppedItem(System.Windows.DragEventArgs e, LauncherItem draggedItem)
    {
        if (controller is null)
        {
            return;
        }

        var target = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.Tag as LauncherItem;
        // Dropping onto itself or one of its own descendants is refused: the item is removed
        // first, so the target would be detached and the insert would put the subtree inside
        // itself.
        if (target is not null && (ReferenceEquals(draggedItem, target) || ContainsItem(draggedItem, target)))
        {
            return;
        }

        // Pending field edits go into the model before the tree changes, because RefreshView
        // reloads the fields from the model.
        ApplyCurrentItem();

        var sourceList = FindSiblings(controller.Config.Items, draggedItem);
        if (sourceList is null)
        {
            return;
        }

        // The item is removed before the target index is looked up, so a move within one list
        // counts positions after removal. Example: siblings [A, B, C] with A dropped on C gives
        // [B, C] after removal, C at 1, A inserted at 2, giving [B, C, A].
        sourceList.Remove(draggedItem);

        if (target is null)
        {
            controller.Config.Items.Add(draggedItem);
        }
        else if (target.Type == LauncherItemType.Menu)
        {
            target.Children.Add(draggedItem);
        }
        else
        {
            // If the target is not found in the tree, the already removed item is appended at the
            // root so it stays in the config.
            var targetList = FindSiblings(controller.Config.Items, target);
            if (targetList is null)
            {
                controller.Config.Items.Add(draggedItem);
            }
            else
            {
                var targetIndex = targetList.IndexOf(target);
                targetList.Insert(targetIndex + 1, draggedItem);
            }
        }

        // The path is recomputed because the move changed the item's indices.
        selectedPath = FindItemPath(draggedItem);
        RefreshView(draggedItem);
        StatusText.Text = $"Moved {draggedItem.Title}. Click Save to keep the new order.";
        e.Handled = true;
    }

    /// <summary>
    /// Turns dropped files, text or links into new items with the global display mode and places
    /// them as MoveDroppedItem does: at the root, inside a Menu, or right after the target node.
    /// The first new item is then selected.
    /// </summary>
    private void AddExternalDroppedItems(System.Windows.DragEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        var newItems = CreateItemsFromDropData(e.Data, controller.Config.DisplayMode);
        if (newItems.Count == 0)
        {
            return;
        }

        ApplyCurrentItem();

        var target = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        var targetItem = target?.Tag as LauncherItem;
        if (targetItem is null)
        {
            controller.Config.Items.AddRange(newItems);
        }
        else if (targetItem.Type == LauncherItemType.Menu)
        {
            targetItem.Children.AddRange(newItems);
            target!.IsExpanded = true;
        }
        else
        {
            var targetList = FindSiblings(controller.Config.Items, targetItem);
            if (targetList is null)
            {
                controller.Config.Items.AddRange(newItems);
            }
            else
            {
                var targetIndex = targetList.IndexOf(targetItem);
                targetList.InsertRange(targetIndex + 1, newItems);
            }
        }

        // newItems has at least one entry here because of the early return above.
        var firstNewItem = newItems[0];
        selectedPath = FindItemPath(firstNewItem);
        RefreshView(firstNewItem);
        StatusText.Text = newItems.Count == 1
            ? $"Added {firstNewItem.Title}. Click Save to keep it."
            : $"Added {newItems.Count} items. Click Save to keep them.";
        e.Handled = true;
    }

    /// <summary>
    /// Applies the same rule as MoveDroppedItem during DragOver, so the cursor shows Move only
    /// where the drop would be accepted.
    /// </summary>
    private bool CanMoveDroppedItem(System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(LauncherItem)) ||
            e.Data.GetData(typeof(LauncherItem)) is not LauncherItem draggedItem)
        {
            return false;
        }

        var target = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.Tag as LauncherItem;
        return target is null || (!ReferenceEquals(draggedItem, target) && !ContainsItem(draggedItem, target));
    }

    /// <summary>
    /// Checks only that a format is present; whether the data really yields items is decided on
    /// drop by CreateItemsFromDropData.
    /// </summary>
    private static bool CanAddExternalDroppedItems(System.Windows.IDataObject data)
    {
        return data.GetDataPresent(System.Windows.DataFormats.FileDrop) ||
               data.GetDataPresent(System.Windows.DataFormats.UnicodeText) ||
               data.GetDataPresent(System.Windows.DataFormats.Text) ||
               data.GetDataPresent(BrowserUrlFormatW) ||
               data.GetDataPresent(BrowserUrlFormatAscii);
    }

    /// <summary>
    /// File paths take precedence, and text is not read at all if any dropped path yields an item.
    /// Otherwise the text is split into lines, trimmed, with blank lines removed, and each line
    /// that is an absolute http or https URL becomes a website item; other lines are skipped.
    /// </summary>
    private static List<LauncherItem> CreateItemsFromDropData(System.Windows.IDataObject data, LauncherDisplayMode displayMode)
    {
        var newItems = new List<LauncherItem>();

        if (data.GetDataPresent(System.Windows.DataFormats.FileDrop) &&
            data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
        {
            foreach (var path in paths)
            {
                var item = CreateItemFromPath(path, displayMode);
                if (item is not null)
                {
                    newItems.Add(item);
                }
            }
        }

        if (newItems.Count > 0)
        {
            return newItems;
        }

        var text = GetDroppedText(data);
        if (!string.IsNullOrWhiteSpace(text))
        {
            foreach (var line in text.Split(["\r\n", "\n"], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var item = CreateItemFromText(line, displayMode);
                if (item is not null)
                {
                    newItems.Add(item);
                }
            }
        }

        return newItems;
    }

    /// <summary>
    /// Unicode text is preferred, then ANSI text, then the two URL formats. The first text format
    /// present wins even when its value is not a string, in which case null is returned without
    /// trying the others.
    /// </summary>
    private static string? GetDroppedText(System.Windows.IDataObject data)
    {
        if (data.GetDataPresent(System.Windows.DataFormats.UnicodeText))
        {
            return data.GetData(System.Windows.DataFormats.UnicodeText) as string;
        }

        if (data.GetDataPresent(System.Windows.DataFormats.Text))
        {
            return data.GetData(System.Windows.DataFormats.Text) as string;
        }

        return GetDroppedUrlFormatText(data, BrowserUrlFormatW, System.Text.Encoding.Unicode) ??
               GetDroppedUrlFormatText(data, BrowserUrlFormatAscii, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// The format data may arrive as a string, a byte array or a MemoryStream; each of these
    /// becomes text, and any other shape gives null.
    /// </summary>
    private static string? GetDroppedUrlFormatText(System.Windows.IDataObject data, string format, System.Text.Encoding encoding)
    {
        if (!data.GetDataPresent(format))
        {
            return null;
        }

        var value = data.GetData(format);
        return value switch
        {
            string text => text,
            byte[] bytes => DecodeDroppedUrlBytes(bytes, encoding),
            MemoryStream stream => DecodeDroppedUrlBytes(stream.ToArray(), encoding),
            _ => null
        };
    }

    /// <summary>
    /// Strips trailing NUL, carriage return, line feed and space characters from the decoded text;
    /// leading characters are kept.
    /// </summary>
    private static string DecodeDroppedUrlBytes(byte[] bytes, System.Text.Encoding encoding)
    {
        return encoding.GetString(bytes).TrimEnd('\0', '\r', '\n', ' ');
    }

    /// <summary>
    /// Accepts only absolute http or https URLs, so relative text or other schemes give null.
    /// Target and IconPath both take the normalised URI string, and GetWebsiteTitle supplies the
    /// title.
    /// </summary>
    private static LauncherItem? CreateItemFromText(string text, LauncherDisplayMode displayMode)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        return new LauncherItem
        {
            Title = GetWebsiteTitle(uri),
            Type = LauncherItemType.Website,
            Target = uri.ToString(),
            IconPath = uri.ToString(),
            DisplayMode = displayMode
        };
    }

    /// <summary>
    /// Builds the same shape as CreateItemFromText but takes the title from the caller; used for
    /// .url files, which take the file name as title.
    /// </summary>
    private static LauncherItem CreateWebsiteItem(Uri uri, string title, LauncherDisplayMode displayMode)
    {
        return new LauncherItem
        {
            Title = title,
            Type = LauncherItemType.Website,
            Target = uri.ToString(),
            IconPath = uri.ToString(),
            DisplayMode = displayMode
        };
    }

    /// <summary>
    /// An existing folder becomes a Folder item named after the folder, a .url file is read as a
    /// website shortcut, and any other existing file becomes App or File by its extension. Blank or
    /// nonexistent paths give null.
    /// </summary>
    private static LauncherItem? CreateItemFromPath(string path, LauncherDisplayMode displayMode)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var trimmed = path.Trim();
        if (Directory.Exists(trimmed))
        {
            var info = new DirectoryInfo(trimmed);
            return new LauncherItem
            {
                Title = info.Name,
                Type = LauncherItemType.Folder,
                Target = trimmed,
                IconPath = trimmed,
                DisplayMode = displayMode
            };
        }

        if (!File.Exists(trimmed))
        {
            return null;
        }

        // The .url check runs before the App or File choice, so an internet shortcut is never
        // added as a plain file; a .url without a usable http or https line gives null and is
        // dropped.
        if (Path.GetExtension(trimmed).Equals(".url", StringComparison.OrdinalIgnoreCase))
        {
            return CreateItemFromInternetShortcut(trimmed, displayMode);
        }

        var type = IsApplicationPath(trimmed) ? LauncherItemType.App : LauncherItemType.File;
        return new LauncherItem
        {
            Title = Path.GetFileNameWithoutExtension(trimmed),
            Type = type,
            Target = trimmed,
            IconPath = trimmed,
            DisplayMode = displayMode
        };
    }

    private static LauncherItem? CreateItemFromInternetShortcut(string path, LauncherDisplayMode displayMode)
    {
        foreach (var line in File.ReadLines(path))
        {
            if (!line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var urlText = line["URL=".Length..].Trim();
            if (Uri.TryCreate(urlText, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return CreateWebsiteItem(uri, Path.GetFileNameWithoutExtension(path), displayMode);
            }
        }

        return null;
    }

    /// <summary>
    /// Extensions that mark a launchable program, compared without regard to case; .lnk shortcuts
    /// count as apps as well.
    /// </summary>
    private static bool IsApplicationPath(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".bat", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".ps1", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetWebsiteTitle(Uri uri)
    {
        var host = uri.Host;
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            host = host[4..];
        }

        return string.IsNullOrWhiteSpace(host) ? uri.ToString() : host;
    }

    /// <summary>
    /// Depth-first reference search of parent's descendants. parent itself is not counted, so
    /// callers check it separately with ReferenceEquals.
    /// </summary>
    private static bool ContainsItem(LauncherItem parent, LauncherItem possibleChild)
    {
        foreach (var child in parent.Children)
        {
            if (ReferenceEquals(child, possibleChild) || ContainsItem(child, possibleChild))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks up the visual tree from the element under the pointer, such as a header TextBlock, to
    /// the enclosing node; returns null for a drop over empty tree space.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// isLoadingSelection is raised while each field is set, so the change handlers neither write
    /// back nor clear values; one UpdatePreview then runs on the full set.
    /// </summary>
    private void LoadItemFields(LauncherItem item)
    {
        isLoadingSelection = true;
        TitleBox.Text = item.Title;
        TypeBox.SelectedItem = item.Type;
        TargetBox.Text = item.Target;
        ArgumentsBox.Text = item.Arguments ?? "";
        WorkingFolderBox.Text = item.WorkingFolder ?? "";
        NotesBox.Text = item.Notes ?? "";
        IconPathBox.Text = item.IconPath ?? "";
        // The icon path is marked automatic only when it equals the target, so later target
        // changes carry it along while a custom icon path stays put.
        loadedAutoIconPath = GetAutomaticIconPath(item);
        ItemDisplayModeBox.SelectedItem = item.DisplayMode;
        RunAsAdminBox.IsChecked = item.RunAsAdmin;
        StartMinimizedBox.IsChecked = item.StartMinimized;
        // Runs with the flag still raised, so it only enables or disables controls and clears
        // nothing.
        UpdateTargetAvailability();
        isLoadingSelection = false;
        UpdatePreview();
    }

    /// <summary>
    /// Clears the selection state and blanks each field; the per-item display mode box shows the
    /// global display mode as its default.
    /// </summary>
    private void ClearItemFields()
    {
        selectedItem = null;
        selectedPath = null;
        isLoadingSelection = true;
        TitleBox.Text = "";
        TypeBox.SelectedIndex = -1;
        TargetBox.Text = "";
        ArgumentsBox.Text = "";
        WorkingFolderBox.Text = "";
        NotesBox.Text = "";
        IconPathBox.Text = "";
        loadedAutoIconPath = null;
        ItemDisplayModeBox.SelectedItem = controller?.Config.DisplayMode;
        RunAsAdminBox.IsChecked = false;
        StartMinimizedBox.IsChecked = false;
        UpdateTargetAvailability();
        isLoadingSelection = false;
        UpdatePreview();
    }

    /// <summary>
    /// Copies the edit fields into selectedItem and normalises them. A blank title becomes
    /// Untitled, no type selection becomes App, and Menu items lose target and arguments. Working
    /// folder and start minimized are kept only for types LauncherController.CanUseLaunchOptions
    /// allows, run-as-admin only where CanRunAsAdmin allows, and blank text fields are stored as
    /// null.
    /// </summary>
    private void ApplyCurrentItem()
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        selectedItem.Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Untitled" : TitleBox.Text.Trim();
        selectedItem.Type = TypeBox.SelectedItem is LauncherItemType type ? type : LauncherItemType.App;
        selectedItem.Target = selectedItem.Type == LauncherItemType.Menu ? "" : TargetBox.Text.Trim();
        selectedItem.Arguments = selectedItem.Type == LauncherItemType.Menu || string.IsNullOrWhiteSpace(ArgumentsBox.Text)
            ? null
            : ArgumentsBox.Text.Trim();
        selectedItem.WorkingFolder = LauncherController.CanUseLaunchOptions(selectedItem.Type) && !string.IsNullOrWhiteSpace(WorkingFolderBox.Text)
            ? WorkingFolderBox.Text.Trim()
            : null;
        selectedItem.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
        // Runs before IconPathBox is read, so an icon path that followed the old target is moved
        // to the new target first.
        EnsureAutomaticIconPath();
        selectedItem.IconPath = string.IsNullOrWhiteSpace(IconPathBox.Text) ? null : IconPathBox.Text.Trim();
        // Without a display mode selection the item keeps its current mode.
        if (ItemDisplayModeBox.SelectedItem is LauncherDisplayMode itemDisplayMode)
        {
            selectedItem.DisplayMode = itemDisplayMode;
        }
        selectedItem.RunAsAdmin = LauncherController.CanRunAsAdmin(selectedItem.Type) && RunAsAdminBox.IsChecked == true;
        selectedItem.StartMinimized = LauncherController.CanUseLaunchOptions(selectedItem.Type) && StartMinimizedBox.IsChecked == true;

        // Only menus keep children; changing a menu to any other type discards its whole subtree
        // from the model.
        if (selectedItem.Type != LauncherItemType.Menu)
        {
            selectedItem.Children.Clear();
        }
    }

    /// <summary>
    /// Copies the global display mode and theme, then the selected item, then the hotkey;
    /// unselected boxes fall back to SmallIconWithText and GarveLio.
    /// </summary>
    private void ApplyConfigFields()
    {
        if (controller is null)
        {
            return;
        }

        controller.Config.DisplayMode = DisplayModeBox.SelectedItem is LauncherDisplayMode displayMode
            ? displayMode
            : LauncherDisplayMode.SmallIconWithText;
        controller.Config.ThemeScheme = ThemeSchemeBox.SelectedItem is LauncherThemeScheme themeScheme
            ? themeScheme
            : LauncherThemeScheme.GarveLio;

        ApplyCurrentItem();

        // A blank hotkey box falls back to Ctrl+Alt+Space. Any other text goes through
        // HotkeyService.Normalize, whose FormatException each caller catches. It runs last, so a
        // rejected hotkey leaves the other fields applied.
        controller.Config.Hotkey = string.IsNullOrWhiteSpace(HotkeyBox.Text)
            ? "Ctrl+Alt+Space"
            : HotkeyService.Normalize(HotkeyBox.Text.Trim());
    }

    /// <summary>
    /// Captures a key combination as text instead of letting the box take typed characters; each
    /// path sets Handled, so the TextBox does not process the key as typing.
    /// </summary>
    private void HotkeyBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With Alt held the key arrives as Key.System and the real key is in SystemKey; keys
        // routed through an IME arrive as ImeProcessed with the real key in ImeProcessedKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (key == System.Windows.Input.Key.ImeProcessed)
        {
            key = e.ImeProcessedKey;
        }

        // A modifier pressed on its own is swallowed, so the box keeps its text until a
        // non-modifier key completes the combination.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl or
            System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt or
            System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift or
            System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin)
        {
            e.Handled = true;
            return;
        }

        // These keys clear the box rather than being captured, so they cannot become the hotkey's
        // main key.
        if (key is System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete or System.Windows.Input.Key.Escape)
        {
            HotkeyBox.Text = "";
            e.Handled = true;
            return;
        }

        // A bare key without modifiers is refused and the box text is left as it was.
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        if (modifiers == System.Windows.Input.ModifierKeys.None)
        {
            StatusText.Text = "Press a hotkey with Ctrl, Alt, Shift, or Win plus another key.";
            e.Handled = true;
            return;
        }

        HotkeyBox.Text = FormatHotkey(modifiers, key);
        HotkeyBox.CaretIndex = HotkeyBox.Text.Length;
        StatusText.Text = "Click Save to apply the new hotkey.";
        e.Handled = true;
    }

    /// <summary>
    /// Builds text in the fixed order Ctrl, Alt, Shift, Win, then the key's enum name. Example:
    /// Shift and Ctrl held with K gives "Ctrl+Shift+K", and the digit 1 key appears as D1.
    /// </summary>
    private static string FormatHotkey(System.Windows.Input.ModifierKeys modifiers, System.Windows.Input.Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            parts.Add("Ctrl");
        }
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
        {
            parts.Add("Alt");
        }
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
        {
            parts.Add("Shift");
        }
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows))
        {
            parts.Add("Win");
        }

        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Sets the checkbox from StartupService.IsEnabled on each refresh, with the flag raised so the
    /// change handler does not write the value back.
    /// </summary>
    private void LoadStartupState()
    {
        isLoadingStartupState = true;
        StartWithWindowsBox.IsChecked = StartupService.IsEnabled();
        isLoadingStartupState = false;
    }

    /// <summary>
    /// Writes the checkbox state through StartupService at once, not on Save. On failure the
    /// message is shown and the checkbox is reloaded so it matches what IsEnabled reports again.
    /// </summary>
    private void StartWithWindowsBox_Changed(object sender, RoutedEventArgs e)
    {
        if (isLoadingStartupState)
        {
            return;
        }

        try
        {
            var enabled = StartWithWindowsBox.IsChecked == true;
            StartupService.SetEnabled(enabled);
            StatusText.Text = enabled
                ? $"Startup enabled: {StartupService.ShortcutPath}"
                : "Startup disabled.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not update startup setting.\n\n{ex.Message}", "Taskbar Launcher");
            LoadStartupState();
        }
    }

    /// <summary>
    /// The new item is appended at the root, so its path is just the last root index.
    /// </summary>
    private void AddRoot_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        ApplyCurrentItem();
        var item = CreateNewItem(controller.Config.DisplayMode);
        controller.Config.Items.Add(item);
        selectedPath = [controller.Config.Items.Count - 1];
        RefreshView(item);
    }

    private void AddTopMenu_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        ApplyCurrentItem();
        var item = CreateNewMenu(controller.Config.DisplayMode);
        controller.Config.Items.Add(item);
        selectedPath = [controller.Config.Items.Count - 1];
        RefreshView(item);
        StatusText.Text = "Added top-level menu. Rename it, then Save.";
    }

    /// <summary>
    /// parent is captured before ApplyCurrentItem and the Menu check runs afterwards, so the check
    /// sees the type now chosen in the form. If the form changed a menu to another type,
    /// ApplyCurrentItem has just cleared its children and no child is added.
    /// </summary>
    private void AddChild_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            System.Windows.MessageBox.Show("Select a menu item first, then add a child item.", "Taskbar Launcher");
            return;
        }

        var parent = selectedItem;
        ApplyCurrentItem();
        if (parent.Type != LauncherItemType.Menu)
        {
            System.Windows.MessageBox.Show("Child items can only be added under a Menu item.", "Taskbar Launcher");
            return;
        }

        var item = CreateNewItem(controller.Config.DisplayMode);
        parent.Children.Add(item);
        selectedPath = FindItemPath(item);
        RefreshView(item);
    }

    /// <summary>
    /// Same flow as AddChild_Click, but the new child is itself an empty Menu.
    /// </summary>
    private void AddSubmenu_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            System.Windows.MessageBox.Show("Select a menu first, then add a submenu.", "Taskbar Launcher");
            return;
        }

        var parent = selectedItem;
        ApplyCurrentItem();
        if (parent.Type != LauncherItemType.Menu)
        {
            System.Windows.MessageBox.Show("Submenus can only be added under a Menu item.", "Taskbar Launcher");
            return;
        }

        var item = CreateNewMenu(controller.Config.DisplayMode);
        parent.Children.Add(item);
        selectedPath = FindItemPath(item);
        RefreshView(item);
        StatusText.Text = "Added submenu. Rename it, then Save.";
    }

    /// <summary>
    /// Flips the pin flag and rebuilds the tree so the node header and the context menu wording
    /// pick up the new state.
    /// </summary>
    private void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        selectedItem.IsFavorite = !selectedItem.IsFavorite;
        var item = selectedItem;
        selectedPath = FindItemPath(item);
        RefreshView(item);
        StatusText.Text = item.IsFavorite
            ? $"Pinned {item.Title}. Click Save to keep it."
            : $"Unpinned {item.Title}. Click Save to keep it.";
    }

    /// <summary>
    /// Flips the disabled flag; disabled items stay in the tree with a Disabled tag and
    /// ValidateTargets does not check them.
    /// </summary>
    private void ToggleDisabled_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        selectedItem.IsDisabled = !selectedItem.IsDisabled;
        var item = selectedItem;
        selectedPath = FindItemPath(item);
        RefreshView(item);
        StatusText.Text = item.IsDisabled
            ? $"Disabled {item.Title}. Click Save to keep it."
            : $"Enabled {item.Title}. Click Save to keep it.";
    }

    /// <summary>
    /// Passes the selected item to LauncherController.OpenContainingFolder; a message appears only
    /// when the call fails and returns non-blank text.
    /// </summary>
    private void OpenContainingFolder_Click(object sender, RoutedEventArgs e)
    {
        if (selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        if (!LauncherController.OpenContainingFolder(selectedItem, out var message) &&
            !string.IsNullOrWhiteSpace(message))
        {
            System.Windows.MessageBox.Show(message, "Taskbar Launcher");
        }
    }

    /// <summary>
    /// Only App and File items with a non-blank target qualify; folders, websites and menus do not.
    /// </summary>
    internal static bool CanOpenContainingFolder(LauncherItem item)
    {
        return item.Type is LauncherItemType.App or LauncherItemType.File &&
               !string.IsNullOrWhiteSpace(item.Target);
    }

    /// <summary>
    /// Inserts a deep copy right after the original among its siblings and selects it. Only the
    /// copy's own title gets the Copy suffix; its children keep their titles.
    /// </summary>
    private void DuplicateItem_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        var original = selectedItem;
        var duplicate = DuplicateItem(original);
        var siblings = FindSiblings(controller.Config.Items, original);
        if (siblings is null)
        {
            controller.Config.Items.Add(duplicate);
        }
        else
        {
            var insertIndex = siblings.IndexOf(original);
            siblings.Insert(insertIndex + 1, duplicate);
        }

        selectedPath = FindItemPath(duplicate);
        RefreshView(duplicate);
        StatusText.Text = $"Duplicated {original.Title}. Click Save to keep it.";
    }

    /// <summary>
    /// Placeholder App with a blank target; ValidateTargets reports it as "Target is blank." until
    /// a target is filled in.
    /// </summary>
    private static LauncherItem CreateNewItem(LauncherDisplayMode displayMode)
    {
        return new LauncherItem
        {
            Title = "New Item",
            Type = LauncherItemType.App,
            Target = "",
            DisplayMode = displayMode
        };
    }

    private static LauncherItem CreateNewMenu(LauncherDisplayMode displayMode)
    {
        return new LauncherItem
        {
            Title = "New Menu",
            Type = LauncherItemType.Menu,
            Target = "",
            DisplayMode = displayMode
        };
    }

    private static LauncherItem DuplicateItem(LauncherItem item)
    {
        return DuplicateItem(item, true);
    }

    /// <summary>
    /// Copies the listed properties and rebuilds Children recursively, so the copy holds no
    /// LauncherItem instance of the original's subtree; only the root title is renamed.
    /// </summary>
    private static LauncherItem DuplicateItem(LauncherItem item, bool renameRoot)
    {
        return new LauncherItem
        {
            Title = renameRoot ? GetDuplicateTitle(item.Title) : item.Title,
            Type = item.Type,
            Target = item.Target,
            Arguments = item.Arguments,
            WorkingFolder = item.WorkingFolder,
            Notes = item.Notes,
            IconPath = item.IconPath,
            IsFavorite = item.IsFavorite,
            IsDisabled = item.IsDisabled,
            RunAsAdmin = item.RunAsAdmin,
            StartMinimized = item.StartMinimized,
            DisplayMode = item.DisplayMode,
            Children = item.Children.Select(child => DuplicateItem(child, false)).ToList()
        };
    }

    /// <summary>
    /// Example: "Tools" gives "Tools Copy", and a blank title gives "Copy".
    /// </summary>
    private static string GetDuplicateTitle(string title)
    {
        return string.IsNullOrWhiteSpace(title) ? "Copy" : $"{title} Copy";
    }

    /// <summary>
    /// Removes the first match RemoveItem finds, with its whole subtree, and clears the selection
    /// because RefreshView gets no item.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        var item = selectedItem;
        RemoveItem(controller.Config.Items, selectedItem);
        RefreshView();
        StatusText.Text = $"Deleted: {item.Title}";
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        MoveSelected(-1);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        MoveSelected(1);
    }

    /// <summary>
    /// Moves a nested item, with its children, out of its parent list to the end of the root list.
    /// </summary>
    private void PromoteToTop_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        // Already in the root list, so nothing is moved.
        if (controller.Config.Items.Contains(selectedItem))
        {
            StatusText.Text = $"{selectedItem.Title} is already a top-level item.";
            return;
        }

        var item = selectedItem;
        if (!RemoveItem(controller.Config.Items, item))
        {
            return;
        }

        controller.Config.Items.Add(item);
        selectedPath = [controller.Config.Items.Count - 1];
        RefreshView(item);
        StatusText.Text = $"Promoted {item.Title} to top level. Click Save to keep it.";
    }

    /// <summary>
    /// Swaps the selected item with its neighbour in its own sibling list; -1 moves up, +1 down. A
    /// move past either end does nothing, e.g. the first item with -1 gives newIndex -1 and
    /// returns.
    /// </summary>
    private void MoveSelected(int direction)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        var siblings = FindSiblings(controller.Config.Items, selectedItem);
        if (siblings is null)
        {
            return;
        }

        var index = siblings.IndexOf(selectedItem);
        var newIndex = index + direction;
        if (index < 0 || newIndex < 0 || newIndex >= siblings.Count)
        {
            return;
        }

        siblings.RemoveAt(index);
        siblings.Insert(newIndex, selectedItem);
        RefreshView(selectedItem);
    }

    /// <summary>
    /// For a Menu, sorts its direct children; for any other item, sorts the list it lives in.
    /// Levels further down are not sorted.
    /// </summary>
    private void SortSelected_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null || selectedItem is null)
        {
            return;
        }

        ApplyCurrentItem();
        var item = selectedItem;
        if (selectedItem.Type == LauncherItemType.Menu)
        {
            SortItems(selectedItem.Children);
            RefreshView(item);
            StatusText.Text = $"Sorted {item.Title}. Click Save to keep it.";
            return;
        }

        var siblings = FindSiblings(controller.Config.Items, selectedItem);
        if (siblings is null)
        {
            return;
        }

        SortItems(siblings);
        RefreshView(item);
        StatusText.Text = "Sorted this level. Click Save to keep it.";
    }

    /// <summary>
    /// Pinned items come first, then titles A to Z ignoring case in the current culture, with item
    /// type breaking ties. The list is refilled in place so the same List instance stays in the
    /// tree. Example: Zip, apps (pinned), Beta gives apps, Beta, Zip.
    /// </summary>
    private static void SortItems(List<LauncherItem> items)
    {
        var sorted = items
            .OrderByDescending(item => item.IsFavorite)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Type)
            .ToList();
        items.Clear();
        items.AddRange(sorted);
    }

    /// <summary>
    /// Tries each level before descending into its children and removes the first occurrence;
    /// returns false if item is nowhere in the tree.
    /// </summary>
    private static bool RemoveItem(List<LauncherItem> items, LauncherItem item)
    {
        if (items.Remove(item))
        {
            return true;
        }

        foreach (var child in items)
        {
            if (RemoveItem(child.Children, item))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the list object that holds item, searched the same way as RemoveItem, so callers can
    /// reorder or insert into the tree directly; null when item is not found.
    /// </summary>
    private static List<LauncherItem>? FindSiblings(List<LauncherItem> items, LauncherItem item)
    {
        if (items.Contains(item))
        {
            return items;
        }

        foreach (var child in items)
        {
            var found = FindSiblings(child.Children, item);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Applies the fields and rebuilds the tree so the node header shows the new title, type and
    /// flags; nothing is written to the config file.
    /// </summary>
    private void ApplyItem_Click(object sender, RoutedEventArgs e)
    {
        ApplyCurrentItem();
        RefreshView(selectedItem);
    }

    /// <summary>
    /// Applies the fields, writes the config and reloads the controller. On FormatException or
    /// InvalidOperationException only the hotkey is rolled back: the other applied fields are saved
    /// and reloaded with the previous hotkey, and the view reselects by path. Other exception types
    /// are not caught here.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        // Captured before ApplyConfigFields overwrites Config.Hotkey.
        var previousHotkey = controller.Config.Hotkey;
        try
        {
            ApplyConfigFields();
            ConfigService.Save(controller.Config);
            controller.ReloadConfig();
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            controller.Config.Hotkey = previousHotkey;
            ConfigService.Save(controller.Config);
            controller.ReloadConfig();
            RefreshView(selectedPath is null ? null : FindItemByPath(controller.Config.Items, selectedPath));
            HotkeyBox.Text = previousHotkey;
            System.Windows.MessageBox.Show($"Could not apply hotkey.\n\n{ex.Message}", "Taskbar Launcher");
            StatusText.Text = $"Hotkey was not changed. Current hotkey: {previousHotkey}";
            return;
        }

        // The item is found again by index path rather than by reference, so the lookup works
        // whether or not ReloadConfig kept the same item objects.
        var item = selectedPath is null ? null : FindItemByPath(controller.Config.Items, selectedPath);
        RefreshView(item);
        StatusText.Text = item is null
            ? $"Saved: {ConfigService.ConfigPath}"
            : $"Saved {item.Title} ({item.Type}) to {ConfigService.ConfigPath}";
    }

    /// <summary>
    /// ConfigService.Save writes the pending form edits before ConfigService.Backup runs. Any
    /// exception, including a rejected hotkey from ApplyConfigFields, is reported and stops the
    /// backup.
    /// </summary>
    private void BackupConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (controller is not null)
            {
                ApplyConfigFields();
                ConfigService.Save(controller.Config);
            }

            var backupPath = ConfigService.Backup();
            StatusText.Text = $"Backed up config to {backupPath}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not back up config.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// Asks for a file, then for confirmation, then passes it to ConfigService.Restore and reloads.
    /// Pending edits in the window are not applied first, and the tree is rebuilt with nothing
    /// selected.
    /// </summary>
    private void RestoreConfig_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a config backup to restore",
            Filter = "JSON config files|*.json|All files|*.*",
            InitialDirectory = Directory.Exists(ConfigService.BackupFolder)
                ? ConfigService.BackupFolder
                : ConfigService.AppFolder
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var result = System.Windows.MessageBox.Show(
            "Restore this config file and replace the current launcher config?",
            "Taskbar Launcher",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            ConfigService.Restore(dialog.FileName);
            controller?.ReloadConfig();
            RefreshView();
            StatusText.Text = $"Restored config from {dialog.FileName}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not restore config.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// Anchors the button's context menu to the button and opens it on a normal click.
    /// </summary>
    private void ConfigMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (ConfigMenuButton.ContextMenu is null)
        {
            return;
        }

        ConfigMenuButton.ContextMenu.PlacementTarget = ConfigMenuButton;
        ConfigMenuButton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Applies the form fields to the in-memory config, then passes it to ConfigService.ExportTo;
    /// the default file name carries a yyyyMMdd-HHmmss timestamp.
    /// </summary>
    private void ExportConfig_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Export launcher config",
            Filter = "JSON config files|*.json|All files|*.*",
            FileName = $"TaskbarLauncher-config-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        try
        {
            ApplyConfigFields();
            var exportPath = ConfigService.ExportTo(dialog.FileName, controller.Config);
            StatusText.Text = $"Exported config to {exportPath}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not export config.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// ConfigService.Backup runs before ImportFrom, so if the backup throws, the import is not
    /// attempted.
    /// </summary>
    private void ImportConfig_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Import launcher config",
            Filter = "JSON config files|*.json|All files|*.*",
            InitialDirectory = Directory.Exists(ConfigService.BackupFolder)
                ? ConfigService.BackupFolder
                : ConfigService.AppFolder
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var result = System.Windows.MessageBox.Show(
            "Import this config file and replace the current launcher config?\n\nA local backup will be created first.",
            "Taskbar Launcher",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var backupPath = ConfigService.Backup();
            ConfigService.ImportFrom(dialog.FileName);
            controller?.ReloadConfig();
            RefreshView();
            StatusText.Text = $"Imported config from {dialog.FileName}. Previous config backed up to {backupPath}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not import config.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// Applies pending edits so the export matches the fields on screen; the default name is the
    /// title with characters that are invalid in file names replaced.
    /// </summary>
    private void ExportSelectedItem_Click(object sender, RoutedEventArgs e)
    {
        if (selectedItem is null)
        {
            System.Windows.MessageBox.Show("Select an item or menu to export first.", "Taskbar Launcher");
            return;
        }

        ApplyCurrentItem();

        var safeName = MakeSafeFileName(string.IsNullOrWhiteSpace(selectedItem.Title) ? "launcher-item" : selectedItem.Title);
        using var dialog = new SaveFileDialog
        {
            Title = "Export selected launcher item",
            Filter = "JSON item files|*.json|All files|*.*",
            FileName = $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        try
        {
            var exportPath = ConfigService.ExportItemTo(dialog.FileName, selectedItem);
            StatusText.Text = $"Exported {selectedItem.Title} to {exportPath}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not export selected item.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// Pending edits are applied before the import, then AddImportedItem places the new item
    /// relative to the current selection.
    /// </summary>
    private void ImportItem_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Import launcher item",
            Filter = "JSON item files|*.json|All files|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        try
        {
            ApplyCurrentItem();
            var importedItem = ConfigService.ImportItemFrom(dialog.FileName);
            AddImportedItem(importedItem);
            selectedPath = FindItemPath(importedItem);
            RefreshView(importedItem);
            StatusText.Text = $"Imported {importedItem.Title}. Click Save to keep it.";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not import item.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// With no selection the imported item goes to the root; with a Menu selected it becomes the
    /// last child; otherwise it goes right after the selected item among its siblings.
    /// </summary>
    private void AddImportedItem(LauncherItem importedItem)
    {
        if (controller is null)
        {
            return;
        }

        if (selectedItem is null)
        {
            controller.Config.Items.Add(importedItem);
            return;
        }

        if (selectedItem.Type == LauncherItemType.Menu)
        {
            selectedItem.Children.Add(importedItem);
            return;
        }

        var siblings = FindSiblings(controller.Config.Items, selectedItem);
        if (siblings is null)
        {
            controller.Config.Items.Add(importedItem);
            return;
        }

        var selectedIndex = siblings.IndexOf(selectedItem);
        siblings.Insert(selectedIndex + 1, importedItem);
    }

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars reports with '-', then trims.
    /// Example on Windows: "A/B: C" gives "A-B- C".
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '-');
        }

        return fileName.Trim();
    }

    /// <summary>
    /// Backup runs first, and a failing backup stops the reset.
    /// </summary>
    private void ResetConfig_Click(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            "Reset launcher config to the default folders and apps?\n\nA local backup will be created first.",
            "Taskbar Launcher",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var backupPath = ConfigService.Backup();
            ConfigService.ResetToDefaults();
            controller?.ReloadConfig();
            RefreshView();
            StatusText.Text = $"Reset config to defaults. Previous config backed up to {backupPath}";
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not reset config.\n\n{ex.Message}", "Taskbar Launcher");
        }
    }

    /// <summary>
    /// Returns item's index path in Config.Items, matched by reference, or null when the item is
    /// not in the tree or there is no controller.
    /// </summary>
    private List<int>? FindItemPath(LauncherItem item)
    {
        if (controller is null)
        {
            return null;
        }

        var path = new List<int>();
        return FindItemPath(controller.Config.Items, item, path) ? path : null;
    }

    /// <summary>
    /// Pushes each index before searching below it and pops it when that branch fails, so on
    /// success path holds just the indices from the root to item. Example: an item at
    /// Items[2].Children[0] gives [2, 0].
    /// </summary>
    private static bool FindItemPath(List<LauncherItem> items, LauncherItem item, List<int> path)
    {
        for (var index = 0; index < items.Count; index++)
        {
            path.Add(index);
            if (ReferenceEquals(items[index], item) || FindItemPath(items[index].Children, item, path))
            {
                return true;
            }

            path.RemoveAt(path.Count - 1);
        }

        return false;
    }

    /// <summary>
    /// Follows each index into the Children of the previous item. An index out of range gives null,
    /// and an empty path also gives null because no step runs.
    /// </summary>
    private static LauncherItem? FindItemByPath(List<LauncherItem> items, List<int> path)
    {
        var currentItems = items;
        LauncherItem? currentItem = null;

        foreach (var index in path)
        {
            if (index < 0 || index >= currentItems.Count)
            {
                return null;
            }

            currentItem = currentItems[index];
            currentItems = currentItem.Children;
        }

        return currentItem;
    }

    /// <summary>
    /// Discards pending edits in the window and rebuilds the view with nothing selected.
    /// </summary>
    private void ReloadConfig_Click(object sender, RoutedEventArgs e)
    {
        controller?.ReloadConfig();
        RefreshView();
    }

    private void OpenConfigFolder_Click(object sender, RoutedEventArgs e)
    {
        ConfigService.OpenConfigFolder();
    }

    /// <summary>
    /// Applies the form first so validation covers pending edits; only FormatException is caught
    /// here. At most 20 issues are listed, e.g. 23 issues show the first 20 followed by "Showing
    /// first 20 of 23."
    /// </summary>
    private void ValidateTargets_Click(object sender, RoutedEventArgs e)
    {
        if (controller is null)
        {
            return;
        }

        try
        {
            ApplyConfigFields();
        }
        catch (FormatException ex)
        {
            System.Windows.MessageBox.Show($"Could not validate targets.\n\n{ex.Message}", "Taskbar Launcher");
            return;
        }

        var issues = new List<TargetValidationIssue>();
        ValidateTargets(controller.Config.Items, [], issues);

        if (issues.Count == 0)
        {
            StatusText.Text = "Validation complete. No broken targets found.";
            System.Windows.MessageBox.Show("No broken targets found.", "Taskbar Launcher");
            return;
        }

        var preview = string.Join("\n", issues.Take(20).Select(issue => $"- {issue.ItemPath}: {issue.Problem}"));
        var message = $"Found {issues.Count} possible broken target(s):\n\n{preview}";
        if (issues.Count > 20)
        {
            message += $"\n\nShowing first 20 of {issues.Count}.";
        }

        StatusText.Text = $"Validation found {issues.Count} possible broken target(s).";
        System.Windows.MessageBox.Show(message, "Taskbar Launcher");
    }

    /// <summary>
    /// Walks the tree depth first and carries the chain of titles, so each issue is named like
    /// "Tools &gt; Editors &gt; Notepad". A disabled item is not checked itself, but its children
    /// are still visited and checked.
    /// </summary>
    private static void ValidateTargets(
        IEnumerable<LauncherItem> items,
        List<string> parentNames,
        List<TargetValidationIssue> issues)
    {
        foreach (var item in items)
        {
            var path = parentNames.Append(string.IsNullOrWhiteSpace(item.Title) ? "Untitled" : item.Title).ToList();
            if (!item.IsDisabled && TryGetTargetIssue(item, out var problem))
            {
                issues.Add(new TargetValidationIssue(string.Join(" > ", path), problem!));
            }

            if (!item.IsDisabled && TryGetWorkingFolderIssue(item, out var folderProblem))
            {
                issues.Add(new TargetValidationIssue(string.Join(" > ", path), folderProblem!));
            }

            if (item.Children.Count > 0)
            {
                ValidateTargets(item.Children, path, issues);
            }
        }
    }

    /// <summary>
    /// Menus and disabled items never report an issue. For the rest, environment variables in the
    /// target are expanded first, e.g. %SystemRoot%\notepad.exe, then the target is checked by
    /// type: a Folder must exist, a Website must be an absolute http or https URL, an App must be
    /// an existing file or a command found on PATH, and a File must exist. Any other type value is
    /// reported as not recognized.
    /// </summary>
    private static bool TryGetTargetIssue(LauncherItem item, out string? problem)
    {
        problem = null;
        if (item.Type == LauncherItemType.Menu || item.IsDisabled)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(item.Target))
        {
            problem = "Target is blank.";
            return true;
        }

        var expandedTarget = Environment.ExpandEnvironmentVariables(item.Target.Trim());
        switch (item.Type)
        {
            case LauncherItemType.Folder:
                if (!Directory.Exists(expandedTarget))
                {
                    problem = "Folder does not exist.";
                    return true;
                }
                break;
            case LauncherItemType.Website:
                if (!Uri.TryCreate(expandedTarget, UriKind.Absolute, out var uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    problem = "Website target is not a valid http or https URL.";
                    return true;
                }
                break;
            case LauncherItemType.App:
                if (!File.Exists(expandedTarget) &&
                    !CommandExistsOnPath(expandedTarget))
                {
                    problem = "Application or shortcut was not found.";
                    return true;
                }
                break;
            case LauncherItemType.File:
                if (!File.Exists(expandedTarget))
                {
                    problem = "File does not exist.";
                    return true;
                }
                break;
            default:
                problem = "Item type is not recognized.";
                return true;
        }

        return false;
    }

    /// <summary>
    /// Checks only types that allow launch options and have a non-blank working folder, after
    /// expanding environment variables.
    /// </summary>
    private static bool TryGetWorkingFolderIssue(LauncherItem item, out string? problem)
    {
        problem = null;
        if (!LauncherController.CanUseLaunchOptions(item.Type) ||
            string.IsNullOrWhiteSpace(item.WorkingFolder))
        {
            return false;
        }

        var expandedFolder = Environment.ExpandEnvironmentVariables(item.WorkingFolder.Trim());
        if (Directory.Exists(expandedFolder))
        {
            return false;
        }

        problem = "Working folder does not exist.";
        return true;
    }

    /// <summary>
    /// Looks up a bare command name in each PATH directory; a target with a directory separator is
    /// not searched, since File.Exists already checked it as a path. Without an extension each
    /// PATHEXT entry is tried, e.g. "notepad" with PATHEXT ".COM;.EXE" tries notepad.COM and
    /// notepad.EXE in each directory.
    /// </summary>
    private static bool CommandExistsOnPath(string target)
    {
        if (target.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
        {
            return false;
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue))
        {
            return false;
        }

        var candidateNames = string.IsNullOrWhiteSpace(Path.GetExtension(target))
            ? GetExecutableCandidateNames(target).ToArray()
            : [target];

        foreach (var directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var candidate in candidateNames)
            {
                if (File.Exists(Path.Combine(directory, candidate)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Appends each PATHEXT entry to the name, or .EXE, .CMD, .BAT and .COM when PATHEXT is unset
    /// or blank. The sequence is lazy, and the caller materialises it once with ToArray.
    /// </summary>
    private static IEnumerable<string> GetExecutableCandidateNames(string target)
    {
        var pathExt = Environment.GetEnvironmentVariable("PATHEXT");
        var extensions = string.IsNullOrWhiteSpace(pathExt)
            ? new[] { ".EXE", ".CMD", ".BAT", ".COM" }
            : pathExt.Split(Path.PathSeparator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        foreach (var extension in extensions)
        {
            yield return target + extension;
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var window = new AboutWindow
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Hide();
    }

    /// <summary>
    /// Closing is cancelled and the window only hides, so the same instance and its in-memory edits
    /// remain for the next SelectItemForEdit or Show.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Sets only the target and leaves the type box as it is; the icon path follows the new target
    /// only if it was blank or automatic.
    /// </summary>
    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose an application, document, or shortcut",
            Filter = "Programs and shortcuts|*.exe;*.lnk;*.bat;*.cmd;*.ps1|All files|*.*"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TargetBox.Text = dialog.FileName;
            SetIconPathFromTargetIfAutomatic(dialog.FileName);
        }
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder to launch"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TargetBox.Text = dialog.SelectedPath;
            // Choosing a folder also switches the type to Folder.
            TypeBox.SelectedItem = LauncherItemType.Folder;
            SetIconPathFromTargetIfAutomatic(dialog.SelectedPath);
        }
    }

    private void BrowseIcon_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose an icon file",
            Filter = "Icon files|*.ico;*.exe;*.dll|All files|*.*"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            IconPathBox.Text = dialog.FileName;
            // A hand-picked icon is no longer automatic, so later target changes leave it alone.
            loadedAutoIconPath = null;
        }
    }

    /// <summary>
    /// Menus get no icon path. Other types take the target as icon path and mark it automatic, or
    /// get a cleared icon path when the target is blank.
    /// </summary>
    private void ResetIcon_Click(object sender, RoutedEventArgs e)
    {
        if (TypeBox.SelectedItem is LauncherItemType type && type == LauncherItemType.Menu)
        {
            IconPathBox.Text = "";
            loadedAutoIconPath = null;
            UpdatePreview();
            return;
        }

        var target = TargetBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            IconPathBox.Text = "";
            loadedAutoIconPath = null;
        }
        else
        {
            IconPathBox.Text = target;
            loadedAutoIconPath = target;
        }
        UpdatePreview();
    }

    /// <summary>
    /// Skipped during loading because LoadItemFields already runs both updates after setting every
    /// field.
    /// </summary>
    private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isLoadingSelection)
        {
            return;
        }

        UpdateTargetAvailability();
        UpdatePreview();
    }

    private void PreviewField_Changed(object sender, EventArgs e)
    {
        if (!isLoadingSelection)
        {
            UpdatePreview();
        }
    }

    /// <summary>
    /// Unlike the other fields, the display mode is written into selectedItem at once instead of
    /// waiting for ApplyCurrentItem.
    /// </summary>
    private void ItemDisplayModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isLoadingSelection)
        {
            return;
        }

        if (selectedItem is not null && ItemDisplayModeBox.SelectedItem is LauncherDisplayMode displayMode)
        {
            selectedItem.DisplayMode = displayMode;
            selectedPath = FindItemPath(selectedItem);
            StatusText.Text = "Click Save to keep the selected item display mode.";
        }

        UpdatePreview();
    }

    /// <summary>
    /// Applies the theme as soon as the selection changes, before Save; the controller check keeps
    /// a window built without a controller from applying themes.
    /// </summary>
    private void ThemeSchemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (controller is not null && ThemeSchemeBox.SelectedItem is LauncherThemeScheme scheme)
        {
            ThemeService.Apply(scheme);
        }
    }

    /// <summary>
    /// Starts the dialog at the current working folder, with environment variables expanded, when
    /// that folder exists.
    /// </summary>
    private void BrowseWorkingFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a working folder"
        };

        if (!string.IsNullOrWhiteSpace(WorkingFolderBox.Text))
        {
            var currentFolder = Environment.ExpandEnvironmentVariables(WorkingFolderBox.Text.Trim());
            if (Directory.Exists(currentFolder))
            {
                dialog.SelectedPath = currentFolder;
            }
        }

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            WorkingFolderBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Only refreshes the preview and status; the checkbox values reach the item through
    /// ApplyCurrentItem.
    /// </summary>
    private void LaunchOptionBox_Changed(object sender, RoutedEventArgs e)
    {
        if (isLoadingSelection)
        {
            return;
        }

        UpdatePreview();
        if (selectedItem is not null)
        {
            StatusText.Text = "Click Save to keep the selected item launch options.";
        }
    }

    /// <summary>
    /// Menus and blank targets leave the icon path unchanged.
    /// </summary>
    private void EnsureAutomaticIconPath()
    {
        if (TypeBox.SelectedItem is LauncherItemType type && type == LauncherItemType.Menu)
        {
            return;
        }

        var target = TargetBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        SetIconPathFromTargetIfAutomatic(target);
    }

    /// <summary>
    /// The icon path follows target only when it is blank or still equal, ignoring case, to the
    /// last automatic value. Example: an item loaded with icon and target both C:\Apps\a.exe and
    /// then given target C:\Apps\b.exe gets icon b.exe, while one with icon C:\Icons\x.ico keeps
    /// it.
    /// </summary>
    private void SetIconPathFromTargetIfAutomatic(string target)
    {
        var currentIconPath = IconPathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(currentIconPath) ||
            string.Equals(currentIconPath, loadedAutoIconPath, StringComparison.OrdinalIgnoreCase))
        {
            IconPathBox.Text = target;
            loadedAutoIconPath = target;
        }
    }

    /// <summary>
    /// Returns the target when the stored icon path equals it ignoring case, otherwise null; menus
    /// and blank targets give null.
    /// </summary>
    private static string? GetAutomaticIconPath(LauncherItem item)
    {
        if (item.Type == LauncherItemType.Menu || string.IsNullOrWhiteSpace(item.Target))
        {
            return null;
        }

        return string.Equals(item.IconPath, item.Target, StringComparison.OrdinalIgnoreCase)
            ? item.Target
            : null;
    }

    /// <summary>
    /// Renders the editor's unsaved state rather than the stored item, because CreatePreviewItem
    /// builds a throwaway copy from the fields. The note line shows pixel sizes for the chosen
    /// display mode, or an explanation for menus.
    /// </summary>
    private void UpdatePreview()
    {
        // PreviewHost can still be null if a change handler runs while InitializeComponent is
        // building the window.
        if (PreviewHost is null)
        {
            return;
        }

        var previewItem = CreatePreviewItem();
        if (previewItem is null)
        {
            PreviewHost.Content = new TextBlock
            {
                Text = "Select an item to preview it.",
                Foreground = (Brush)System.Windows.Application.Current.Resources["AppMutedTextBrush"]
            };
            PreviewNote.Text = "";
            return;
        }

        var displayMode = previewItem.DisplayMode;
        PreviewHost.Content = CreatePreviewControl(previewItem, displayMode);
        PreviewNote.Text = previewItem.Type == LauncherItemType.Menu
            ? "Menu headers are shown as expandable section headers in the launcher. Display size applies to app, folder, file, and website items."
            : $"Icon {DisplayModeMetrics.GetIconSize(displayMode):0}px, row {DisplayModeMetrics.GetRowHeight(displayMode):0}px.";
    }

    /// <summary>
    /// Follows ApplyCurrentItem's normalising rules on a new LauncherItem, so the preview never
    /// changes selectedItem; the pin and disabled flags come from the stored item since they have
    /// no field.
    /// </summary>
    private LauncherItem? CreatePreviewItem()
    {
        if (selectedItem is null)
        {
            return null;
        }

        return new LauncherItem
        {
            Title = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Untitled" : TitleBox.Text.Trim(),
            Type = TypeBox.SelectedItem is LauncherItemType type ? type : LauncherItemType.App,
            Target = TargetBox.Text.Trim(),
            Arguments = string.IsNullOrWhiteSpace(ArgumentsBox.Text) ? null : ArgumentsBox.Text.Trim(),
            WorkingFolder = LauncherController.CanUseLaunchOptions(TypeBox.SelectedItem is LauncherItemType workingType ? workingType : LauncherItemType.App) &&
                            !string.IsNullOrWhiteSpace(WorkingFolderBox.Text)
                ? WorkingFolderBox.Text.Trim()
                : null,
            Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            IconPath = string.IsNullOrWhiteSpace(IconPathBox.Text) ? null : IconPathBox.Text.Trim(),
            IsFavorite = selectedItem.IsFavorite,
            IsDisabled = selectedItem.IsDisabled,
            RunAsAdmin = LauncherController.CanRunAsAdmin(TypeBox.SelectedItem is LauncherItemType adminType ? adminType : LauncherItemType.App) && RunAsAdminBox.IsChecked == true,
            StartMinimized = LauncherController.CanUseLaunchOptions(TypeBox.SelectedItem is LauncherItemType minimizedType ? minimizedType : LauncherItemType.App) && StartMinimizedBox.IsChecked == true,
            DisplayMode = ItemDisplayModeBox.SelectedItem is LauncherDisplayMode displayMode ? displayMode : selectedItem.DisplayMode
        };
    }

    /// <summary>
    /// Menu items render as a bold title. LargeIconOnly shows only the large icon at the mode's
    /// icon size, or the title when no icon is found. The other modes show an optional icon and the
    /// title in a row at least the mode's row height tall, and CompactList uses font size 12
    /// instead of 14.
    /// </summary>
    internal static FrameworkElement CreatePreviewControl(LauncherItem item, LauncherDisplayMode displayMode)
    {
        if (item.Type == LauncherItemType.Menu)
        {
            return new TextBlock
            {
                Text = item.Title,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        switch (displayMode)
        {
            case LauncherDisplayMode.LargeIconOnly:
                var iconOnlyImage = IconService.GetIcon(item, true);
                if (iconOnlyImage is not null)
                {
                    return new System.Windows.Controls.Image
                    {
                        Source = iconOnlyImage,
                        Width = DisplayModeMetrics.GetIconSize(displayMode),
                        Height = DisplayModeMetrics.GetIconSize(displayMode),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    };
                }

                return new TextBlock
                {
                    Text = item.Title,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
            case LauncherDisplayMode.CompactList:
            case LauncherDisplayMode.SmallIconWithText:
            // LargeIconWithText has no case of its own and comes here through default; it is the
            // only mode that requests the large icon.
            default:
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var wantsLargeIcon = displayMode == LauncherDisplayMode.LargeIconWithText;
                var image = IconService.GetIcon(item, wantsLargeIcon);
                if (image is not null)
                {
                    var iconSize = DisplayModeMetrics.GetIconSize(displayMode);
                    row.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = image,
                        Width = iconSize,
                        Height = iconSize,
                        Margin = new System.Windows.Thickness(0, 0, 10, 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                }

                row.Children.Add(new TextBlock
                {
                    Text = item.Title,
                    FontSize = displayMode == LauncherDisplayMode.CompactList ? 12 : 14,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                });

                return new System.Windows.Controls.Border
                {
                    MinHeight = DisplayModeMetrics.GetRowHeight(displayMode),
                    Child = row
                };
        }
    }

    /// <summary>
    /// Enables the fields that apply to the chosen type. When the user changes the type, values
    /// that no longer apply are also cleared; during loading they stay as stored, so an item's
    /// saved values show unchanged.
    /// </summary>
    private void UpdateTargetAvailability()
    {
        // With no type selected each type check is false, so the launch options are disabled while
        // target and arguments stay enabled.
        var isMenu = TypeBox.SelectedItem is LauncherItemType type && type == LauncherItemType.Menu;
        var canUseOptions = TypeBox.SelectedItem is LauncherItemType optionType && LauncherController.CanUseLaunchOptions(optionType);
        var canRunAsAdmin = TypeBox.SelectedItem is LauncherItemType adminType && LauncherController.CanRunAsAdmin(adminType);
        TargetBox.IsEnabled = !isMenu;
        ArgumentsBox.IsEnabled = !isMenu;
        WorkingFolderBox.IsEnabled = canUseOptions;
        WorkingFolderBrowseButton.IsEnabled = canUseOptions;
        RunAsAdminBox.IsEnabled = canRunAsAdmin;
        StartMinimizedBox.IsEnabled = canUseOptions;

        if (isMenu && !isLoadingSelection)
        {
            TargetBox.Text = "";
            ArgumentsBox.Text = "";
            WorkingFolderBox.Text = "";
        }

        if (!canRunAsAdmin && !isLoadingSelection)
        {
            RunAsAdminBox.IsChecked = false;
        }

        if (!canUseOptions && !isLoadingSelection)
        {
            WorkingFolderBox.Text = "";
            StartMinimizedBox.IsChecked = false;
        }
    }

    /// <summary>
    /// One validation finding: the item's title chain and a short problem text.
    /// </summary>
    private sealed record TargetValidationIssue(string ItemPath, string Problem);
}
