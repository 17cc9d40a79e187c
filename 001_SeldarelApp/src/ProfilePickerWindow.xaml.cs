/*
 * Shows the saved operator profiles at startup and returns the chosen one, or lets the user create
 * a new profile first. The list comes from the store on each reload, and after a creation the new
 * profile is selected by its Id. Continue, double-click and whether the Continue button is enabled
 * all depend on a UserProfile being selected.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using Seldarel.Core;
namespace Seldarel.App;
public sealed class ProfilePickerWindow : Window
{
    private readonly PortableStore _store;
    private readonly ListBox _profiles;
    private readonly Button _continue;
    public UserProfile SelectedProfile { get; private set; } = default!;
    public ProfilePickerWindow(PortableStore store)
    {
        // These controls are created first because the handlers below and Reload refer to them.
        _profiles = new ListBox { MinHeight = 120, MaxHeight = 250 };
        _continue = new Button { Content = "Continue", IsDefault = true };
        SetResourceReference(StyleProperty, typeof(Window));
        _store = store; Title = "Who is using Evnodor 73?"; Width = 580; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var panel = new StackPanel { Margin = new Thickness(30) };
        panel.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Seldarel.png")), Width = 145, Height = 145, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) });
        panel.Children.Add(new TextBlock { Text = "Who is using Evnodor 73?", FontSize = 25, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        // Children[^1] is the subtitle just added, which gets the muted foreground brush.
        panel.Children.Add(new TextBlock { Text = "Choose an operator, or create your first profile.", Margin = new Thickness(0, 0, 0, 18) }); ((TextBlock)panel.Children[^1]).SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        panel.Children.Add(_profiles);
        _profiles.SelectionChanged += (_, _) => _continue.IsEnabled = _profiles.SelectedItem is UserProfile;
        // Continue ignores a double-click when nothing is selected.
        _profiles.MouseDoubleClick += (_, _) => Continue();
        // The first column takes the remaining width, so Create sits at the left while Exit and
        // Continue stay at the right.
        var buttons = new Grid { Margin = new Thickness(0, 20, 0, 0) }; buttons.ColumnDefinitions.Add(new ColumnDefinition()); buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var create = new Button { Content = "Create profile", HorizontalAlignment = System.Windows.HorizontalAlignment.Left }; create.Click += Create;
        var exit = new Button { Content = "Exit", IsCancel = true, Margin = new Thickness(0, 0, 10, 0) }; Grid.SetColumn(exit, 1); Grid.SetColumn(_continue, 2); _continue.SetResourceReference(StyleProperty, "PrimaryButton"); _continue.Click += (_, _) => Continue();
        buttons.Children.Add(create); buttons.Children.Add(exit); buttons.Children.Add(_continue); panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var help = new Button { Content = "Help / User guide", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 0) };
        // Added after the button row, so it appears below it.
        help.Click += (_, _) => new HelpWindow { Owner = this }.ShowDialog(); panel.Children.Add(help);
        MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width; Reload();
    }
    /// <summary>
    /// Selects the profile whose Id matches selectId, or else the first one. Reload(newId) picks
    /// the new profile and Reload() picks the first. An empty store leaves nothing selected and
    /// Continue disabled.
    /// </summary>
    private void Reload(Guid? selectId = null)
    {
        var values = _store.GetProfiles();
        _profiles.ItemsSource = values;
        _profiles.SelectedItem = values.FirstOrDefault(p => selectId.HasValue && p.Id == selectId.Value) ?? values.FirstOrDefault();
        _continue.IsEnabled = _profiles.SelectedItem is UserProfile;
    }
    private void Continue()
    {
        if (_profiles.SelectedItem is not UserProfile profile) return;
        // SelectedProfile must be set first, because setting DialogResult closes the window and
        // ends ShowDialog.
        SelectedProfile = profile; DialogResult = true;
    }
    private void Create(object sender, RoutedEventArgs e)
    {
        var editor = new ProfileEditorWindow(_store, null) { Owner = this };
        // A cancelled editor leaves the list as it was.
        if (editor.ShowDialog() != true) return;
        // Reading profiles can fail in the store, so the error is reported here rather than
        // escaping the click handler.
        try { Reload(editor.Profile.Id); }
        catch (Exception ex) { UiActions.Error(this, ex, "Unable to create profile"); }
    }
}
