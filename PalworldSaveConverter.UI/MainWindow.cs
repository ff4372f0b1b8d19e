/*
 * Builds the converter's single window in code and connects its buttons to the Core converter. The
 * world folder path in a text box drives player detection, conversion, server settings updates and
 * the settings dialog. The path is written to a text file under the user's application data folder
 * when it is set by browsing or detection, before each action, and on close. It is read back
 * during construction. Detected player IDs fill a combo box whose selection fills the new GUID
 * box, while the old GUID box starts at the converter's default. Results and caught exceptions go
 * to a timestamped, read-only log.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PalworldSaveConverter.Core;

namespace PalworldSaveConverter.UI;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Per-user preferences folder. It is created lazily by SaveCurrentWorldPath, not at startup.
    /// </summary>
    private static readonly string PreferencesDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PalworldSaveConverter");

    /// <summary>
    /// Holds only the last world folder path that existed when saved, as trimmed plain text.
    /// </summary>
    private static readonly string WorldPathPreferencePath = Path.Combine(PreferencesDirectory, "world-path.txt");

    /// <summary>
    /// The conversion and server-settings handlers share this one converter instance, while
    /// detection and player listing call static members of the same type.
    /// </summary>
    private readonly PalworldSaveConverter.Core.PalworldSaveConverter _converter = new();
    private readonly TextBox _worldPathTextBox = new();
    private readonly TextBox _oldGuidTextBox = new();
    private readonly TextBox _newGuidTextBox = new();
    private readonly ComboBox _detectedPlayersComboBox = new();
    private readonly CheckBox _backupCheckBox = new();
    private readonly TextBox _logTextBox = new();
    private readonly Button _convertButton = new();
    private readonly Button _updateServerSettingsButton = new();
    private readonly Button _openServerSettingsButton = new();

    public MainWindow()
    {
        Title = "Palworld Save Converter";
        Width = 980;
        Height = 650;
        MinWidth = 860;
        MinHeight = 600;
        Background = Brush.Parse("#F4F1EA");
        Content = BuildContent();
        // This must be set before LoadInitialWorldPath, because LoadPlayers compares detected IDs
        // against the old host ID when it picks a default new player.
        _oldGuidTextBox.Text = PalworldSaveConverter.Core.PalworldSaveConverter.DefaultOldPlayerId;
        // On close, the path is saved only if the box holds an existing directory; otherwise the
        // earlier preference stays on disk.
        Closing += (_, _) => SaveCurrentWorldPath();
        LoadInitialWorldPath();
    }

    private Control BuildContent()
    {
        // Four rows: header, path picker, the two-panel body that takes all remaining height, and
        // footer.
        var root = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("Auto Auto * Auto") };
        var header = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 20) };
        header.Children.Add(new TextBlock
        {
            Text = "Palworld Co-op Host to Dedicated Server Converter",
            FontSize = 26,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#1F2933")
        });
        header.Children.Add(new TextBlock
        {
            Text = "Palworld 1.0 mode patches the host player, Level.sav player handle, and guild links. Stop the dedicated server before converting.",
            FontSize = 14,
            Foreground = Brush.Parse("#4B5563"),
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // The text box stretches in the star column, and the buttons sit in the auto column,
        // bottom-aligned so they line up with the box rather than its label.
        var pathGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("* Auto"),
            Margin = new Thickness(0, 0, 0, 18)
        };
        var pathStack = new StackPanel { Spacing = 6 };
        pathStack.Children.Add(Label("World Folder"));
        pathStack.Children.Add(StyledTextBox(_worldPathTextBox));
        Grid.SetColumn(pathStack, 0);
        pathGrid.Children.Add(pathStack);

        var pathButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0) };
        var browseButton = StyledButton("Browse");
        browseButton.Click += BrowseButton_Click;
        var detectButton = StyledButton("Detect");
        detectButton.Click += (_, _) => DetectWorld();
        pathButtons.Children.Add(browseButton);
        pathButtons.Children.Add(detectButton);
        Grid.SetColumn(pathButtons, 1);
        pathGrid.Children.Add(pathButtons);
        Grid.SetRow(pathGrid, 1);
        root.Children.Add(pathGrid);

        // Star weights split the body about 47 to 53 between the settings panel and the log (1.05
        // versus 1.2 out of 2.25).
        var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.05* 1.2*") };
        var left = BuildLeftPanel();
        Grid.SetColumn(left, 0);
        mainGrid.Children.Add(left);
        var right = BuildLogPanel();
        Grid.SetColumn(right, 1);
        mainGrid.Children.Add(right);
        Grid.SetRow(mainGrid, 2);
        root.Children.Add(mainGrid);

        var footer = new TextBlock
        {
            Text = "Mode: Palworld 1.0 targeted conversion for co-op host to dedicated server player.",
            Foreground = Brush.Parse("#4B5563"),
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        return root;
    }

    private Control BuildLeftPanel()
    {
        // The stack reuses the field control instances, so handlers read their state directly. The
        // scroll viewer keeps lower buttons reachable when the window is at its minimum height.
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = "Player Mapping", FontSize = 18, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(Label("Old Co-op Host GUID"));
        stack.Children.Add(StyledTextBox(_oldGuidTextBox));
        stack.Children.Add(Label("New Dedicated Character GUID"));
        stack.Children.Add(StyledTextBox(_newGuidTextBox));
        stack.Children.Add(Label("Detected Player Saves"));
        _detectedPlayersComboBox.MinHeight = 34;
        _detectedPlayersComboBox.SelectionChanged += DetectedPlayersComboBox_SelectionChanged;
        stack.Children.Add(_detectedPlayersComboBox);
        _backupCheckBox.Content = "Create full backup before converting";
        // Backups are on by default, and ConvertButton_Click passes true only when IsChecked is
        // exactly true.
        _backupCheckBox.IsChecked = true;
        _backupCheckBox.Margin = new Thickness(0, 8, 0, 8);
        stack.Children.Add(_backupCheckBox);
        stack.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        stack.Children.Add(new TextBlock { Text = "Server Settings", FontSize = 18, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock
        {
            Text = "Sets DedicatedServerName so the server loads the selected world folder.",
            Foreground = Brush.Parse("#4B5563"),
            TextWrapping = TextWrapping.Wrap
        });
        _updateServerSettingsButton.Content = "Point Server to This Save";
        StyleButton(_updateServerSettingsButton);
        _updateServerSettingsButton.Click += UpdateServerSettingsButton_Click;
        stack.Children.Add(_updateServerSettingsButton);

        _openServerSettingsButton.Content = "Edit Server Settings";
        StyleButton(_openServerSettingsButton);
        _openServerSettingsButton.Click += OpenServerSettingsButton_Click;
        stack.Children.Add(_openServerSettingsButton);

        _convertButton.Content = "Convert Character";
        _convertButton.Margin = new Thickness(0, 14, 0, 0);
        StyleButton(_convertButton);
        _convertButton.Click += ConvertButton_Click;
        stack.Children.Add(_convertButton);

        return PanelFrame(new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = stack
        });
    }

    private Control BuildLogPanel()
    {
        // Read-only, so AppendLog is the only writer; wrapping keeps long paths and messages
        // within the panel width.
        _logTextBox.IsReadOnly = true;
        _logTextBox.AcceptsReturn = true;
        _logTextBox.TextWrapping = TextWrapping.Wrap;
        _logTextBox.Background = Brush.Parse("#101820");
        _logTextBox.Foreground = Brush.Parse("#E5E7EB");
        _logTextBox.FontFamily = new FontFamily("Consolas");
        _logTextBox.FontSize = 13;

        var logHeader = new TextBlock
        {
            Text = "Log",
            Foreground = Brush.Parse("#F9FAFB"),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var panel = new DockPanel();
        DockPanel.SetDock(logHeader, Dock.Top);
        panel.Children.Add(logHeader);
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _logTextBox
        });
        return new Border
        {
            BorderBrush = Brush.Parse("#D5CEC2"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Background = Brush.Parse("#101820"),
            Padding = new Thickness(16),
            Margin = new Thickness(18, 0, 0, 0),
            Child = panel
        };
    }

    /// <summary>
    /// Because it is an event handler this is async void. An empty pick, or a folder with no local
    /// path, leaves the current path and player list untouched.
    /// </summary>
    private async void BrowseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select the Palworld dedicated server world folder",
            AllowMultiple = false
        });
        // Only the first folder is used, since AllowMultiple is false.
        var selected = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            _worldPathTextBox.Text = selected;
            SaveCurrentWorldPath();
            LoadPlayers();
        }
    }

    /// <summary>
    /// Copies the chosen player ID into the new GUID box unless it matches the old host ID,
    /// compared case-insensitively, so picking the host leaves the box unchanged. When LoadPlayers
    /// clears the items, SelectedItem becomes null and the pattern check skips the update.
    /// </summary>
    private void DetectedPlayersComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_detectedPlayersComboBox.SelectedItem is string selected &&
            !selected.Equals(_oldGuidTextBox.Text, StringComparison.OrdinalIgnoreCase))
        {
            _newGuidTextBox.Text = selected;
        }
    }

    /// <summary>
    /// Runs the conversion synchronously on the UI thread. The button is disabled for the duration
    /// and re-enabled in finally, even after an error. Null text box values are passed as empty
    /// strings.
    /// </summary>
    private void ConvertButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            _convertButton.IsEnabled = false;
            // The path is saved first, so the preference matches the folder being converted even
            // if conversion then throws.
            SaveCurrentWorldPath();
            AppendLog("Starting conversion...");
            var result = _converter.ConvertHostToDedicated(
                _worldPathTextBox.Text ?? string.Empty,
                _oldGuidTextBox.Text ?? string.Empty,
                _newGuidTextBox.Text ?? string.Empty,
                _backupCheckBox.IsChecked == true);
            foreach (var message in result.Messages)
            {
                AppendLog(message);
            }
            // This header is logged even when the result lists no changed files.
            AppendLog("Changed files:");
            foreach (var file in result.ChangedFiles)
            {
                AppendLog("  " + file);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, so the stack trace is not shown to the user.
            AppendLog("ERROR: " + ex.Message);
        }
        finally
        {
            _convertButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Follows the same disable, log, re-enable pattern as conversion. The closing success line is
    /// logged only if UpdateServerSettingsForWorld returns without throwing.
    /// </summary>
    private void UpdateServerSettingsButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            _updateServerSettingsButton.IsEnabled = false;
            SaveCurrentWorldPath();
            AppendLog("Updating server settings for selected world...");
            var result = _converter.UpdateServerSettingsForWorld(_worldPathTextBox.Text ?? string.Empty);
            foreach (var message in result.Messages)
            {
                AppendLog(message);
            }
            AppendLog("Server settings updated. Start the server to load this world.");
        }
        catch (Exception ex)
        {
            AppendLog("ERROR: " + ex.Message);
        }
        finally
        {
            _updateServerSettingsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the settings editor as a modal dialog for the current path, with the path saved first.
    /// Any exception from building or showing the dialog is logged instead of propagating out of
    /// the async void handler.
    /// </summary>
    private async void OpenServerSettingsButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            SaveCurrentWorldPath();
            var dialog = new ServerSettingsWindow(_worldPathTextBox.Text ?? string.Empty);
            await dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            AppendLog("ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the converter for a default world location. On success the guess is saved, logged and
    /// used to reload players; otherwise only a log line is written and the current path is kept.
    /// </summary>
    private void DetectWorld()
    {
        var guessed = PalworldSaveConverter.Core.PalworldSaveConverter.GuessWorldPath();
        if (!string.IsNullOrWhiteSpace(guessed))
        {
            _worldPathTextBox.Text = guessed;
            SaveCurrentWorldPath();
            AppendLog("Detected world: " + guessed);
            LoadPlayers();
            return;
        }
        AppendLog("No default PalServer world folder was found.");
    }

    /// <summary>
    /// At startup a saved path wins only if it still exists as a directory; otherwise
    /// auto-detection runs. A path loaded here is not written back.
    /// </summary>
    private void LoadInitialWorldPath()
    {
        var savedPath = LoadSavedWorldPath();
        if (!string.IsNullOrWhiteSpace(savedPath) && Directory.Exists(savedPath))
        {
            _worldPathTextBox.Text = savedPath;
            AppendLog("Loaded saved world folder: " + savedPath);
            LoadPlayers();
            return;
        }

        DetectWorld();
    }

    /// <summary>
    /// Returns an empty string both when no preference file exists and when reading it fails, so
    /// callers treat both cases as no saved path.
    /// </summary>
    private static string LoadSavedWorldPath()
    {
        try
        {
            return File.Exists(WorldPathPreferencePath) ? File.ReadAllText(WorldPathPreferencePath).Trim() : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Saves only paths that currently exist as directories, so a typo or a deleted folder never
    /// overwrites a good preference. Write errors are logged rather than thrown, because this runs
    /// inside other handlers and during close.
    /// </summary>
    private void SaveCurrentWorldPath()
    {
        var path = _worldPathTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(PreferencesDirectory);
            File.WriteAllText(WorldPathPreferencePath, path);
        }
        catch (Exception ex)
        {
            AppendLog("Could not save world folder preference: " + ex.Message);
        }
    }

    /// <summary>
    /// Clearing first means a missing folder leaves the list empty rather than stale. A default
    /// selection is made only when the new GUID box is empty, so a value the user typed is not
    /// replaced. Setting SelectedItem raises the selection handler, which fills that box.
    /// </summary>
    private void LoadPlayers()
    {
        _detectedPlayersComboBox.Items.Clear();
        if (!Directory.Exists(_worldPathTextBox.Text))
        {
            return;
        }
        var players = PalworldSaveConverter.Core.PalworldSaveConverter.GetPlayerIds(_worldPathTextBox.Text);
        foreach (var player in players)
        {
            _detectedPlayersComboBox.Items.Add(player);
            AppendLog("Found player: " + player);
        }
        if (_detectedPlayersComboBox.Items.Count > 0 && string.IsNullOrWhiteSpace(_newGuidTextBox.Text))
        {
            // Example: with players [H, B] and the old box holding H in any letter case, B is
            // chosen. If every ID equals the host, FirstOrDefault yields null and players[0] is
            // selected, which the selection handler then ignores.
            var preferred = players.FirstOrDefault(playerId => !playerId.Equals(_oldGuidTextBox.Text, StringComparison.OrdinalIgnoreCase));
            _detectedPlayersComboBox.SelectedItem = preferred ?? players[0];
        }
    }

    private void AppendLog(string message)
    {
        // The whole text is reassigned for each line, so the cost grows with log length. The caret
        // is moved to the end so it follows the newest entry.
        _logTextBox.Text += $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        _logTextBox.CaretIndex = _logTextBox.Text.Length;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = FontWeight.SemiBold,
        Foreground = Brush.Parse("#1F2933")
    };

    /// <summary>
    /// Styles the given instance in place and returns it, so field controls can be added inline in
    /// one expression.
    /// </summary>
    private static TextBox StyledTextBox(TextBox textBox)
    {
        textBox.MinHeight = 34;
        textBox.Padding = new Thickness(10, 6);
        textBox.Background = Brush.Parse("#FFFCF6");
        return textBox;
    }

    private static Button StyledButton(string text)
    {
        var button = new Button { Content = text };
        StyleButton(button);
        return button;
    }

    /// <summary>
    /// Shared by StyledButton and the field buttons, so every action button has the same size and
    /// dark look.
    /// </summary>
    private static void StyleButton(Button button)
    {
        button.MinHeight = 34;
        button.Padding = new Thickness(14, 7);
        button.Background = Brush.Parse("#263238");
        button.Foreground = Brushes.White;
    }

    /// <summary>
    /// Light frame used for the left panel; the log panel builds its own dark border.
    /// </summary>
    private static Border PanelFrame(Control child) => new()
    {
        BorderBrush = Brush.Parse("#D5CEC2"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Background = Brush.Parse("#FFFCF6"),
        Padding = new Thickness(18),
        Child = child
    };
}
