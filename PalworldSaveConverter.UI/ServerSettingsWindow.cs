/*
 * Shows the Palworld server settings for one world folder as editable rows, grouped into tabs by
 * category, and writes the edits back through PalworldServerSettings. The constructor builds the
 * fixed layout, then loads the live settings. RenderSettings rebuilds the tabs and the binding
 * list whenever a document is loaded, whether live or defaults. Each editor updates its
 * ServerSettingValue as the user types or clicks, and _bindings keeps each setting paired with its
 * control so saving can copy every control's state once more before the whole set is handed to
 * SaveForWorld. The footer text reports each load, save or failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PalworldSaveConverter.Core;

namespace PalworldSaveConverter.UI;

public sealed class ServerSettingsWindow : Window
{
    private readonly string _worldPath;
    private readonly TabControl _tabControl = new();
    private readonly TextBlock _configPathTextBlock = new();
    private readonly TextBlock _statusTextBlock = new();
    private readonly Button _saveButton = new();
    /// <summary>
    /// Holds one entry per editor currently shown. It is cleared and refilled on every render, so
    /// it tracks only the latest document. The save handler takes its settings from here, not from
    /// the document.
    /// </summary>
    private readonly List<SettingControlBinding> _bindings = [];

    public ServerSettingsWindow(string worldPath)
    {
        _worldPath = worldPath;
        Title = "Palworld Server Settings";
        Width = 980;
        Height = 720;
        MinWidth = 780;
        MinHeight = 560;
        Background = Brush.Parse("#F4F1EA");
        // Loading is not inside a try block here, unlike the load-defaults handler, so an
        // exception from LoadForWorld leaves the constructor and the window is not created.
        Content = BuildContent();
        LoadSettings();
    }

    private Control BuildContent()
    {
        // With "Auto * Auto", the header and footer take their natural height and the tab control
        // in row 1 gets all the remaining space.
        var root = new Grid
        {
            Margin = new Thickness(22),
            RowDefinitions = new RowDefinitions("Auto * Auto")
        };

        var header = new StackPanel
        {
            Spacing = 7,
            Margin = new Thickness(0, 0, 0, 16)
        };
        header.Children.Add(new TextBlock
        {
            Text = "Palworld Server Settings",
            FontSize = 24,
            FontWeight = FontWeight.SemiBold
        });
        _configPathTextBlock.Foreground = Brush.Parse("#4B5563");
        _configPathTextBlock.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(_configPathTextBlock);
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        Grid.SetRow(_tabControl, 1);
        root.Children.Add(_tabControl);

        // The status text is docked left and wraps, and the button row is docked right and aligned
        // right, so long messages wrap instead of pushing the buttons away.
        var footer = new DockPanel
        {
            Margin = new Thickness(0, 16, 0, 0)
        };
        _statusTextBlock.Foreground = Brush.Parse("#4B5563");
        _statusTextBlock.TextWrapping = TextWrapping.Wrap;
        DockPanel.SetDock(_statusTextBlock, Dock.Left);
        footer.Children.Add(_statusTextBlock);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var loadDefaultsButton = StyledButton("Load Defaults");
        loadDefaultsButton.Click += LoadDefaultsButton_Click;
        _saveButton.Content = "Save Settings";
        StyleButton(_saveButton);
        _saveButton.Click += SaveButton_Click;
        var closeButton = StyledButton("Close");
        // Close discards any unsaved edits without asking.
        closeButton.Click += (_, _) => Close();
        buttons.Children.Add(loadDefaultsButton);
        buttons.Children.Add(_saveButton);
        buttons.Children.Add(closeButton);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        return root;
    }

    private void LoadSettings()
    {
        var document = PalworldServerSettings.LoadForWorld(_worldPath);
        RenderSettings(document);
        _statusTextBlock.Text = "Loaded live settings with defaults filling missing values. Stop the server before saving.";
    }

    /// <summary>
    /// The tabs and bindings are cleared first so that no control tied to a previous document's
    /// setting objects survives into the next save. GroupBy keeps the document's setting order
    /// within each category, and OrderBy sorts the tabs by category name. For example, settings in
    /// "Server" and "Gameplay" give a Gameplay tab followed by a Server tab.
    /// </summary>
    private void RenderSettings(ServerSettingsDocument document)
    {
        _configPathTextBlock.Text = document.ConfigPath;
        _tabControl.Items.Clear();
        _bindings.Clear();

        foreach (var group in document.Settings
                     .GroupBy(setting => setting.Definition.Category)
                     .OrderBy(group => group.Key))
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(14),
                Spacing = 12
            };

            foreach (var setting in group)
            {
                panel.Children.Add(CreateSettingRow(setting));
            }

            _tabControl.Items.Add(new TabItem
            {
                Header = group.Key,
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    Content = panel
                }
            });
        }
    }

    /// <summary>
    /// Column 0 is a fixed 290 units wide and holds the display name, the key in a monospace font
    /// and the description. The editor fills column 1, and a bottom border separates one row from
    /// the next.
    /// </summary>
    private Control CreateSettingRow(ServerSettingValue setting)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("290 *")
        };

        var labels = new StackPanel
        {
            Margin = new Thickness(0, 0, 18, 0),
            Spacing = 3
        };
        labels.Children.Add(new TextBlock
        {
            Text = setting.Definition.DisplayName,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        labels.Children.Add(new TextBlock
        {
            Text = setting.Definition.Key,
            Foreground = Brushes.DimGray,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        labels.Children.Add(new TextBlock
        {
            Text = setting.Definition.Description,
            Foreground = Brushes.DimGray,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(labels, 0);
        row.Children.Add(labels);

        var editor = CreateEditor(setting);
        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);

        return new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 12),
            Child = row
        };
    }

    /// <summary>
    /// Picks the control by Kind, and every branch records a binding, so each rendered setting can
    /// be saved. Raw and every other kind that is not Boolean or Choice fall to the text box. Raw
    /// gets a taller box that accepts line breaks.
    /// </summary>
    private Control CreateEditor(ServerSettingValue setting)
    {
        switch (setting.Definition.Kind)
        {
            case ServerSettingKind.Boolean:
            {
                var checkBox = new CheckBox
                {
                    IsChecked = setting.Value.Equals("True", StringComparison.OrdinalIgnoreCase),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                checkBox.IsCheckedChanged += (_, _) =>
                    setting.Value = checkBox.IsChecked == true ? "True" : "False";
                _bindings.Add(new SettingControlBinding(setting, checkBox));
                return checkBox;
            }
            case ServerSettingKind.Choice:
            {
                var combo = new ComboBox
                {
                    ItemsSource = setting.Definition.Choices,
                    SelectedItem = setting.Value,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 32
                };
                // Clearing the selection writes an empty string into the setting.
                combo.SelectionChanged += (_, _) =>
                    setting.Value = combo.SelectedItem?.ToString() ?? string.Empty;
                _bindings.Add(new SettingControlBinding(setting, combo));
                return combo;
            }
            default:
            {
                var textBox = new TextBox
                {
                    Text = setting.Value,
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = setting.Definition.Kind == ServerSettingKind.Raw,
                    MinHeight = setting.Definition.Kind == ServerSettingKind.Raw ? 58 : 32,
                    Background = Brush.Parse("#FFFCF6")
                };
                // Updates the setting on every keystroke. A null Text becomes an empty string.
                textBox.TextChanged += (_, _) => setting.Value = textBox.Text ?? string.Empty;
                _bindings.Add(new SettingControlBinding(setting, textBox));
                return textBox;
            }
        }
    }

    /// <summary>
    /// The button is disabled while the save runs, and finally re-enables it on success and failure
    /// alike. An error is shown in the status line instead of propagating.
    /// </summary>
    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            _saveButton.IsEnabled = false;
            foreach (var binding in _bindings)
            {
                // Copies each control's current state into its setting once more, so the values
                // written match what the editors show at the moment of saving.
                binding.ApplyToSetting();
            }

            // The path that SaveForWorld returns is reported to the user as the backup location.
            var backupPath = PalworldServerSettings.SaveForWorld(_worldPath, _bindings.Select(binding => binding.Setting));
            _statusTextBlock.Text = $"Saved. Backup created: {backupPath}";
        }
        catch (Exception ex)
        {
            _statusTextBlock.Text = $"Save failed: {ex.Message}";
        }
        finally
        {
            _saveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces every editor with default values but writes nothing to disk, and any unsaved edits
    /// are lost. If LoadDefaultsForWorld throws, RenderSettings is never reached, so the current
    /// tabs stay as they were.
    /// </summary>
    private void LoadDefaultsButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var document = PalworldServerSettings.LoadDefaultsForWorld(_worldPath);
            RenderSettings(document);
            _statusTextBlock.Text = "Loaded defaults from DefaultPalWorldSettings.ini. Click Save Settings to write them.";
        }
        catch (Exception ex)
        {
            _statusTextBlock.Text = $"Load defaults failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Creates a button and gives it the shared look. _saveButton already exists as a field, so
    /// StyleButton is called on it directly.
    /// </summary>
    private static Button StyledButton(string text)
    {
        var button = new Button
        {
            Content = text
        };
        StyleButton(button);
        return button;
    }

    /// <summary>
    /// Sets the height, padding and dark colours shared by all three footer buttons.
    /// </summary>
    private static void StyleButton(Button button)
    {
        button.MinHeight = 34;
        button.Padding = new Thickness(14, 7);
        button.Background = Brush.Parse("#263238");
        button.Foreground = Brushes.White;
    }

    /// <summary>
    /// Pairs a setting with the editor created for it, so ApplyToSetting can read the control back
    /// before saving.
    /// </summary>
    private sealed class SettingControlBinding(ServerSettingValue setting, Control control)
    {
        public ServerSettingValue Setting { get; } = setting;

        /// <summary>
        /// Copies each editor's current state back into its setting, for every editor kind that has
        /// a live change handler. A control of any other type, or a drop-down with nothing selected
        /// (a value that is not one of its choices), leaves the value untouched.
        /// </summary>
        public void ApplyToSetting()
        {
            Setting.Value = control switch
            {
                CheckBox checkBox => checkBox.IsChecked == true ? "True" : "False",
                ComboBox comboBox => comboBox.SelectedItem?.ToString() ?? Setting.Value,
                TextBox textBox => textBox.Text ?? string.Empty,
                _ => Setting.Value
            };
        }
    }
}
