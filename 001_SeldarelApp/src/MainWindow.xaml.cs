/*
 * Shows one profile's contacts in a grid, filtered by search text, band, mode and a local-date
 * range, and switches between the live log and a recycle bin of soft-deleted contacts. The window
 * holds the current profile and its open logbook. Each change goes through the logbook and then
 * RefreshContacts, which rereads the contacts, rebuilds the band and mode choices and calls
 * ApplyFilters to rebuild the visible rows. The _initializing flag stops ApplyFilters and the
 * profile-switch handler from reacting while controls are filled from code. Exports write the
 * filtered rows to a temporary file in a Reports folder, then move it to a unique final name.
 */
using Seldarel.Core;
using Seldarel.Integrations;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XamlAnimatedGif;

namespace Seldarel.App;

public partial class MainWindow : Window
{
    private readonly PortableStore _store;
    private UserProfile _profile;
    /// <summary>
    /// The open logbook for _profile; it is replaced on a profile switch and disposed when the
    /// window closes.
    /// </summary>
    private ProfileLogbook _logbook;
    /// <summary>
    /// The last set read from the logbook. Both the log view and the recycle-bin view are filtered
    /// from it by IsDeleted, so switching views does not reread.
    /// </summary>
    private List<Contact> _contacts = new();
    /// <summary>
    /// Rows bound to the grid, newest first; export writes exactly these rows.
    /// </summary>
    private List<ContactRow> _visible = new();
    /// <summary>
    /// Starts true so that selection events raised while the constructor fills the controls are
    /// ignored until setup ends.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// False shows the contact log, true shows the recycle bin.
    /// </summary>
    private bool _recycle;

    public MainWindow(PortableStore store, UserProfile profile, ProfileLogbook logbook)
    {
        _store = store; _profile = profile; _logbook = logbook;
        InitializeComponent();
        // The Help button is added in code to the panel that holds LogbookButton; if that parent
        // is not a Panel, the button is not shown.
        var help = new Button { Content = "Help / User guide", ToolTip = "Open the offline user guide (F1)" };
        help.SetResourceReference(StyleProperty, "SidebarButton"); help.Click += (_, _) => new HelpWindow { Owner = this }.ShowDialog();
        (LogbookButton.Parent as Panel)?.Children.Add(help);
        // MinWidth and MinHeight are clamped first, so a larger minimum cannot push the window
        // back past the work area after Width and Height are clamped.
        MinWidth = Math.Min(MinWidth, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(MinHeight, SystemParameters.WorkArea.Height);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        ReloadProfiles(); _initializing = false; RefreshContacts();
        // The lambda reads the field when the window closes, so it disposes whichever logbook is
        // current after any profile switches.
        Closed += (_, _) => _logbook.Dispose();
    }

    private void ReloadProfiles()
    {
        // The flag is saved and restored, so this stays silent during the constructor and later
        // returns the flag to false.
        var wasInitializing = _initializing; _initializing = true;
        ProfileSelector.ItemsSource = _store.GetProfiles();
        // The match is by Id because the reloaded list need not hold the same object as _profile;
        // with no match, the selection becomes null.
        ProfileSelector.SelectedItem = ((IEnumerable<UserProfile>)ProfileSelector.ItemsSource).FirstOrDefault(p => p.Id == _profile.Id);
        _initializing = wasInitializing;
        ProfileSummary.Text = $"{_profile}  ·  {TimeZoneInfo.FindSystemTimeZoneById(_profile.TimeZoneId).DisplayName}";
        ProfileSummary.ToolTip = ProfileSummary.Text;
        Title = $"Evnodor 73 — {_profile}";
    }

    private void RefreshContacts()
    {
        try
        {
            _contacts = _logbook.GetContacts(true);
            // This unites bands used by non-deleted contacts with the preset list, drops blanks,
            // dedupes ignoring case and sorts. For example, contacts with "20m" and "20M" plus a
            // preset "20m" give one entry, the first one seen.
            var bands = _contacts.Where(c => !c.IsDeleted).Select(c => c.Band).Concat(Choices.Bands).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList();
            var modes = _contacts.Where(c => !c.IsDeleted).Select(c => c.Mode).Concat(Choices.Modes).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList();
            // The old selections are kept so a rebuild leaves them in place; if a value is no
            // longer offered, the filter falls back to its "All" entry.
            var oldBand = BandFilter.SelectedItem as string;
            var oldMode = ModeFilter.SelectedItem as string;
            // This suppresses ApplyFilters while both ItemsSource and SelectedItem are reassigned,
            // so filtering runs once at the end.
            _initializing = true;
            BandFilter.ItemsSource = new[] { "All bands" }.Concat(bands).ToList();
            BandFilter.SelectedItem = bands.Contains(oldBand ?? "") ? oldBand : "All bands";
            ModeFilter.ItemsSource = new[] { "All modes" }.Concat(modes).ToList();
            ModeFilter.SelectedItem = modes.Contains(oldMode ?? "") ? oldMode : "All modes";
            _initializing = false;
            ApplyFilters();
        }
        catch (Exception ex)
        {
            // After a read failure all cached lists are cleared, so no contacts from an earlier
            // profile or read stay visible.
            _initializing = false; _contacts = new(); _visible = new(); ContactsGrid.ItemsSource = _visible; ExportButton.IsEnabled = false; UpdateSelection();
            StatusText.Text = "Logbook could not be read. No previous profile data is displayed.";
            UiActions.Error(this, ex, "Unable to read logbook");
        }
    }
    private void ApplyFilters()
    {
        if (_initializing) return;
        var query = SearchBox.Text.Trim();
        var band = BandFilter.SelectedItem as string; var mode = ModeFilter.SelectedItem as string;
        // The view picks live or deleted contacts; every later filter narrows this set further.
        IEnumerable<Contact> contacts = _contacts.Where(c => c.IsDeleted == _recycle);
        // A contact is kept if the query appears, ignoring case, anywhere in any of these seven
        // fields.
        if (query.Length > 0) contacts = contacts.Where(c => Contains(c.CallSign,query)||Contains(c.Name,query)||Contains(c.Notes,query)||Contains(c.City,query)||Contains(c.State,query)||Contains(c.Country,query)||Contains(c.GridSquare,query));
        if (!string.IsNullOrEmpty(band) && band != "All bands") contacts = contacts.Where(c => c.Band.Equals(band,StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(mode) && mode != "All modes") contacts = contacts.Where(c => c.Mode.Equals(mode,StringComparison.OrdinalIgnoreCase));
        // Both date bounds are inclusive and are compared in the profile's time zone. For example,
        // 02:00 UTC in a zone five hours behind UTC is 21:00 on the previous local day, so it
        // counts for that earlier date.
        if (FromDate.SelectedDate is { } from) contacts = contacts.Where(c => TimeService.ToLocal(c.ContactTimeUtc,_profile.TimeZoneId).Date >= from.Date);
        if (ThroughDate.SelectedDate is { } through) contacts = contacts.Where(c => TimeService.ToLocal(c.ContactTimeUtc,_profile.TimeZoneId).Date <= through.Date);
        _visible = contacts.OrderByDescending(c => c.ContactTimeUtc).Select(c => new ContactRow(c, _profile.TimeZoneId)).ToList();
        ContactsGrid.ItemsSource = _visible;
        // The total counts the current view before any filters, which gives the "shown of total"
        // text and chooses the empty-state message.
        var total = _contacts.Count(c => c.IsDeleted == _recycle);
        TotalContacts.Text = total.ToString("N0");
        TotalLabel.Text = _recycle ? "DELETED CONTACTS" : "CONTACTS IN THIS PROFILE";
        FilterCount.Text = $"{_visible.Count:N0} of {total:N0} contacts";
        EmptyPanel.Visibility = _visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A total of zero means the view itself is empty; otherwise the filters have excluded
        // every contact.
        EmptyTitle.Text = total == 0 ? _recycle ? "The recycle bin is empty." : "Your next contact starts here." : "No contacts match these filters.";
        EmptySubtitle.Text = total == 0 ? _recycle ? "Deleted contacts stay here until you restore them." : "Select New contact to record your first QSO." : "Try another search, or clear the filters.";
        ExportButton.IsEnabled = !_recycle && _visible.Count > 0; UpdateSelection();
    }
    /// <summary>
    /// Both arguments must be non-null, or string.Contains throws.
    /// </summary>
    private static bool Contains(string value, string search) => value.Contains(search, StringComparison.OrdinalIgnoreCase);
    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilters();
    /// <summary>
    /// The flag is held while each control is reset, so there is one ApplyFilters at the end. Index
    /// 0 is the "All" entry added by RefreshContacts.
    /// </summary>
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    { _initializing = true; SearchBox.Clear(); BandFilter.SelectedIndex = 0; ModeFilter.SelectedIndex = 0; FromDate.SelectedDate = null; ThroughDate.SelectedDate = null; _initializing = false; ApplyFilters(); }
    private void NewContact_Click(object sender, RoutedEventArgs e)
    {
        // The start time is taken before the editor opens and passed to it.
        var start = DateTimeOffset.UtcNow;
        try { if (new ContactEditorWindow(_profile,_logbook,null,start){Owner=this}.ShowDialog()==true) { RefreshContacts(); StatusText.Text = "Contact saved. Repeat QSOs are separate records."; } }
        catch (Exception ex) { UiActions.Error(this, ex, "Unable to open contact editor"); }
    }
    private void Edit_Click(object sender, RoutedEventArgs e) => EditSelected();
    private void EditSelected()
    {
        // Editing is offered only in the live view.
        if (!_recycle && ContactsGrid.SelectedItem is ContactRow row) try { if (new ContactEditorWindow(_profile,_logbook,row.Contact){Owner=this}.ShowDialog()==true) { RefreshContacts(); StatusText.Text = "Contact updated."; } } catch (Exception ex) { UiActions.Error(this, ex, "Unable to complete action"); }
    }
    /// <summary>
    /// Only double-clicks that land inside a data row open the editor; clicks on headers or empty
    /// space are ignored.
    /// </summary>
    private void ContactsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) { if (ItemsControl.ContainerFromElement(ContactsGrid,e.OriginalSource as DependencyObject) is DataGridRow) EditSelected(); }
    private void ContactsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();
    private void UpdateSelection()
    {
        // The call-sign lookup works in both views; edit and delete work only in the log, and
        // restore only in the recycle bin.
        var has=ContactsGrid.SelectedItem is ContactRow; EditButton.IsEnabled = has&&!_recycle; DeleteButton.IsEnabled=has&&!_recycle; QrzButton.IsEnabled=has; RestoreContactButton.IsEnabled=has&&_recycle;
    }
    private void Qrz_Click(object sender, RoutedEventArgs e) { if (ContactsGrid.SelectedItem is ContactRow row) UiActions.OpenQrz(row.Contact.CallSign, this); }
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_recycle || ContactsGrid.SelectedItem is not ContactRow row) return;
        if (!UiActions.Confirm(this,$"Move the contact with {row.CallSign} on {row.LocalTime} to the recycle bin?\n\nYou can restore it from the recycle bin.","Delete contact?")) return;
        try { _logbook.SoftDeleteContact(row.Contact.Id); RefreshContacts(); StatusText.Text = "Contact moved to the recycle bin."; } catch (Exception ex) { UiActions.Error(this, ex, "Unable to complete action"); }
    }
    private void RestoreContact_Click(object sender, RoutedEventArgs e)
    { if (ContactsGrid.SelectedItem is not ContactRow row) return; try { _logbook.RestoreContact(row.Contact.Id); RefreshContacts(); StatusText.Text="Contact restored to the contact log."; } catch (Exception ex) { UiActions.Error(this, ex, "Unable to complete action"); } }
    private void Logbook_Click(object sender, RoutedEventArgs e) => SetRecycle(false);
    private void Recycle_Click(object sender, RoutedEventArgs e) => SetRecycle(true);
    private void SetRecycle(bool recycle)
    { _recycle=recycle; PageTitle.Text=recycle?"Recycle bin":"Contact log"; EditButton.Visibility=DeleteButton.Visibility=recycle?Visibility.Collapsed:Visibility.Visible; RestoreContactButton.Visibility=recycle?Visibility.Visible:Visibility.Collapsed; ApplyFilters(); }
    private void ProfileSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made from code and reselection of the current profile are ignored.
        if (_initializing || ProfileSelector.SelectedItem is not UserProfile selected || selected.Id==_profile.Id) return;
        // On cancel, ReloadProfiles puts the selector back on the current profile; its flag guard
        // keeps this handler from running again.
        if (!UiActions.Confirm(this,$"You are currently using {_profile}.\n\nSwitch to {selected}?","Switch profiles?")) { ReloadProfiles(); return; }
        // A null result means the new logbook could not be opened, so the current profile stays in
        // use.
        var next = UiActions.OpenLogbook(this,_store,selected); if (next==null) { ReloadProfiles(); return; }
        // The old logbook is disposed only after the new one has opened.
        _logbook.Dispose(); _logbook=next; _profile=selected;
        // The old rows are cleared first, so if the next read fails, no contacts from the old
        // profile remain visible.
        _contacts = new(); _visible = new(); ContactsGrid.ItemsSource = _visible;
        // The order is selector, view, filters, then data. ClearFilters_Click filters the empty
        // list, and RefreshContacts then fills it.
        ReloadProfiles(); SetRecycle(false); ClearFilters_Click(this,new RoutedEventArgs()); RefreshContacts(); StatusText.Text = $"Now using {_profile}.";
    }
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var editor = new ProfileEditorWindow(_store,_profile){Owner=this}; if (editor.ShowDialog()!=true) return;
        // ApplyFilters runs again because a changed time zone alters local dates and the date
        // filtering.
        try { _profile=editor.Profile; ReloadProfiles(); ApplyFilters(); StatusText.Text="Profile settings saved."; } catch (Exception ex) { UiActions.Error(this, ex, "Unable to save profile settings"); }
    }
    private void CreateProfile_Click(object sender, RoutedEventArgs e)
    {
        var editor = new ProfileEditorWindow(_store){Owner=this}; if (editor.ShowDialog()!=true) return;
        // Selecting the new profile raises ProfileSelector_SelectionChanged, which asks the user
        // to confirm before switching.
        try { var created=editor.Profile; ReloadProfiles(); ProfileSelector.SelectedItem=((IEnumerable<UserProfile>)ProfileSelector.ItemsSource).FirstOrDefault(p=>p.Id==created.Id); } catch (Exception ex) { UiActions.Error(this, ex, "Unable to create profile"); }
    }
    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        try { _logbook.Backup(); StatusText.Text="Backup created successfully."; UiActions.Message(this,"Backup created successfully.\n\nFind your backup in the app folder under:\nData → Users → your profile folder → Backups","Backup complete",MessageBoxImage.Information); } catch (Exception ex) { UiActions.Error(this, ex, "Backup failed"); }
    }
    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog{Title="Choose a backup for the current profile",Filter="SQLite backups (*.db;*.sqlite;*.bak)|*.db;*.sqlite;*.bak|All files (*.*)|*.*",CheckFileExists=true};
        if (dialog.ShowDialog(this)!=true) return;
        if (!UiActions.Confirm(this,$"Restore this backup into {_profile}?\n\nThe current contacts will be replaced by the backup's contacts. A safety snapshot of the current database is preserved before replacement.\n\n{dialog.FileName}","Restore logbook backup?")) return;
        try { _logbook.RestoreBackup(dialog.FileName); RefreshContacts(); StatusText.Text="Backup restored. A pre-restore recovery snapshot was preserved."; } catch (Exception ex) { UiActions.Error(this, ex, "Restore failed"); }
    }
    /// <summary>
    /// The formats are the context menu's items; each item's Tag carries the format string read by
    /// ExportFormat_Click.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e) { ExportButton.ContextMenu.PlacementTarget=ExportButton; ExportButton.ContextMenu.IsOpen=true; }
    private void ExportFormat_Click(object sender, RoutedEventArgs e)
    {
        if (_recycle || sender is not MenuItem menuItem || menuItem.Tag is not string format || _visible.Count==0) return;
        // Only four formats are accepted; "adi" and "adx" both go through ExportAdif in the
        // default branch.
        if (format is not ("xlsx" or "csv" or "adi" or "adx")) return; string? temporaryPath=null;
        try
        {
            var reportsFolder=Path.Combine(AppContext.BaseDirectory,"Reports"); Directory.CreateDirectory(reportsFolder);
            // The name uses the call sign, or the display name if the call sign is blank.
            // Characters other than letters, digits, '-' and '_' become '_', up to 40 characters.
            // For example, "K1 ABC/P" becomes "K1_ABC_P".
            var safe=new string((string.IsNullOrWhiteSpace(_profile.CallSign)?_profile.DisplayName:_profile.CallSign).Select(c=>char.IsLetterOrDigit(c)||c=='-'||c=='_'?c:'_').Take(40).ToArray());
            if (string.IsNullOrWhiteSpace(safe)) safe="Profile";
            var baseName=$"Seldarel-{safe}-{DateTime.Now:yyyyMMdd-HHmmss}";
            // A GUID-based temporary name keeps a half-written export from taking a final report
            // name.
            temporaryPath=Path.Combine(reportsFolder,$".export-{Guid.NewGuid():N}.{format}");
            var contacts=_visible.Select(r=>r.Contact).ToList();
            switch(format){case "xlsx":ExportService.ExportExcel(temporaryPath,contacts,_profile);break;case "csv":ExportService.ExportCsv(temporaryPath,contacts,_profile);break;default:ExportService.ExportAdif(temporaryPath,contacts,_profile);break;}
            // The move never overwrites. If the target exists, it retries with -2, -3 and so on;
            // for example, with "X.csv" and "X-2.csv" present, the file becomes "X-3.csv". Other
            // IO errors leave the loop, and the finally block deletes the temporary file.
            var path=Path.Combine(reportsFolder,baseName+"."+format); var suffix=2; while(true){try{File.Move(temporaryPath,path,false);break;}catch(IOException) when(File.Exists(path)){path=Path.Combine(reportsFolder,$"{baseName}-{suffix}.{format}");}suffix++;}
            // Clearing the path stops the finally block from deleting the moved report.
            temporaryPath=null;
            StatusText.Text=$"Exported {contacts.Count:N0} contacts."; UiActions.Message(this,$"Exported {contacts.Count:N0} contacts to:\n\n{path}","Export complete",MessageBoxImage.Information);
        }
        catch (Exception ex) { UiActions.Error(this, ex, "Export failed"); }
        finally { if (temporaryPath!=null) try { File.Delete(temporaryPath); } catch (IOException){} catch (UnauthorizedAccessException){} }
    }
    private void About_Click(object sender, RoutedEventArgs e)
        => UiActions.Message(this,"Evnodor 73\nPortable amateur-radio contact logging\nPrototype 0.1.0\n\nYour logs and profiles remain beside the executable in Data. No passwords or radio integration are included. Profiles provide organization, not access security.\n\nAuto Fill uses Callook and supports US call signs only. It requires internet and stores no lookup cache. QRZ opens separately in your browser.\n\nExcel, CSV, ADI and ADX exports use the currently filtered results. Local reports use your profile's time zone; ADIF contact times use UTC.\n\nAlways close the application before removing a USB drive. Keep backups on another drive.\n\nKeyboard: Ctrl+N new contact · Ctrl+F search · double-click a row to edit.\n\nData location:\n"+_store.DataPath,"About Evnodor 73",MessageBoxImage.Information);
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F1 is handled before the modifier check, so it works with any modifiers held.
        if (e.Key==Key.F1) { e.Handled=true; new HelpWindow { Owner=this }.ShowDialog(); return; }
        // Shortcuts need exactly Control; Ctrl+Shift+N, for example, does nothing.
        if (Keyboard.Modifiers!=ModifierKeys.Control) return;
        if (e.Key==Key.N) { NewContact_Click(this,new RoutedEventArgs()); e.Handled=true; }
        if (e.Key==Key.F) { SearchBox.Focus(); SearchBox.SelectAll(); e.Handled=true; }
    }
    /// <summary>
    /// A grid row that wraps a Contact and shows its time in the profile's zone, which the row
    /// stores when it is built.
    /// </summary>
    public sealed class ContactRow
    {
        private readonly string _zone;
        public ContactRow(Contact contact, string zoneId) { _zone=zoneId; Contact=contact; }
        public Contact Contact { get; } public string CallSign => Contact.CallSign; public DateTimeOffset UtcTime => Contact.ContactTimeUtc;
        public string LocalTime => TimeService.Format(Contact.ContactTimeUtc,_zone);
        /// <summary>
        /// This uses invariant culture and drops trailing zeros, so 14.0740 shows as "14.074" and
        /// 7.0 shows as "7".
        /// </summary>
        public string Frequency => Contact.FrequencyMHz.ToString("0.############################",CultureInfo.InvariantCulture);
        public string Reports => Contact.ReportSent + " / " + Contact.ReportReceived;
    }
}
