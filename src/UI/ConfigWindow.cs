/*
 * Builds the fixed-size, six-tab configuration window over a shared AppState and ConfigActions,
 * plus a firmware flasher that the window owns. Each panel that shows changing data has a Rebuild
 * method that clears it and recreates its controls from current state, so changes made elsewhere
 * appear by re-rendering; only the Settings tab uses data binding. The constructor builds every
 * tab first and only then subscribes to AppState property and collection events, which route to
 * the matching rebuild methods. Closing the window removes those handlers and disposes the
 * flasher. User edits go back through AppState setters or ConfigActions, usually on Click,
 * LostFocus or SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using TargetFlow.Capture;
using TargetFlow.Firmware;
using TargetFlow.Models;
using TargetFlow.State;

namespace TargetFlow.UI;

/// <summary>
/// The null! panel fields are assigned by the Build*Tab methods during construction and stay null
/// until then, which is why each Rebuild method checks its panel before touching it.
/// </summary>
public sealed class ConfigWindow : Window
{
    private readonly AppState _state;
    private readonly ConfigActions _actions;

    /// <summary>
    /// Uuid of the display chosen on the screen map. It may name a display that has since vanished;
    /// ActiveScreen then falls back, and RebuildEdges overwrites this with the resolved Uuid, or
    /// null when no displays exist.
    /// </summary>
    private string? _selectedScreenUuid;
    private StackPanel _donglesPanel = null!;
    private ScreenMapControl _screenMap = null!;
    private StackPanel _edgeRowsPanel = null!;
    private ComboBox _profilePicker = null!;

    private StackPanel _profilesPanel = null!;
    private StackPanel _macrosPanel = null!;
    private StackPanel _firmwarePanel = null!;
    /// <summary>
    /// The flasher lives as long as the window and is disposed in the Closed handler.
    /// _selectedVolume carries the picker's choice across firmware rebuilds and is matched by Id
    /// rather than by reference.
    /// </summary>
    private readonly FirmwareFlasher _flasher = new();
    private FirmwareVolume? _selectedVolume;

    public ConfigWindow(AppState state, ConfigActions actions)
    {
        _state = state;
        _actions = actions;

        Title = "TargetFlow";
        Width = 520;
        Height = 680;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Every Build method runs its own Rebuild once its panel is set. RebuildEdges also reads
        // _profilePicker, which exists only after the Edges tab is built.
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Dongles", Content = BuildDonglesTab() });
        tabs.Items.Add(new TabItem { Header = "Edges", Content = BuildEdgesTab() });
        tabs.Items.Add(new TabItem { Header = "Profiles", Content = BuildProfilesTab() });
        tabs.Items.Add(new TabItem { Header = "Macros", Content = BuildMacrosTab() });
        tabs.Items.Add(new TabItem { Header = "Firmware", Content = BuildFirmwareTab() });
        tabs.Items.Add(new TabItem { Header = "Settings", Content = BuildSettingsTab() });
        Content = tabs;

        // Subscribing after all tabs exist means no handler can reach a rebuild before the panels
        // are assigned. The Closed handler undoes each subscription, so AppState stops rebuilding
        // this closed window's controls.
        _state.PropertyChanged += OnStateChanged;
        _state.Dongles.CollectionChanged += OnDonglesCollectionChanged;
        _state.Profiles.CollectionChanged += OnProfilesCollectionChanged;
        _state.Macros.CollectionChanged += OnMacrosCollectionChanged;
        Closed += (_, _) =>
        {
            _state.PropertyChanged -= OnStateChanged;
            _state.Dongles.CollectionChanged -= OnDonglesCollectionChanged;
            _state.Profiles.CollectionChanged -= OnProfilesCollectionChanged;
            _state.Macros.CollectionChanged -= OnMacrosCollectionChanged;
            _flasher.Dispose();
        };
    }

    /// <summary>
    /// Both the Dongles tab and the Edges tab show dongle names and marker colours, so a collection
    /// change rebuilds both.
    /// </summary>
    private void OnDonglesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildDongles(); // dongles can attach/detach mid-session; keep the Dongles tab in step
        RebuildEdges();
    }

    /// <summary>
    /// A change to the profile list affects the Edges tab's profile picker and the Profiles tab
    /// rows, whose hotkey numbers come from list position.
    /// </summary>
    private void OnProfilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildEdges();
        RebuildProfiles();
    }

    private void OnMacrosCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildMacros();
        // The profile popups' macro pickers list the macros too.
        RebuildProfiles();
    }

    /// <summary>
    /// Maps each AppState property name to the tabs that display it; names not listed are ignored.
    /// ActiveProfileId rebuilds Profiles because each row marks the active profile, and Macros
    /// rebuilds Profiles for the macro picker in each profile popup. A rebuild replaces every
    /// control on the affected panel, including any popup, with new ones.
    /// </summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
            switch (e.PropertyName)
            {
                case nameof(AppState.Dongles):
                    RebuildDongles();
                    RebuildEdges();
                    break;
                case nameof(AppState.CaptureEnabled):
                case nameof(AppState.BluetoothState):
                case nameof(AppState.ActiveMode):
                    RebuildDongles();
                    break;
                case nameof(AppState.Screens):
                case nameof(AppState.Profiles):
                case nameof(AppState.ActiveProfileId):
                    RebuildEdges();
                    RebuildProfiles();
                    break;
                case nameof(AppState.Macros):
                    RebuildMacros();
                    RebuildProfiles();
                    break;
                case nameof(AppState.AllowSharedEdges):
                    // The map and the edge rows show which edges can be bound.
                    RebuildEdges();
                    break;
            }
    }

    // ---- Dongles tab ----

    private static Ellipse Dot(double diameter, Brush fill) => new()
    {
        Width = diameter, Height = diameter, Fill = fill, VerticalAlignment = VerticalAlignment.Center,
    };

    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Gives the tab content the shared 16px margin and wraps it so that a tall tab scrolls
    /// vertically, but only when needed.
    /// </summary>
    private static ScrollViewer Scrollable(FrameworkElement content)
    {
        content.Margin = new Thickness(16);
        return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private ScrollViewer BuildDonglesTab()
    {
        _donglesPanel = new StackPanel();
        RebuildDongles();
        return Scrollable(_donglesPanel);
    }

    /// <summary>
    /// Recreates the Dongles tab in this order: capture toggle and mode line, a Bluetooth warning
    /// unless the state is exactly "On", then either one card per dongle or an empty-list message.
    /// Returns early while the panel is not yet built.
    /// </summary>
    private void RebuildDongles()
    {
        if (_donglesPanel is null) return;
        _donglesPanel.Children.Clear();

        var captureGroup = new GroupBox();
        var captureStack = new StackPanel();
        var captureCheck = new CheckBox
        {
            Content = "Capturing keyboard & mouse input enabled",
            IsChecked = _state.CaptureEnabled,
        };
        // Uses Click rather than Checked because Click comes only from user interaction, so
        // setting IsChecked from state during a rebuild never calls ToggleCapture.
        captureCheck.Click += (_, _) => _actions.ToggleCapture(captureCheck.IsChecked == true);
        captureStack.Children.Add(captureCheck);
        // Any mode other than the literal "Local" is drawn in blue, marking that input goes to a
        // dongle.
        captureStack.Children.Add(new TextBlock
        {
            Text = $"Sending input to: {_state.ActiveMode}",
            FontSize = 12,
            Foreground = _state.ActiveMode == "Local" ? Brushes.Gray : Brushes.SteelBlue,
            Margin = new Thickness(0, 4, 0, 0),
        });
        captureGroup.Content = captureStack;
        _donglesPanel.Children.Add(captureGroup);

        // Example: a BluetoothState of "Off" yields "Bluetooth is off - turn it on to connect
        // dongles." The comparison is case-sensitive, so only "On" suppresses the warning.
        if (_state.BluetoothState != "On")
        {
            var warning = new GroupBox { Margin = new Thickness(0, 8, 0, 0) };
            warning.Content = new TextBlock
            {
                Text = $"Bluetooth is {_state.BluetoothState.ToLowerInvariant()} - turn it on to connect dongles.",
                Foreground = Brushes.OrangeRed,
                TextWrapping = TextWrapping.Wrap,
            };
            _donglesPanel.Children.Add(warning);
        }

        // With no dongles the method stops after the message, so no cards are built.
        if (_state.Dongles.Count == 0)
        {
            _donglesPanel.Children.Add(new TextBlock
            {
                Text = "No dongles found. Power one on - it connects automatically.",
                FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0),
            });
            return;
        }

        foreach (var dongle in _state.Dongles)
        {
            _donglesPanel.Children.Add(BuildDongleCard(dongle));
        }
    }

    /// <summary>
    /// Builds one dongle card: status dot, colour marker, nickname box, settings popup, then
    /// buttons chosen by connection state, with LastError underneath when set. Connected gets
    /// Identify and Disconnect, Connecting gets a progress bar and text, and Disconnected gets
    /// Connect; any other state value gets no action buttons.
    /// </summary>
    private GroupBox BuildDongleCard(Dongle dongle)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Connected is green, Connecting is gold, and any other state is gray.
        var statusBrush = dongle.State switch
        {
            DongleConnectionState.Connected => Brushes.LimeGreen,
            DongleConnectionState.Connecting => Brushes.Gold,
            _ => Brushes.Gray,
        };
        var statusDot = Dot(9, statusBrush);
        statusDot.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(statusDot);

        var marker = Dot(10, Palette.Brush(dongle.Id)); // same marker colour as the edge map
        marker.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(marker);

        // A nickname is a local label on top of the dongle's default name, shown via a placeholder
        // rather than pre-filled into the text itself so clearing it genuinely clears it.
        var nickBox = new TextBox { Text = _state.Nickname(dongle.Id) ?? "", Width = 150, Tag = _state.DefaultName(dongle.Id), VerticalContentAlignment = VerticalAlignment.Center };
        // The nickname is written only when the box loses focus, not on each keystroke.
        nickBox.LostFocus += (_, _) => _state.SetNickname(nickBox.Text, dongle.Id);
        row.Children.Add(WithPlaceholder(nickBox, _state.DefaultName(dongle.Id)));

        row.Children.Add(new Border { Width = 8 }); // breathing room between the name and the settings/status buttons

        var gear = new Button { Content = "⚙", Width = 26, Margin = new Thickness(4, 0, 4, 0) };
        // Each card builds its own popup anchored to its gear button; the button only sets IsOpen,
        // and the popup closes itself through StaysOpen = false.
        var popup = BuildDongleSettingsPopup(dongle, gear);
        gear.Click += (_, _) => popup.IsOpen = true;
        row.Children.Add(gear);
        row.Children.Add(popup); // the popup belongs to its parent's logical tree

        // Identify is offered only to connected dongles.
        if (dongle.State == DongleConnectionState.Connected)
        {
            var identify = new Button { Content = "Identify", Margin = new Thickness(4, 0, 4, 0) };
            identify.Click += (_, _) => _actions.Identify(dongle.Id);
            row.Children.Add(identify);
        }

        switch (dongle.State)
        {
            case DongleConnectionState.Connected:
                var stop = new Button { Content = "Disconnect", Margin = new Thickness(4, 0, 0, 0) };
                stop.Click += (_, _) => _actions.Disconnect(dongle.Id);
                row.Children.Add(stop);
                break;
            case DongleConnectionState.Connecting:
                row.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 40, Height = 10, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = "Connecting...", FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
                break;
            case DongleConnectionState.Disconnected:
                var connect = new Button { Content = "Connect", Margin = new Thickness(4, 0, 0, 0) };
                connect.Click += (_, _) => _actions.Connect(dongle.Id);
                row.Children.Add(connect);
                break;
        }

        var content = new StackPanel();
        content.Children.Add(row);
        if (!string.IsNullOrEmpty(dongle.LastError))
        {
            content.Children.Add(new TextBlock
            {
                Text = dongle.LastError,
                Foreground = Brushes.OrangeRed,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(27, 4, 0, 0), // clear the 9px status dot + 8px spacing, so the hint lines up under the nickname box rather than the marker colour
            });
        }

        return new GroupBox { Content = content, Margin = new Thickness(0, 0, 0, 8) };
    }

    // A WinForms-style prompt-text-as-placeholder: WPF's plain TextBox exposes no placeholder of its own, so
    // this overlays a second, non-interactive TextBlock over the box's own spot inside a shared Grid and simply
    // hides it once there's real text typed.
    private static FrameworkElement WithPlaceholder(TextBox box, string placeholder)
    {
        // The hint's starting visibility follows the box's current text, and the TextChanged
        // handler below keeps it in step: visible only while the text is empty.
        var hint = new TextBlock
        {
            Text = placeholder,
            Foreground = Brushes.Gray,
            Margin = new Thickness(4, 0, 0, 0), // mirrors TextBox's own internal content padding so the hint sits exactly where the real text would
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The grid takes over the box's fixed width (150 for the nickname box), and the box
        // switches to automatic width and Stretch so it fills the grid. The hint, added after the
        // box, draws on top of it, and IsHitTestVisible = false lets clicks pass through to the
        // box.
        var grid = new Grid { Width = box.Width, HorizontalAlignment = HorizontalAlignment.Left };
        box.Width = double.NaN;
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return grid;
    }

    /// <summary>
    /// Builds the per-dongle popup: a title from DisplayName, a speed slider and three checkboxes.
    /// Each control writes its setting straight to AppState under the dongle Id; there is no
    /// separate save step.
    /// </summary>
    private Popup BuildDongleSettingsPopup(Dongle dongle, UIElement anchor)
    {
        var panel = new StackPanel { Margin = new Thickness(14), Width = 280 };

        panel.Children.Add(new TextBlock
        {
            Text = _state.DisplayName(dongle.Id),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        });

        var speedRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        speedRow.Children.Add(new TextBlock { Text = "Speed", Width = 90, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        // The slider runs from 0.25 to 3.0. Its initial Value is set before ValueChanged is
        // attached, so building the popup writes nothing back. Each move calls SetSensitivity and
        // shows two decimals, e.g. 1.5 shows as "1.50x".
        var speedSlider = new Slider { Minimum = 0.25, Maximum = 3.0, Value = _state.Sensitivity(dongle.Id), Width = 130, VerticalAlignment = VerticalAlignment.Center };
        var speedLabel = new TextBlock { Text = $"{_state.Sensitivity(dongle.Id):0.00}x", FontSize = 11, Width = 44, VerticalAlignment = VerticalAlignment.Center };
        speedSlider.ValueChanged += (_, ev) =>
        {
            _state.SetSensitivity(ev.NewValue, dongle.Id);
            speedLabel.Text = $"{ev.NewValue:0.00}x";
        };
        speedRow.Children.Add(speedSlider);
        speedRow.Children.Add(speedLabel);
        panel.Children.Add(speedRow);

        panel.Children.Add(new Separator());

        // Like the capture toggle, these checkboxes use Click, so only user toggles are written to
        // state.
        var invertCheck = new CheckBox { Content = "Invert scroll direction", IsChecked = _state.InvertScroll(dongle.Id), Margin = new Thickness(0, 6, 0, 0) };
        invertCheck.Click += (_, _) => _state.SetInvertScroll(invertCheck.IsChecked == true, dongle.Id);
        panel.Children.Add(invertCheck);
        var cornerCheck = new CheckBox { Content = "Corner-slam cursor on entry", IsChecked = _state.CornerSlam(dongle.Id), Margin = new Thickness(0, 6, 0, 0) };
        cornerCheck.Click += (_, _) => _state.SetCornerSlam(cornerCheck.IsChecked == true, dongle.Id);
        panel.Children.Add(cornerCheck);
        var swapCheck = new CheckBox { Content = "Swap Alt/Win", IsChecked = _state.SwapOptionCommand(dongle.Id), Margin = new Thickness(0, 6, 0, 0) };
        swapCheck.Click += (_, _) => _state.SetSwapOptionCommand(swapCheck.IsChecked == true, dongle.Id);
        panel.Children.Add(swapCheck);
        panel.Children.Add(new TextBlock
        {
            Text = "Swap sends Option/Command by Mac keyboard position instead of Windows default.",
            FontSize = 10, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        });

        var border = new Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = panel,
        };

        // PlacementMode.Bottom puts the popup under the gear button, and StaysOpen = false closes
        // it on a click outside.
        return new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = border,
        };
    }

    // ---- Edges tab ----

    private ScrollViewer BuildEdgesTab()
    {
        // Builds the Edges tab: profile picker, screen map and per-edge rows. The picker's initial
        // SelectedItem is set before its SelectionChanged handler is attached.
        var stack = new StackPanel();
        var selectorRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        selectorRow.Children.Add(new TextBlock { Text = "Profile", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        _profilePicker = new ComboBox { Width = 180, DisplayMemberPath = nameof(Profile.Name), ItemsSource = _state.Profiles };
        _profilePicker.SelectedItem = _state.ActiveProfile;
        _profilePicker.SelectionChanged += (_, _) =>
        {
            // Switches only when the chosen profile differs from the active one. RebuildEdges
            // resets ItemsSource and SelectedItem, and this check keeps that from calling
            // SwitchProfile again. The pattern test skips the null selection seen while
            // ItemsSource is cleared.
            if (_profilePicker.SelectedItem is Profile p && p.Id != _state.ActiveProfileId)
            {
                _state.SwitchProfile(p.Id);
            }
        };
        selectorRow.Children.Add(_profilePicker);
        stack.Children.Add(selectorRow);
        stack.Children.Add(Caption("Click a display, then assign a dongle to each edge."));

        _screenMap = new ScreenMapControl { Height = 160, Margin = new Thickness(0, 8, 0, 8) };
        // Clicking a display on the map stores its Uuid and redraws the map and the rows for that
        // display.
        _screenMap.ScreenSelected += uuid =>
        {
            _selectedScreenUuid = uuid;
            RebuildEdges();
        };
        stack.Children.Add(_screenMap);

        _edgeRowsPanel = new StackPanel();
        stack.Children.Add(_edgeRowsPanel);
        RebuildEdges();

        return Scrollable(stack);
    }

    /// <summary>
    /// Picks the stored display, else the first display, else null. Example: if the stored Uuid
    /// belongs to an unplugged monitor, the first lookup finds nothing and the first remaining
    /// display is used.
    /// </summary>
    private ScreenInfo? ActiveScreen()
        => _state.Screens.FirstOrDefault(s => s.Uuid == _selectedScreenUuid) ?? _state.Screens.FirstOrDefault();

    /// <summary>
    /// Rebuilds the Edges tab: syncs the profile picker, redraws the map with bound edges coloured,
    /// then lists one row per edge for the active display. Returns early until both the map and the
    /// rows panel exist.
    /// </summary>
    private void RebuildEdges()
    {
        if (_screenMap is null || _edgeRowsPanel is null) return;

        // The active profile can change from elsewhere (e.g. the tray menu) - keep this picker's
        // visible selection in step.
        if (_profilePicker is not null)
        {
            // Clearing ItemsSource and setting it again makes the ComboBox re-read the profiles,
            // for example after a rename or a replaced collection, before the active profile is
            // reselected.
            _profilePicker.ItemsSource = null;
            _profilePicker.ItemsSource = _state.Profiles;
            _profilePicker.SelectedItem = _state.ActiveProfile;
        }

        var screen = ActiveScreen();
        // Writing the resolved Uuid back keeps the map highlight and later rebuilds on the same
        // display; it becomes null when no displays are left.
        _selectedScreenUuid = screen?.Uuid;
        // For each display and edge, the map gets the palette colour of the bound dongle, or null
        // for an unbound edge, along with the shared-edge flag.
        _screenMap.Update(_state.Screens, _selectedScreenUuid, (s, edge) =>
        {
            var id = _state.DongleId(s.Uuid, edge);
            return id is { } g ? Palette.Color(g) : null;
        }, _state.AllowSharedEdges);

        _edgeRowsPanel.Children.Clear();

        // With no displays the map is still updated, but the rows panel shows only a message.
        if (screen is null)
        {
            _edgeRowsPanel.Children.Add(new TextBlock { Text = "No displays detected.", FontSize = 11, Foreground = Brushes.Gray });
            return;
        }

        _edgeRowsPanel.Children.Add(new TextBlock { Text = screen.Name, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });

        // One row per value in EdgeExtensions.All, labelled with edge.Label().
        foreach (var edge in EdgeExtensions.All)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = edge.Label(), Width = 64, VerticalAlignment = VerticalAlignment.Center });

            // Hidden entirely when this edge has nothing exposed to bind to (wholly covered by another display) -
            // unless AllowSharedEdges is on, which deliberately bypasses this check.
            if (_state.AllowSharedEdges || ScreenLayout.ExposedSegments(screen, edge, _state.Screens).Count > 0)
            {
                // Picker items are None (null Id) followed by the bonded dongle Ids. The HashSet
                // drops the duplicate when the bound dongle is also bonded.
                var picker = new ComboBox { Width = 200, DisplayMemberPath = nameof(DonglePickerItem.Display) };
                var current = _state.DongleId(screen.Uuid, edge);
                var items = new List<DonglePickerItem> { new(null, "None") };
                var ids = _state.BondedDongleIds.ToHashSet();
                // Include the currently bound dongle even if it isn't bonded, so the saved selection stays visible.
                if (current is { } currentId)
                {
                    ids.Add(currentId);
                }
                items.AddRange(ids.Select(id => new DonglePickerItem(id, _state.DisplayName(id))));
                picker.ItemsSource = items;
                // Selects the bound dongle, or None when nothing is bound. The handler is attached
                // afterwards, so only user choices call SetBinding; choosing None passes a null
                // Id.
                picker.SelectedItem = items.FirstOrDefault(i => i.Id == current) ?? items[0];
                picker.SelectionChanged += (_, _) =>
                {
                    if (picker.SelectedItem is not DonglePickerItem item) return;
                    _state.SetBinding(screen.Uuid, edge, item.Id);
                };
                row.Children.Add(picker);
            }
            else
            {
                row.Children.Add(new TextBlock
                {
                    Text = "Between displays - not available",
                    FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center,
                });
            }

            _edgeRowsPanel.Children.Add(row);
        }

    }

    /// <summary>
    /// Picker entry that pairs a dongle Id, null for the None entry, with the text the ComboBox
    /// shows through DisplayMemberPath.
    /// </summary>
    private sealed record DonglePickerItem(Guid? Id, string Display);

    // ---- Profiles tab ----

    private ScrollViewer BuildProfilesTab()
    {
        // Builds the Profiles tab: rows from RebuildProfiles plus an add row. Add passes the box
        // text exactly as typed to AddProfile, then clears the box.
        var stack = new StackPanel();
        stack.Children.Add(Caption("Each profile is its own set of edge bindings. Switch with the tray menu or Ctrl-Alt-Win plus a number."));

        _profilesPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        stack.Children.Add(_profilesPanel);

        var addRow = new StackPanel { Orientation = Orientation.Horizontal };
        var nameBox = new TextBox { Width = 180 };
        addRow.Children.Add(nameBox);
        var addButton = new Button { Content = "Add", Margin = new Thickness(4, 0, 0, 0) };
        addButton.Click += (_, _) =>
        {
            _state.AddProfile(nameBox.Text);
            nameBox.Text = "";
        };
        addRow.Children.Add(addButton);
        stack.Children.Add(addRow);

        RebuildProfiles();
        return Scrollable(stack);
    }

    /// <summary>
    /// Rebuilds one row per profile in list order. The index passed along becomes the hotkey number
    /// shown in the row.
    /// </summary>
    private void RebuildProfiles()
    {
        if (_profilesPanel is null) return;
        _profilesPanel.Children.Clear();

        for (var i = 0; i < _state.Profiles.Count; i++)
        {
            var profile = _state.Profiles[i];
            _profilesPanel.Children.Add(BuildProfileRow(profile, i));
        }
    }

    private GroupBox BuildProfileRow(Profile profile, int index)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var isActive = profile.Id == _state.ActiveProfileId;
        var activeButton = new Button
        {
            Content = isActive ? "◉" : "○",
            Width = 24,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = isActive ? Brushes.SteelBlue : Brushes.Gray,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The round button both marks and activates the profile; clicking the already active
        // profile still calls SwitchProfile.
        activeButton.Click += (_, _) => _state.SwitchProfile(profile.Id);
        row.Children.Add(activeButton);

        var nameBox = new TextBox { Text = profile.Name, Width = 150, VerticalContentAlignment = VerticalAlignment.Center };
        // The rename is written on LostFocus with the text as typed.
        nameBox.LostFocus += (_, _) => _state.RenameProfile(profile.Id, nameBox.Text);
        row.Children.Add(nameBox);

        // Shows the hotkey for this position: index 0 shows Ctrl-Alt-Win-1, and index 2 shows
        // Ctrl-Alt-Win-3.
        row.Children.Add(new TextBlock
        {
            Text = $"Ctrl-Alt-Win-{index + 1}",
            FontSize = 10, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
        });

        row.Children.Add(new Border { Width = 8 });

        var gear = new Button { Content = "⚙", Width = 26, Margin = new Thickness(4, 0, 4, 0) };
        var popup = BuildProfileSettingsPopup(profile, gear);
        gear.Click += (_, _) => popup.IsOpen = true;
        row.Children.Add(gear);
        row.Children.Add(popup);

        // Delete is offered only while more than one profile exists, so this tab never offers to
        // delete the last one.
        if (_state.Profiles.Count > 1)
        {
            var del = new Button { Content = "Delete", Margin = new Thickness(4, 0, 0, 0) };
            del.Click += (_, _) => _state.DeleteProfile(profile.Id);
            row.Children.Add(del);
        }

        return new GroupBox { Content = row, Margin = new Thickness(0, 0, 0, 6) };
    }

    /// <summary>
    /// Builds the per-profile popup: a macro to send on activation and two shell commands for
    /// activate and deactivate, each written to AppState by its own event.
    /// </summary>
    private Popup BuildProfileSettingsPopup(Profile profile, UIElement anchor)
    {
        var panel = new StackPanel { Margin = new Thickness(14), Width = 320 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{profile.Name} hooks",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6),
        });

        panel.Children.Add(new TextBlock { Text = "On activate - send macro to target", FontSize = 11, Foreground = Brushes.Gray });
        var macroPicker = new ComboBox { DisplayMemberPath = nameof(MacroPickerItem.Display), Margin = new Thickness(0, 2, 0, 8) };
        var items = new List<MacroPickerItem> { new(null, "None") };
        items.AddRange(_state.Macros.Select(m => new MacroPickerItem(m.Id, m.Name)));
        macroPicker.ItemsSource = items;
        // Selects the stored TargetMacroId, or None when it is null or names a macro no longer
        // listed. The handler is attached afterwards, so the initial selection writes nothing.
        macroPicker.SelectedItem = items.FirstOrDefault(i => i.Id == profile.TargetMacroId) ?? items[0];
        macroPicker.SelectionChanged += (_, _) =>
        {
            if (macroPicker.SelectedItem is not MacroPickerItem item) return;
            _state.SetTargetMacro(profile.Id, item.Id);
        };
        panel.Children.Add(macroPicker);

        panel.Children.Add(new Separator());
        panel.Children.Add(new TextBlock { Text = "On activate - run on this PC", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) });
        var activateBox = new TextBox { Text = profile.ActivateCommand };
        // Each box calls SetCommand with null in the position of the other command, so leaving one
        // box passes only that box's text.
        activateBox.LostFocus += (_, _) => _state.SetCommand(profile.Id, activateBox.Text, null);
        panel.Children.Add(activateBox);

        panel.Children.Add(new TextBlock { Text = "On deactivate", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0) });
        var deactivateBox = new TextBox { Text = profile.DeactivateCommand };
        deactivateBox.LostFocus += (_, _) => _state.SetCommand(profile.Id, null, deactivateBox.Text);
        panel.Children.Add(deactivateBox);

        panel.Children.Add(new TextBlock
        {
            Text = "Shell hooks run via cmd.exe on this PC. Keep this config trusted - it runs what you type.",
            FontSize = 10, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });

        var border = new Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = panel,
        };
        return new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, Child = border };
    }

    /// <summary>
    /// Same shape as the dongle picker entry, holding a macro Id that is null for None.
    /// </summary>
    private sealed record MacroPickerItem(Guid? Id, string Display);

    // ---- Macros tab ----

    private ScrollViewer BuildMacrosTab()
    {
        // Builds the Macros tab: rows from RebuildMacros, an add row that passes the typed name to
        // AddMacro and clears the box, then the collapsible command reference.
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Macros", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(Caption("Fire from the tray menu (pick a dongle) or the hotkey below (fires on the active target)."));

        _macrosPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        stack.Children.Add(_macrosPanel);

        var addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var nameBox = new TextBox { Width = 180 };
        addRow.Children.Add(nameBox);
        var addButton = new Button { Content = "Add", Margin = new Thickness(4, 0, 0, 0) };
        addButton.Click += (_, _) =>
        {
            _state.AddMacro(nameBox.Text);
            nameBox.Text = "";
        };
        addRow.Children.Add(addButton);
        stack.Children.Add(addRow);

        stack.Children.Add(new Separator());
        stack.Children.Add(BuildMacroReferenceExpander());

        RebuildMacros();
        return Scrollable(stack);
    }

    /// <summary>
    /// Builds one GroupBox per macro in collection order; returns early until the panel exists.
    /// </summary>
    private void RebuildMacros()
    {
        if (_macrosPanel is null) return;
        _macrosPanel.Children.Clear();
        foreach (var macro in _state.Macros)
        {
            _macrosPanel.Children.Add(BuildMacroRow(macro));
        }
    }

    /// <summary>
    /// Builds one macro's editor: a header with the name, hotkey character and Delete button, then
    /// an Inline/File choice that swaps the body between a script text box and a file picker.
    /// </summary>
    private GroupBox BuildMacroRow(Macro macro)
    {
        var stack = new StackPanel();

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var nameBox = new TextBox { Text = macro.Name, Width = 150, VerticalContentAlignment = VerticalAlignment.Center };
        nameBox.LostFocus += (_, _) => _state.RenameMacro(macro.Id, nameBox.Text);
        headerRow.Children.Add(nameBox);

        headerRow.Children.Add(new TextBlock
        {
            Text = "Ctrl-Alt-Win-Shift-",
            FontSize = 10, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
        });
        // MaxLength = 1 limits the hotkey to a single character, which follows the
        // Ctrl-Alt-Win-Shift- caption. It is saved on LostFocus.
        var hotkeyBox = new TextBox { Text = macro.Hotkey, Width = 30, MaxLength = 1, VerticalContentAlignment = VerticalAlignment.Center };
        hotkeyBox.LostFocus += (_, _) => _state.SetMacroHotkey(macro.Id, hotkeyBox.Text);
        headerRow.Children.Add(hotkeyBox);

        headerRow.Children.Add(new Border { Width = 8 });

        var deleteButton = new Button { Content = "Delete" };
        deleteButton.Click += (_, _) => _state.DeleteMacro(macro.Id);
        headerRow.Children.Add(deleteButton);

        stack.Children.Add(headerRow);

        // Which payload to send - inline text, or a script file path.
        var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        // File mode starts selected when a script path is stored; otherwise Inline is selected.
        var usingFile = !string.IsNullOrEmpty(macro.ScriptFilePath);
        // GroupName includes the macro Id so each row's two radio buttons form their own group. A
        // shared name would let checking File in one row uncheck a radio button in another row.
        var inlineRadio = new RadioButton { Content = "Inline", GroupName = $"mode-{macro.Id}", IsChecked = !usingFile, Margin = new Thickness(0, 0, 12, 0) };
        var fileRadio = new RadioButton { Content = "File", GroupName = $"mode-{macro.Id}", IsChecked = usingFile };
        modeRow.Children.Add(inlineRadio);
        modeRow.Children.Add(fileRadio);
        stack.Children.Add(modeRow);

        var body = new ContentControl();

        // Rebuilt fresh every time the mode or chosen file changes, rather than toggling Visibility on two separate
        // controls - keeps "read-only path display" (file mode) and "editable text box" (inline mode) cleanly
        // independent.
        void RebuildBody()
        {
            // The branch follows the File radio's state at call time, so each call after a mode
            // change or a file choice draws the matching body.
            if (fileRadio.IsChecked == true)
            {
                var fileRow = new StackPanel { Orientation = Orientation.Horizontal };
                fileRow.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(macro.ScriptFilePath) ? "No file chosen" : macro.ScriptFilePath, FontSize = 11, Foreground = Brushes.Gray, Width = 220, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                var pickButton = new Button { Content = "Choose...", Margin = new Thickness(8, 0, 0, 0) };
                pickButton.Click += (_, _) =>
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog();
                    // A chosen file is stored and the body redrawn. On cancel with no stored path
                    // the row returns to Inline, and setting IsChecked also raises
                    // inlineRadio.Checked.
                    if (dialog.ShowDialog() == true)
                    {
                        _state.SetMacroScriptFilePath(macro.Id, dialog.FileName);
                        RebuildBody();
                    }
                    else if (string.IsNullOrEmpty(macro.ScriptFilePath))
                    {
                        // Cancelled out with nothing to fall back to - don't leave the user stuck staring at an
                        // unusable empty File row, just put them back where they started.
                        inlineRadio.IsChecked = true;
                        RebuildBody();
                    }
                };
                fileRow.Children.Add(pickButton);
                body.Content = fileRow;
            }
            else
            {
                // The Inline body is a multi-line monospace editor, 90px tall, whose text is saved
                // to the macro only on LostFocus.
                var scriptBox = new TextBox { Text = macro.Script, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                scriptBox.LostFocus += (_, _) => _state.SetMacroScript(macro.Id, scriptBox.Text);
                body.Content = scriptBox;
            }
        }

        // Switching to Inline clears any stored path by writing an empty string, so usingFile is
        // false the next time the row is built.
        inlineRadio.Checked += (_, _) =>
        {
            if (!string.IsNullOrEmpty(macro.ScriptFilePath)) _state.SetMacroScriptFilePath(macro.Id, "");
            RebuildBody();
        };
        // RebuildBody runs first so the File body is shown before the dialog opens. With no stored
        // path the dialog opens straight away; on cancel, setting Inline raises
        // inlineRadio.Checked, which redraws the body.
        fileRadio.Checked += (_, _) =>
        {
            RebuildBody();
            if (string.IsNullOrEmpty(macro.ScriptFilePath))
            {
                var dialog = new Microsoft.Win32.OpenFileDialog();
                if (dialog.ShowDialog() == true)
                {
                    _state.SetMacroScriptFilePath(macro.Id, dialog.FileName);
                    RebuildBody();
                }
                else
                {
                    // Cancelled out with nothing to fall back to - put the radio back to Inline, since File mode
                    // with no chosen file is unusable.
                    inlineRadio.IsChecked = true;
                }
            }
        };

        // The first body is drawn after both handlers are attached. IsChecked was set in the
        // initialisers before subscribing, so building the row raises no Checked events into these
        // handlers.
        RebuildBody();
        stack.Children.Add(body);

        return new GroupBox { Content = stack, Margin = new Thickness(0, 0, 0, 8) };
    }

    private Expander BuildMacroReferenceExpander()
    {
        // Hand-authored reference for the script subset this app implements - "what's supported today",
        // not an official reference.
        var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };

        // Section adds a bold title and a gray monospace body to the shared stack. The calls below
        // only add static text.
        void Section(string title, string body)
        {
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
            stack.Children.Add(new TextBlock { Text = body, FontFamily = new FontFamily("Consolas"), FontSize = 10, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        }

        Section("Typing", "STRING text  /  STRINGLN text (adds Enter)\nSTRING ... END_STRING - multi-line block, typed verbatim\nDEFAULTCHARDELAY ms (alias STRING_DELAY) - per-character delay\nCHARJITTER ms - random +/- variation on that delay");
        Section("Timing", "DELAY ms - one-off pause\nDEFAULT_DELAY ms - applied after every command from here on");
        Section("Repeating", "REPEAT n - repeats the previous line n more times\nLOOP n ... END_LOOP - repeats a block n times, can nest");
        Section("Keys", "Named: ENTER, ESC, TAB, SPACE, ARROW keys, F1-F12, NUMLOCK, SYSRQ, APP...\nCombos: CTRL ALT DELETE, CTRL SHIFT ALT S, CTRL a b\nModifiers: CTRL, SHIFT, ALT, GUI/WINDOWS/COMMAND");
        Section("Media", "VOLUME_UP, VOLUME_DOWN, MUTE, PLAY_PAUSE,\nMEDIA_NEXT, MEDIA_PREV, MEDIA_STOP, FAST_FORWARD, REWIND,\nBRIGHTNESS_UP, BRIGHTNESS_DOWN");
        Section("Mouse", "MOUSE_MOVE dx dy\nMOUSE_CLICK L/R/M (or LEFT/RIGHT/MIDDLE)\nMOUSE_SCROLL n");
        Section("Windows Alt-codes", "ALTCODE digits - Windows Alt-code (e.g. ALTCODE 233 types e-acute)");
        Section("Scope note", "Hand-picked subset, not a certified DuckyScript implementation. Hardware-only commands (ATTACKMODE, LED, DUCKY_LANG) aren't included.");

        // The reference starts collapsed, below the macro list and the add row.
        return new Expander
        {
            Header = "Command Reference",
            IsExpanded = false,
            Content = stack,
            Margin = new Thickness(0, 8, 0, 0),
        };
    }

    // ---- Firmware tab ----

    private ScrollViewer BuildFirmwareTab()
    {
        // Builds the Firmware tab: static flashing instructions and a devices box whose contents
        // belong to RebuildFirmware.
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "Firmware", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });

        var instructions = new GroupBox { Header = "Put the dongle in flashing mode" };
        instructions.Content = new TextBlock
        {
            Text = "Unplug the dongle from the target computer. Hold down the BOOTSEL button, and while holding it plug it into this PC, then let go once connected. It will appear below as a drive ready to flash.",
            FontSize = 11,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
        };
        stack.Children.Add(instructions);

        _firmwarePanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var devicesBox = new GroupBox { Header = "Detected devices", Content = _firmwarePanel };
        stack.Children.Add(devicesBox);

        // Dispatcher.Invoke runs each rebuild on the window's dispatcher thread, which WPF
        // controls require, and blocks the thread that raised the event until the rebuild
        // finishes.
        _flasher.PropertyChanged += (_, _) => Dispatcher.Invoke(RebuildFirmware);
        RebuildFirmware();

        return Scrollable(stack);
    }

    /// <summary>
    /// Rebuilds the device list: resolves the selected volume, then draws the picker or a no-device
    /// message, the Flash button, any status line and a closing note.
    /// </summary>
    private void RebuildFirmware()
    {
        if (_firmwarePanel is null) return;
        _firmwarePanel.Children.Clear();

        // Keep selection if it's still listed after a rescan; otherwise fall back to the first volume (or none).
        if (_selectedVolume is not null
            && !_flasher.Volumes.Any(v => v.Id == _selectedVolume.Id))
        {
            _selectedVolume = null;
        }
        // Example: with volumes A and B and A selected, a rescan that drops A clears the selection
        // and this line picks B. With no volumes it stays null, which disables Flash.
        _selectedVolume ??= _flasher.Volumes.FirstOrDefault();

        if (_flasher.Volumes.Count == 0)
        {
            _firmwarePanel.Children.Add(new TextBlock
            {
                Text = "No Pico in flashing mode detected yet.",
                FontSize = 11, Foreground = Brushes.Gray,
            });
        }
        else
        {
            var picker = new ComboBox { DisplayMemberPath = nameof(VolumePickerItem.Display), Margin = new Thickness(0, 0, 0, 8) };
            var items = _flasher.Volumes
                .Select(v => new VolumePickerItem(v, $"{v.Board.DisplayName()} - {v.Path}"))
                .ToList();
            picker.ItemsSource = items;
            // Items are rebuilt on every rescan, so match on Volume.Id rather than on the item itself.
            picker.SelectedItem = items.FirstOrDefault(i => i.Volume.Id == _selectedVolume?.Id) ?? items.FirstOrDefault();
            // The handler is attached after the initial selection, so only a user choice updates
            // _selectedVolume and starts a rebuild. The rebuilt picker sets its selection before
            // subscribing again, so the rebuild does not loop.
            picker.SelectionChanged += (_, _) =>
            {
                _selectedVolume = (picker.SelectedItem as VolumePickerItem)?.Volume;
                RebuildFirmware(); // re-render the flash button's enabled state against the newly-selected volume
            };
            _firmwarePanel.Children.Add(picker);
        }

        var flashRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // Flash is enabled only when a volume is selected and no flash is in progress.
        var flashButton = new Button
        {
            Content = "Flash",
            IsEnabled = _selectedVolume is not null && !_flasher.IsFlashing,
        };
        flashButton.Click += (_, _) =>
        {
            if (_selectedVolume is not null) _flasher.Flash(_selectedVolume);
        };
        flashRow.Children.Add(flashButton);
        // While a flash is running, an indeterminate bar sits beside the button; it disappears on
        // a later rebuild once IsFlashing is false.
        if (_flasher.IsFlashing)
        {
            flashRow.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 100, Height = 14, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        _firmwarePanel.Children.Add(flashRow);

        // The status line is drawn only when non-empty, in red when StatusIsError is set.
        if (!string.IsNullOrEmpty(_flasher.Status))
        {
            _firmwarePanel.Children.Add(new TextBlock
            {
                Text = _flasher.Status,
                FontSize = 11,
                Foreground = _flasher.StatusIsError ? Brushes.Red : Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        _firmwarePanel.Children.Add(new TextBlock
        {
            Text = "After flashing, the drive disconnects and reboots into dongle mode automatically.",
            FontSize = 10, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>
    /// Pairs a volume with its picker text, built from the board's display name and the drive path.
    /// </summary>
    private sealed record VolumePickerItem(FirmwareVolume Volume, string Display);

    /// Checkbox two-way bound to an AppState property of the given name.
    private CheckBox BoundCheckBox(string content, string propertyName, Thickness? margin = null)
    {
        var box = new CheckBox { Content = content };
        if (margin is { } m) box.Margin = m;
        // Source = _state binds to AppState directly rather than through the DataContext. TwoWay
        // writes user toggles straight into the named property; for AllowSharedEdges,
        // OnStateChanged then rebuilds the Edges tab when the change is reported.
        box.SetBinding(CheckBox.IsCheckedProperty, new Binding(propertyName) { Source = _state, Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// Builds the Settings tab: checkboxes bound to AppState, a static shortcut list and a version
    /// line. Nothing here is rebuilt, because the bindings follow state directly.
    /// </summary>
    private ScrollViewer BuildSettingsTab()
    {
        var stack = new StackPanel();

        var deviceControlGroup = new GroupBox { Header = "Device Control" };
        var deviceControlStack = new StackPanel();
        var pressureCheck = BoundCheckBox("Require pressure to cross screen edges", nameof(AppState.EdgePressureEnabled));
        deviceControlStack.Children.Add(pressureCheck);
        deviceControlStack.Children.Add(Caption("Shows an edge indicator and requires a deliberate push in either direction."));
        var hudCheck = BoundCheckBox("Show device switch HUD", nameof(AppState.HudEnabled), new Thickness(0, 8, 0, 0));
        deviceControlStack.Children.Add(hudCheck);
        deviceControlStack.Children.Add(Caption("Shows which dongle you're driving while captured."));
        var sharedEdgesCheck = BoundCheckBox("Allow switching on shared edges", nameof(AppState.AllowSharedEdges), new Thickness(0, 8, 0, 0));
        deviceControlStack.Children.Add(sharedEdgesCheck);
        deviceControlStack.Children.Add(Caption("Shared edges sit between two displays (e.g. a monitor wired to both this PC and another). Enabling this lets you bind them, but depending on cursor speed the app may not catch the edge before Windows hands the pointer to the other display."));
        deviceControlStack.Children.Add(new TextBlock { Text = "Cross a bound edge to take control. Hold Ctrl-Alt-Win to return.", FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        deviceControlGroup.Content = deviceControlStack;
        stack.Children.Add(deviceControlGroup);

        var startupGroup = new GroupBox { Header = "Startup", Margin = new Thickness(0, 8, 0, 0) };
        var startupStack = new StackPanel();
        var launchCheck = new CheckBox { Content = "Launch at login" };
        // Launch at login is bound OneWay only for display; the write goes through
        // SetLaunchAtLogin on Click instead of through the binding.
        launchCheck.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(AppState.LaunchAtLogin)) { Source = _state, Mode = BindingMode.OneWay });
        launchCheck.Click += (_, _) => _state.SetLaunchAtLogin(launchCheck.IsChecked == true);
        startupStack.Children.Add(launchCheck);
        var autoConnectCheck = BoundCheckBox("Auto-connect paired dongles", nameof(AppState.AutoConnect), new Thickness(0, 6, 0, 0));
        startupStack.Children.Add(autoConnectCheck);
        var autoCaptureCheck = BoundCheckBox("Auto-capture on launch", nameof(AppState.AutoCapture), new Thickness(0, 6, 0, 0));
        startupStack.Children.Add(autoCaptureCheck);
        startupGroup.Content = startupStack;
        stack.Children.Add(startupGroup);

        var shortcutsGroup = new GroupBox { Header = "Shortcuts", Margin = new Thickness(0, 8, 0, 0) };
        var shortcutsStack = new StackPanel();

        // Adds one shortcut line: the keys in a fixed 200px monospace column, with the description
        // beside them.
        void AddShortcutLine(string keys, string desc)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            line.Children.Add(new TextBlock { Text = keys, Width = 200, FontFamily = new FontFamily("Consolas"), FontSize = 11 });
            line.Children.Add(new TextBlock { Text = desc, FontSize = 11, Foreground = Brushes.Gray });
            shortcutsStack.Children.Add(line);
        }

        AddShortcutLine("Ctrl-Alt-Win-V", "Type clipboard to the active target");
        AddShortcutLine("Ctrl-Alt-Win-(1-9)", "Switch profile");
        AddShortcutLine("Ctrl-Alt-Win-Shift-(1-9)", "Control dongle N");
        AddShortcutLine("Ctrl-Alt-Win held", "Return to this PC");
        shortcutsGroup.Content = shortcutsStack;
        stack.Children.Add(shortcutsGroup);

        // The version comes from the name metadata of the running assembly.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        var versionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        versionRow.Children.Add(new TextBlock { Text = $"TargetFlow {version}", FontSize = 10, Foreground = Brushes.Gray });
        // Filled in when the update check at start finds a newer version, even with the window open.
        var update = new TextBlock { FontSize = 10, Foreground = Brushes.SteelBlue, Margin = new Thickness(8, 0, 0, 0) };
        // StringFormat wraps the AvailableUpdate value, so a value of 2.1 shows as "- version 2.1
        // is available".
        update.SetBinding(TextBlock.TextProperty, new Binding(nameof(AppState.AvailableUpdate)) { Source = _state, StringFormat = "- version {0} is available" });
        versionRow.Children.Add(update);
        stack.Children.Add(versionRow);

        return Scrollable(stack);
    }
}
