/*
 * Shows a read-only, searchable user guide in a WPF window. All of its text comes from one string
 * constant. When the window is built, the constant is cut into topics at each top-level "# "
 * heading. Each topic keeps its first line as a title and the remaining text as a body. A topic
 * list on the left drives a reader on the right through SelectionChanged, and each change rebuilds
 * the reader's document with ShowTopic. The search box rebuilds the list from the full topic array
 * on every keystroke and selects the first match, which in turn updates the reader.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
namespace Seldarel.App;
/// <summary>Built-in, offline user guide that travels with the program.</summary>
public sealed class HelpWindow : Window
{
    /// <summary>
    /// The guide text uses a small markup that the parsing below depends on. A line starting with
    /// "# " begins a new topic, and the rest of that line is its title. A paragraph starting with
    /// "## " is shown as a subheading. A blank line separates paragraphs. Because this is a
    /// verbatim string, the source line breaks become the newlines the parser looks for. A "# " in
    /// the middle of a line does not start a topic, because only the sequence newline plus "# " is
    /// treated as a break.
    /// </summary>
    internal const string Manual = @"# Welcome & first contact

Evnodor 73 is a Windows logbook for amateur-radio contacts. One conversation or exchange is called a QSO. Each time you contact a station, save a new QSO, even if you have contacted that station before. Your profile keeps your log separate from other operators using this copy of the app.

The logbook, search, editing, reports, and backups work offline. Auto Fill needs internet to retrieve public information. Open in QRZ uses your web browser and needs internet to load the website. The app does not control or read your radio. Enter the frequency and operating mode yourself.

## Your first contact, step by step

1. Open Evnodor 73. Choose your profile and Continue, or choose Create profile.
2. Confirm the active operator shown in the sidebar.
3. Select New contact. The app captures the date and time at that moment.
4. Enter the OTHER station's call sign, not your own.
5. Enter the frequency, for example 14.250 MHz. Move to the next field to see the suggested band.
6. Select the mode actually used, such as SSB or FM.
7. Enter any exchanged signal reports and useful notes. Optional details can remain blank.
8. Review the date, time, frequency, and mode. Choose Save contact.

The minimum information is a call sign, valid contact date/time, positive frequency, and mode. A name, postal address, signal reports, and license class are not required. An asterisk beside a field identifies a required entry in the form.

## Example, not a real contact

Imagine a voice contact at 14.250 MHz. Enter the actual station's call sign, check the suggested 20m band, select SSB, and record the reports exchanged. Write a note such as “Discussed portable antennas.” Save once. If you speak again tomorrow, use New contact again instead of editing today's entry.

# Profiles & settings

## Create a profile

Display name identifies the operator in the profile selector. It is required. Your call sign is optional in profile settings; it identifies you in reports. This is different from the other station's call sign on a contact record. Select your time zone so contact entry, lists, and local reports use the time you expect.

Profiles are local to this copy of the app. There is no online registration, password, or email recovery. Anyone with access to the files and app can switch profiles. Separate profiles organize records; they do not provide private accounts.

## Switch operators

Select a different operator in the sidebar dropdown and confirm the switch. The contact list, settings, and backups then belong to the selected profile. If a contact editor is open, finish saving or discarding that edit before switching. Searches do not combine multiple profiles.

## Change settings

Open Profile settings, update the display name, call sign, or time zone, and Save settings. Changing the time zone changes how saved contact times appear; it does not change the instant when those contacts occurred. Changing your call sign does not rename your data folder.

# Contact fields: station details

## Call sign

Enter the station you contacted. Letters, numbers, and portable-call slashes are accepted. Spaces are removed and letters are saved in uppercase. For example, a portable suffix remains part of the recorded call sign. History compares the complete normalized call sign, so a call with a suffix can have a different history from the base call.

## Name and address

Name is the contacted operator's or station's name. Street address is its mailing address; City, State / province, Postal code, and Country complete that address. Use the information exchanged or accepted from a lookup. These are optional. A mailing address may differ from the station's operating location, especially for portable operation.

Country has suggestions, but you can type another value. A dropdown with an editable text area accepts typing directly in the box to the left of its arrow.

## Grid square

Enter the locator supplied by the other operator, if known. Leave it blank if unknown. Lookup information may describe a registered location rather than the actual location of a portable contact. The app does not verify a locator against the operating location.

## License class

This describes the OTHER operator's license class. Suggestions include Unknown, Technician, General, Amateur Extra, Advanced, Novice, and Other. The list is based on U.S. classes; another value can be typed for a different country. Select Unknown when you do not know. It is not a signal-strength rating.

## Notes

Notes belong to this individual QSO. Record conversation topics, equipment details, a portable location, or a reminder. Notes from an earlier QSO are not automatically copied to a new one. Notes are included in supported exports, so review them before sharing a report.

# Date, time & time zones

## When the clock is captured

New contact starts with the date and time when you pressed the button. The form is not a continuously running clock. Use the form's Now button to update it to the current time, or edit it to log a past contact.

Use a 24-hour time: 08:00 means eight in the morning; 22:00 means ten at night. Seconds are optional, for example 22:15:30. Choose a date from the calendar or enter a valid date. The time zone shown in the form comes from the active profile.

## Past contacts and future times

Past contacts are supported. A contact later than the computer's current time cannot be saved. If an expected time is rejected, check the contact date, profile time zone, and Windows clock. The app uses the computer's clock; it does not obtain a clock reading from your radio.

## Daylight saving changes

During the autumn clock change, a local time can occur twice. If asked, choose the first or second occurrence to identify the correct instant. During the spring clock change, some local times do not exist and must be corrected. The app stores contact instants in UTC, a shared time reference, then displays them in your selected zone.

Excel and CSV reports include local-time information. ADIF exports use UTC for contact times so other logbooks can interpret them consistently.

# Frequency, band & mode

## Frequency: what to type

Enter the frequency used for the contact. A bare number is always treated as MHz: 14.250 means 14.250 MHz. You may also type units, such as 14250 kHz, 14250000 Hz, or 0.01425 GHz. These examples represent the same frequency. Use a dot for the decimal separator. Enter a positive number; the field accepts frequencies beyond the suggested bands.

Do not enter 14250 alone when you mean 14250 kHz: without a unit, that means 14250 MHz. The saved list displays the frequency in MHz. Keeping the unit explicit can prevent mistakes when copying a frequency from another source.

## Why the band changes

Band is a wavelength label such as 20m or 2m. After you leave the frequency box, the app suggests a band from the frequency. It updates a blank band or the previous automatic suggestion. A different band you selected manually is normally preserved. If the band is blank when saving, it is suggested again. Frequencies outside the built-in ranges receive Other.

For example, 14.250 MHz suggests 20m; 146.520 MHz suggests 2m. Review the band if you deliberately overrode it earlier, because that override may remain after you change frequency. Band labels organize the log; they are not permission to transmit at that frequency.

## Mode is selected by you

Mode describes how the contact was made. Choose SSB, CW, FM, AM, FT8, FT4, RTTY, PSK31, JS8, Digital, or Other, or type a more specific value. SSB, FM, and AM are voice modes; CW is Morse code; the other named options are digital modes.

Frequency does NOT automatically choose the mode in this version. A new contact initially shows SSB, so change it when appropriate. The app has no radio integration and cannot detect your radio's mode. Changing Mode updates the signal-report suggestions described in the next topic.

# Signal reports: sent & received

Sent is the report YOU gave the other station about its signal. Received is the report the OTHER station gave you about your signal. They can be different. Both fields are optional; leave them blank when no report was exchanged. Do not treat a suggested default as a measurement.

## Voice reports: SSB, FM, AM

Voice suggestions use two digits: readability from 1 to 5, followed by strength from 1 to 9. Readability 5 means fully readable; strength 9 is a very strong signal. A report of 59 means fully readable and very strong. A report of 57 keeps readability 5 but gives strength 7. Choose or type the report actually exchanged.

## CW and RTTY

These suggestions use three-digit RST reports: readability, strength, and tone. Examples include 599, 579, and 559. The final 9 describes a clean tone. Common choices are provided, but a report outside the suggestions can be typed.

## PSK31

PSK31 suggestions use RSQ: readability, strength, and quality. These also look like three-digit reports, such as 599, but the last digit refers to signal quality. Record the report exchanged by the operators rather than assuming every three-digit format has identical meaning.

## FT8, FT4, and JS8

These choices are signed signal-to-noise values in decibels (dB), such as -15, -05, +00, or +05. Use the value reported by the decoding software or exchanged with the station. Negative values are normal. +00 means zero dB; it does not mean unknown. The list suggests -30 through +20, and other values can be typed. Untouched digital defaults are blank rather than invented measurements.

## Digital, Other, and manual entry

General Digital and Other modes have no fixed report list. Click inside the box to the left of the arrow and type the report. Empty manual-only boxes display “Type manual report”; that is a visual hint, not saved text. Deleting your entry makes the hint reappear.

When you switch modes, untouched defaults may adjust. Saved reports and reports you have entered are preserved. They are not converted between formats. Check them after changing modes, and replace or clear them yourself when necessary.

# Auto Fill & QRZ

## Auto Fill, step by step

1. Enter the other station's call sign.
2. Connect to the internet and press Auto Fill.
3. Review the popup. It compares current entries with the information returned by the service.
4. Available fields start checked. Uncheck any field whose existing value you want to keep.
5. Apply the selected fields, then review the contact and save it normally.

Auto Fill uses Callook for U.S. call signs in this version. It can return a name, address details, license class, and other available public information. Not every lookup provides every field. Fields with no returned value are omitted; the lookup does not erase existing entries merely because information was unavailable.

The preview identifies whether a value is new, will replace an entry, or is unchanged. Cancel leaves your entries alone. Applying a lookup updates the open form; it does not save the contact until you choose Save contact.

## Current information versus historical information

The lookup returns current public information, which may differ from the operator's details at the date of an older contact. For a past QSO, preserve any historical details you need by unchecking those fields. Lookup does not fill the QSO frequency, time, mode, signal reports, or notes.

## Offline or unsuccessful lookup

If there is no internet, the app tells you internet is required. A service outage, unsupported call sign, or missing record can also prevent a result. Your typed data remains available, and you can complete the contact manually. If you change the call sign during a lookup, run Auto Fill again for the new call.

## Open in QRZ

This opens the call sign's QRZ page in your default browser. It is separate from Auto Fill and does not copy QRZ information into the log. The QRZ website controls which details it displays and may require its own login. You do not need a QRZ login to use the offline logbook.

# Repeat contacts, saving & QSL

## Repeat-contact history

As you enter a call sign, the editor counts matching saved, non-deleted QSOs in the active profile and shows the latest one. When editing a saved contact, that record is excluded from the previous-contact count. Open history to see earlier times, frequencies, bands, modes, and notes.

A repeat contact is valid and gets its own record. Saving a new QSO never merges it into the previous one. A possible-duplicate warning appears for the same call sign, band, and mode within one minute of an existing contact. Confirm only if you really intend to save another record.

## Save, cancel, and edit

Save contact validates the required fields before saving. If validation fails, your entries stay in the form for correction. Cancel or closing an edited form can offer Save, Discard, or Cancel: Save keeps changes, Discard abandons them, and Cancel returns to the form. To correct an existing record, select it and Edit contact, or double-click its row.

## QSL status

A QSL is confirmation of a radio contact. Use Not sent, Requested, Sent, Received, or Confirmed to track the stage relevant to you. For example, mark Requested when awaiting a requested confirmation, or Received after receiving one. This field is a manual tracking label. Changing it does not send a card or email and does not synchronize with a confirmation service.

# Search, filters & recycle bin

## Find a contact

Type part of a call sign, name, location, grid square, or note in the search box. Search ignores letter case. Band and Mode narrow the list further. From and Through limit dates in the profile's local time zone; both endpoints are included. A blank endpoint leaves that side unrestricted.

Filters work together. If a contact seems missing, choose Clear filters, confirm the active profile, and check whether you are viewing the Contact log or Recycle bin. The visible count shows how many results remain. Selecting a column header sorts the displayed list.

## Delete and recover a contact

Select a contact, click Delete, and confirm. The record moves to the Recycle bin instead of disappearing permanently. Open Recycle bin, select the record, and choose Restore selected contact to return it to the log. This is different from restoring an entire database backup.

Deleted contacts are excluded from the normal list, repeat history, and normal exports. Export and editing are disabled while viewing the Recycle bin. Restoring a single mistakenly deleted contact is usually simpler than restoring an entire older logbook.

# Export reports

## Export exactly the records you need

1. Select the correct profile and open Contact log.
2. Set search, band, mode, and date filters. Check the visible contact count.
3. Select Export results and choose the file format.
4. Wait for Export complete. The message identifies the saved file.

Export includes all currently filtered results, not just the selected row. Clear filters first to export all active contacts in the profile. Deleted records are not included. Export creates a separate file and does not remove or change the saved contacts.

## Formats

Excel (.xlsx) is a formatted workbook for reading and sharing in Excel or another compatible spreadsheet program. Excel does not need to be installed to create it.

CSV (.csv) is a plain table for spreadsheets and other tools. It does not preserve workbook styling. Spreadsheet programs may interpret values automatically when opening CSV; use their import options if you need precise column types.

ADIF text (.adi) and ADIF XML (.adx) are interchange formats for compatible amateur-radio software. Contact times are exported in UTC. Import behavior depends on the destination program. This version of Evnodor 73 exports ADIF but does not provide a general ADIF import workflow.

## Where reports go

The app creates Reports beside the running EXE on the first export. Filenames include the operator's call sign or name and a date/time. A numeric suffix separates exports made with the same name so older reports are not overwritten. On a USB drive, Reports is on that drive too.

Open the app's folder in File Explorer, then Reports. A long filename may wrap in the completion dialog; that is not an export error. During Visual Studio testing, Reports is beside the debug EXE, not necessarily beside the published copy. Exports are convenient reports, not complete backups of profiles and settings.

# Backups & restoring contacts

## Create backup

Confirm the active profile and choose Create backup. Wait for “Backup created successfully.” Find the file under Data → Users → your profile folder → Backups, inside the folder containing the app. This backup contains the selected profile's logbook, including its deleted records. It does not back up every operator's logbook or the complete application.

Profile folders currently use long unique identifiers. Do not rename those folders manually: the app uses those identifiers to locate records. User backups have Logbook in their names. Profile-registry backups have Profiles in their names and serve a different purpose.

## Automatic copies and retention

The app checks for a logbook backup for the current UTC day when opening a logbook and before changes. It creates one if needed. A backup is a snapshot, not a live copy: contacts added later may not be in it. Create a manual backup when you want a current snapshot. The newest twenty regular logbook backups are retained; older regular copies are removed. Special recovery snapshots are handled separately.

## Restore backup, step by step

1. Select the profile whose logbook you want to recover.
2. Choose Restore backup.
3. Browse to that profile's Backups folder and choose the desired Logbook backup.
4. Read the confirmation. Restoring REPLACES the current logbook contents with the snapshot; it does not merge records.
5. Confirm and check your contacts afterward. Records entered after that snapshot will not be part of the restored logbook.

The app validates the backup and its profile identity. It preserves a recovery copy of the current database before replacing it. Do not select a Profiles backup here. For a single deleted record, try Recycle bin first. If you encounter a restore error, keep the existing files intact and retain the exact error message.

## What Data / Backups contains

Data / Backups protects the shared profile registry: the profile list and settings. It is separate from Data / Users / [profile ID] / Backups, which holds that operator's logbook backups. A profile-registry snapshot alone does not contain all contacts.

A “Restore profiles and settings” action on the startup screen is planned, but is not included in this help update. The existing Restore backup button restores a contact logbook only. If the registry is damaged or missing, preserve the entire Data folder and obtain recovery assistance instead of creating replacement profiles or renaming folders.

## Keep a complete copy elsewhere

Close Evnodor 73, then copy the whole Data folder to another drive for complete data protection. Copying the entire application folder also preserves the EXE and exported Reports. Backups beside the app help with recovery from mistakes but cannot protect against losing the drive containing them.

# Portable use & file locations

The running EXE's folder is the home of this copy of Evnodor 73. It creates Data there and creates Reports when needed. A Windows shortcut still points to that EXE's folder; the shortcut's own location does not become the data location.

Data / Profiles.db stores the profile registry. Data / Users / [profile ID] contains one operator's logbook and backups. Reports contains exported files shared by this copy of the app. Keep the whole Data folder together when moving to another computer.

## Move the app

Close the app. Copy the application folder, including Data and Reports, to the destination computer or USB drive. Open the EXE from that destination. Copying only the EXE creates a separate installation without your old records. Two separate copies of Data do not synchronize or merge automatically.

Use a folder where Windows lets you create files. A read-only drive or protected folder can prevent startup, saving, backups, or reports. If using USB, close the app before removing the drive and use Windows' eject function. Only one app instance can open the same Data folder at a time.

# Troubleshooting & shortcuts

## Cannot save a contact

Read the validation message, then check the call sign, date, time, frequency units, and mode. Future times are rejected. An invalid entry stays in the editor so you can correct it. If writing fails, check that the drive is connected, writable, and has free space.

## Missing contacts or an empty profile list

Confirm which EXE you opened, which Data folder sits beside it, and which profile is active. Clear filters and check the Recycle bin. Debug and published versions may use different Data folders. Do not overwrite an existing Data folder to experiment with recovery.

## Auto Fill, reports, and backups

Auto Fill requires internet and currently supports U.S. calls through Callook. A failed lookup does not prevent manual logging. An export uses visible results, so check filters if records are missing from a report. To locate a backup, use the user's Backups folder, not Reports. The profile-registry backup folder is not accepted by the logbook restore action.

## Keyboard and help

F1 opens this guide from the main logbook. Ctrl+N opens New contact. Ctrl+F focuses the main search box. In the contact editor, Ctrl+S saves and Escape requests closing; unsaved changes may prompt you first. Tab moves between fields. Double-click a contact row to edit it.

Use the guide's Search guide box to filter topics by words such as frequency, backup, or Auto Fill. Select a topic on the left to read it. Searching filters topics; it does not change your contact log. Text in the guide can be selected and copied. The guide works offline and travels inside the program.

## Terms at a glance

QSO: one contact or exchange. Call sign: a station's identifier. Band: a frequency range labeled by wavelength. Mode: how the signal is transmitted. QSL: confirmation of a contact. UTC: a shared time reference. MHz: megahertz, a frequency unit. Profile: one local operator's settings and logbook. Export: a separate report or interchange file. Backup: a snapshot used for recovery.";

    /// <summary>
    /// Splitting on newline plus "# " leaves "## " subheadings alone, because newline plus "##"
    /// never matches the delimiter. The first topic has no newline before its "# ", so its part
    /// keeps the leading "# " until TrimStart removes it. For example, "# Welcome &amp; first
    /// contact" becomes the title "Welcome &amp; first contact".
    /// </summary>
    private readonly Topic[] _all = Manual.Split("\n# ", StringSplitOptions.RemoveEmptyEntries)
        .Select(part => part.Trim())
        .Where(part => part.Length > 0)
        .Select(part => { var i = part.IndexOf('\n'); return new Topic(part[..i].TrimStart('#', ' '), part[(i + 1)..]); })
        .ToArray();
    /// <summary>
    /// Through DisplayMemberPath, each list row shows only the Topic's Title. The whole Topic
    /// record remains the selected item, which ShowTopic receives.
    /// </summary>
    private readonly ListBox _topics = new(){DisplayMemberPath=nameof(Topic.Title)};
    /// <summary>
    /// The reader is read-only, so users can select and copy text but not edit it. A transparent
    /// background with a light foreground lets the window's dark background show through.
    /// </summary>
    private readonly RichTextBox _reader = new(){IsReadOnly=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,BorderThickness=default,Background=Brushes.Transparent,Foreground=Brushes.WhiteSmoke,Padding=new Thickness(12)};
    /// <summary>
    /// The constructor builds the whole layout in code and wires the list and search events. It
    /// then selects the first topic, so the window opens already showing content.
    /// </summary>
    public HelpWindow()
    {
        // Each dimension is capped at the screen work area. For example, on a work area 1024
        // pixels wide, the requested 1060 becomes 1024, so the window does not extend past the
        // usable screen.
        Title="Evnodor 73 — User guide";Width=Math.Min(1060,SystemParameters.WorkArea.Width);Height=Math.Min(760,SystemParameters.WorkArea.Height);
        // The dark window brush and light foreground set the color scheme that the reader and its
        // FlowDocument also follow.
        WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(20,18,14));Foreground=Brushes.WhiteSmoke;
        // The root grid has three rows: an auto-sized header, a body row that takes all remaining
        // height, and an auto-sized row for the close button.
        var root=new Grid{Margin=new Thickness(20)};root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        // The header stack holds a gold title line and a wrapped hint line beneath it. Both go
        // into the auto-height first row.
        var header=new StackPanel();header.Children.Add(new TextBlock{Text="EVNODOR 73  /  USER GUIDE",Foreground=Brushes.Gold,FontSize=25});
        // The hint line is allowed to wrap so it stays readable when the window is narrowed to fit
        // a small work area.
        header.Children.Add(new TextBlock{Text="Offline help • Select a topic or search for a word • Text can be selected and copied",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,18)});root.Children.Add(header);
        // In the body, the navigation pane has a fixed width of 260. The reader column is
        // star-sized and gets whatever width remains.
        var body=new Grid();Grid.SetRow(body,1);body.ColumnDefinitions.Add(new(){Width=new GridLength(260)});body.ColumnDefinitions.Add(new());
        // The search label and text box sit in a stack docked to the top of the DockPanel. The
        // search box is a local variable, because only the TextChanged handler below needs it.
        var nav=new DockPanel{Margin=new Thickness(0,0,18,0)};var find=new StackPanel();DockPanel.SetDock(find,Dock.Top);find.Children.Add(new TextBlock{Text="Search guide",Margin=new Thickness(0,0,0,5)});var search=new TextBox{Margin=new Thickness(0,0,0,12)};find.Children.Add(search);
        // The topic list is added last, so by default the DockPanel stretches it to fill the space
        // below the search box. Adding it in a different order would change the layout.
        nav.Children.Add(find);nav.Children.Add(_topics);body.Children.Add(nav);Grid.SetColumn(_reader,1);body.Children.Add(_reader);root.Children.Add(body);
        // With IsCancel set, pressing Escape activates this button as well, so Escape also closes
        // the guide through the same Click handler.
        var close=new Button{Content="Close guide",IsCancel=true,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,15,0,0)};close.Click+=(_,_)=>Close();Grid.SetRow(close,2);root.Children.Add(close);Content=root;
        // Any selection change redraws the reader. If the selection is cleared, SelectedItem is
        // null, the cast yields null, and ShowTopic shows its no-match text.
        _topics.SelectionChanged+=(_,_)=>ShowTopic(_topics.SelectedItem as Topic);
        // The query is split on spaces. A topic matches only if every word appears somewhere in
        // its title or body, ignoring case, in any order. For example, "auto fill" matches a topic
        // containing both "Auto" and "fill" even when they are far apart. An empty query gives no
        // words, All returns true, and every topic is listed. The first result is then selected so
        // the reader follows the filter. When nothing matches, nothing can be selected, so the
        // reader is reset to the no-match message directly.
        search.TextChanged+=(_,_)=>{var words=search.Text.Split(' ',StringSplitOptions.RemoveEmptyEntries);_topics.ItemsSource=_all.Where(t=>{var text=t.Title+" "+t.Body;return words.All(w=>text.Contains(w,StringComparison.OrdinalIgnoreCase));}).ToArray();_topics.SelectedIndex=0;if(_topics.Items.Count==0)ShowTopic(null);};
        // This must run after the SelectionChanged handler is attached. Selecting index 0 then
        // fires that handler, and the reader shows the first topic as soon as the window opens.
        _topics.ItemsSource=_all;_topics.SelectedIndex=0;
    }

    /// <summary>
    /// ShowTopic rebuilds the reader's whole document from one topic. A null topic stands for "no
    /// search results". In that case it shows a fixed title and a suggestion to shorten the search,
    /// formatted the same way as a real topic.
    /// </summary>
    private void ShowTopic(Topic? topic)
    {
        // A new FlowDocument is created on every call, so no paragraphs from the previously shown
        // topic can remain.
        var doc=new FlowDocument{FontFamily=new("Segoe UI"),FontSize=16,PagePadding=new(12),Foreground=Brushes.WhiteSmoke};
        // The title becomes the first and largest paragraph, drawn in gold to match the window
        // header.
        doc.Blocks.Add(new Paragraph(new Run{Text=topic?.Title??"No matching topics"}){FontSize=27,Foreground=Brushes.Gold});
        // Blank lines divide the body into paragraphs, and empty pieces are dropped. Numbered
        // steps that are separated by single newlines stay together in one paragraph.
        foreach(var part in (topic?.Body??"Try a shorter search, such as backup, time, frequency, or Auto Fill.").Split("\n\n",StringSplitOptions.RemoveEmptyEntries))
        {
            // Trimming removes the newline that each body still starts with, left over from
            // cutting off the title. Without it, the first paragraph would begin with a line
            // break. The "## " test is ordinal, so it matches only those exact characters at the
            // start.
            var text=part.Trim();var isHeading=text.StartsWith("## ",StringComparison.Ordinal);
            // For a subheading, the "## " marker is removed with the range starting at 3. For
            // example, "## Switch operators" is shown as "Switch operators". Subheadings are
            // larger, semibold, gold, and have an extra 18-pixel top margin to separate sections.
            // Ordinary paragraphs keep the normal style and only a 12-pixel bottom gap.
            doc.Blocks.Add(new Paragraph(new Run{Text=isHeading?text[3..]:text}){FontSize=isHeading?20:16,FontWeight=isHeading?FontWeights.SemiBold:FontWeights.Normal,Foreground=isHeading?Brushes.Gold:Brushes.WhiteSmoke,Margin=new(0,isHeading?18:0,0,12)});
        }
        // The reader is scrolled back to the top because it otherwise keeps the previous scroll
        // position, and a new topic could open partway down.
        _reader.Document=doc;_reader.ScrollToHome();
    }
    /// <summary>
    /// Topic is a private immutable record holding one topic's title and body. Its Title property
    /// name is referenced through nameof, so renaming it keeps the list binding in step.
    /// </summary>
    private sealed record Topic(string Title,string Body);
}
