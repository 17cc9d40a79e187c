/*
 * Gathers dialog helpers shared by the windows: a three-way save prompt, message and yes/no boxes,
 * and the flow that opens a profile's logbook. When opening fails, the user chooses between
 * creating an empty logbook and restoring a backup. Each path ends with either an open logbook or
 * null after the user has been told why. It also opens the external call-sign lookup page through
 * the shell after a network check.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Seldarel.Core;

namespace Seldarel.App;

internal static class UiActions
{
    /// <summary>
    /// Returns Cancel, No or Yes for the Cancel, Discard and Save buttons. The result starts as
    /// Cancel, so closing by the title bar or Escape also counts as Cancel.
    /// </summary>
    public static MessageBoxResult AskSaveChanges(Window owner, string title, string text)
    {
        var result = MessageBoxResult.Cancel;
        var dialog = new Window { Owner = owner, Title = title, Width = 460, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var panel = new StackPanel { Margin = new Thickness(24) }; panel.Children.Add(new TextBlock { Text = text, FontSize = 20, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,24) });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        foreach (var (name, answer) in new[] { ("Cancel", MessageBoxResult.Cancel), ("Discard", MessageBoxResult.No), ("Save", MessageBoxResult.Yes) })
        {
            var b = new Button { Content = name, MinWidth = 90, Margin = new Thickness(8,0,0,0), IsCancel = answer==MessageBoxResult.Cancel };
            if (answer==MessageBoxResult.Yes) b.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            // Each lambda captures that iteration's answer, so each button reports its own answer
            // before closing the dialog.
            b.Click += (_,_) => { result = answer; dialog.Close(); }; buttons.Children.Add(b);
        }
        panel.Children.Add(buttons); dialog.Content = panel; dialog.ShowDialog(); return result;
    }

    /// <summary>
    /// Shows the exception message above a fixed note, under the given heading.
    /// </summary>
    public static void Error(Window? owner, Exception exception, string heading = "Unable to complete action") =>
        Message(owner, $"{exception.Message}\n\nYour existing data has not intentionally been discarded. If you were editing a contact, the form remains open.", heading, MessageBoxImage.Error);

    public static void Message(Window? owner, string text, string heading = "Evnodor 73", MessageBoxImage image = MessageBoxImage.Information)
    {
        if (owner is null) MessageBox.Show(text, heading, MessageBoxButton.OK, image);
        else MessageBox.Show(owner, text, heading, MessageBoxButton.OK, image);
    }

    /// <summary>
    /// No is the default button, and only an explicit Yes returns true.
    /// </summary>
    public static bool Confirm(Window? owner, string text, string heading) =>
        (owner is null
            ? MessageBox.Show(text, heading, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(owner, text, heading, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)) == MessageBoxResult.Yes;

    /// <summary>
    /// Returns null whenever no logbook could be opened, after any message has been shown.
    /// </summary>
    public static ProfileLogbook? OpenLogbook(Window? owner, PortableStore store, UserProfile profile)
    {
        try { return store.OpenProfile(profile); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // No leads to backup recovery, while Yes retries with createMissing to start an empty
            // logbook.
            if (!Confirm(owner, $"{profile.DisplayName}’s data folder or database could not be found.\n\nChoose No to recover from a backup instead. Choose Yes only if you want to start a new empty logbook for this profile.\n\n{exception.Message}", "Create replacement logbook?"))
                return RecoverLogbook(owner, store, profile, exception);
            try { return store.OpenProfile(profile, createMissing: true); } catch (Exception ex) { Error(owner, ex); return null; }
        }
        catch (Exception exception) when (exception is IOException or Microsoft.Data.Sqlite.SqliteException) { return RecoverLogbook(owner, store, profile, exception); }
        catch (Exception exception) { Error(owner, exception, "Unable to open profile"); return null; }
    }

    private static ProfileLogbook? RecoverLogbook(Window? owner, PortableStore store, UserProfile profile, Exception error)
    {
        // Declining this prompt or the file chooser returns null without touching the store.
        if (!Confirm(owner, $"The logbook could not be opened.\n\n{error.Message}\n\nWould you like to restore a backup for {profile.DisplayName}? The original files will be preserved for recovery. Choose No to leave all data unchanged.", "Recover profile from backup?")) return null;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a backup belonging to this profile", Filter = "SQLite backups (*.db;*.sqlite;*.bak)|*.db;*.sqlite;*.bak|All files (*.*)|*.*", CheckFileExists = true };
        if (owner is null ? dialog.ShowDialog() != true : dialog.ShowDialog(owner) != true) return null;
        // The restore runs before reopening, and an error from either step is shown and returns
        // null.
        try { store.RestoreProfileBackup(profile, dialog.FileName); return store.OpenProfile(profile); } catch (Exception ex) { Error(owner, ex, "Backup recovery failed"); return null; }
    }

    public static void OpenQrz(string callSign, Window owner)
    {
        try
        {
            // Only checks that a network connection is present; without one the user is told and
            // nothing is launched.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                Message(owner, "You must be connected to the internet to use this feature.");
                return;
            }
            // Shell execution hands the lookup URI to the system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Integrations.CallsignLookupService.QrzUri(callSign).AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) { Error(owner, exception, "Unable to open QRZ"); }
    }
}
