/*
 * Builds a modal form for creating a new operator profile or editing an existing one. Save checks
 * the fields and writes through the store: it creates when no profile was passed in and updates
 * otherwise. A JSON snapshot of the fields, taken at the end of construction, lets the closing
 * handler tell whether anything changed. An untouched form closes silently, while a changed one
 * asks whether to save, discard or stay.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Seldarel.Core;

namespace Seldarel.App;

public sealed partial class ProfileEditorWindow : Window
{
    private readonly TextBox _name;
    private readonly TextBox _call;
    private readonly ComboBox _zone;
    /// <summary>
    /// Null means create mode; otherwise it supplies the Id kept when the profile is updated.
    /// </summary>
    private readonly UserProfile? _original;
    private readonly PortableStore _store;
    /// <summary>
    /// The serialized field values from when the form opened, compared with the current ones on
    /// close.
    /// </summary>
    private string _initialState;
    /// <summary>
    /// Set once a save succeeds or the user chooses Discard, so the next close skips the prompt.
    /// </summary>
    private bool _approvedClose;
    /// <summary>
    /// Only a successful save assigns this, so read it only after ShowDialog returns true.
    /// </summary>
    public UserProfile Profile { get; private set; } = default!;

    public ProfileEditorWindow(PortableStore store, UserProfile? profile = null)
    {
        _store = store; _original = profile;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = profile is null ? "Create profile" : "Profile settings"; Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(30) };
        _name = new TextBox { Text = profile?.DisplayName ?? "" };
        _call = new TextBox { Text = profile?.CallSign ?? "" };
        // A new profile starts in this computer's zone; an edited one keeps the zone it has.
        var zones = TimeZoneInfo.GetSystemTimeZones();
        // If the stored zone Id is not among this system's zones, nothing is selected and saving
        // asks for a zone.
        _zone = new ComboBox { ItemsSource = zones, DisplayMemberPath = nameof(TimeZoneInfo.DisplayName), SelectedItem = zones.FirstOrDefault(z => z.Id == (profile?.TimeZoneId ?? TimeZoneInfo.Local.Id)) };
        AddField(panel, "Display name*", _name);
        AddField(panel, "Your call sign (optional)", _call);
        AddField(panel, "Time zone*", _zone);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90, Margin = new Thickness(0, 0, 10, 0) };
        var save = new Button { Content = profile is null ? "Create profile" : "Save settings", IsDefault = true };
        save.SetResourceReference(StyleProperty, "PrimaryButton"); save.Click += Save;
        buttons.Children.Add(cancel); buttons.Children.Add(save); panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        MaxHeight = SystemParameters.WorkArea.Height;
        Closing += OnClosing;
        // Taken only once the fields hold their opening values, so an untouched form closes
        // without asking.
        _initialState = Fingerprint();
    }

    /// <summary>
    /// Adds a styled label and then the control; any margin the control had is replaced with an
    /// 18-unit bottom gap.
    /// </summary>
    internal static void AddField(Panel panel, string label, FrameworkElement control)
    {
        var text = new TextBlock { Text = label };
        text.SetResourceReference(StyleProperty, "FieldLabel");
        panel.Children.Add(text);
        control.Margin = new Thickness(0, 0, 0, 18);
        panel.Children.Add(control);
    }

    /// <summary>
    /// Setting DialogResult closes the window, and the flag set in TrySave lets that close through
    /// the unsaved-changes check.
    /// </summary>
    private void Save(object sender, RoutedEventArgs e) { if (TrySave()) DialogResult = true; }
    private bool TrySave()
    {
        if (string.IsNullOrWhiteSpace(_name.Text)) { UiActions.Message(this, "Enter a display name for this profile.", "Evnodor 73", MessageBoxImage.Information); _name.Focus(); return false; }
        if (_zone.SelectedItem is not TimeZoneInfo zone) { UiActions.Message(this, "Choose a time zone.", "Evnodor 73", MessageBoxImage.Information); return false; }
        try
        {
            // In create mode this Guid only fills the object, and the profile the store returns
            // becomes Profile.
            var profile = new UserProfile { Id = _original?.Id ?? Guid.NewGuid(), DisplayName = _name.Text.Trim(), CallSign = ContactRules.NormalizeCallSign(_call.Text), TimeZoneId = zone.Id };
            if (_original is null) Profile = _store.CreateProfile(profile.DisplayName, profile.CallSign, profile.TimeZoneId);
            else { _store.UpdateProfile(profile); Profile = profile; }
            _approvedClose = true;
            return true;
        }
        catch (Exception ex) { UiActions.Error(this, ex, "Profile was not saved"); return false; }
    }

    /// <summary>
    /// Uses raw text, so typing only spaces still counts as a change even though saving trims the
    /// name.
    /// </summary>
    private string Fingerprint() => JsonSerializer.Serialize(new { Name = _name.Text, Call = _call.Text, Zone = (_zone.SelectedItem as TimeZoneInfo)?.Id });

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_approvedClose || Fingerprint() == _initialState) return;
        var answer = UiActions.AskSaveChanges(this, "Unsaved profile", "Save changes to this operator profile?");
        if (answer == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (answer == MessageBoxResult.No) { _approvedClose = true; return; }
        // A failed save has already shown its message, so the close is only cancelled.
        if (!TrySave()) { e.Cancel = true; return; }
        // The close in progress carries no true result, so it is cancelled and DialogResult is set
        // on a later dispatcher turn. That second close passes the check above because TrySave set
        // _approvedClose.
        e.Cancel = true;
        Dispatcher.BeginInvoke(() => DialogResult = true);
    }
}
