/*
 * Loads the rooms from the database and builds the practice-selection part of the settings screen
 * from them. When the database can't be reached, the lookup fails, or it returns no rooms, a
 * message is shown and the screen is locked: login and scanning are turned off and only the cancel
 * button stays usable. Otherwise one checkbox is made for each run of rooms that share an English
 * description. Rooms without that description are listed as a warning. The shared
 * `_practicesAvailable` and `_practicesChecked` strings are read to restore earlier ticks and then
 * rebuilt from the checkboxes. A check for an available camera runs last and can lock the screen
 * again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Microsoft.Win32;
using Rectangle = System.Drawing.Rectangle;
using static SelviNo.Data.LanguageResources;


namespace SelviNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs its steps in a fixed order: database lookup, room-to-checkbox building, text for
        /// the settings box, then the camera check. Each failure path ends by hiding the practice
        /// panels, showing the cancel button, shrinking the status row to one pixel and disabling
        /// login, so a later step can overrule an earlier success but not undo a lock.
        /// </summary>
        private async void GetAllKamers()
        {
            StatusText.Visibility = Visibility.Hidden;
            PatientImage.Visibility = Visibility.Collapsed;

            using OleDbConnection cnn = new OleDbConnection(_currentConnection);
            try
            {
                // The list is fetched only while the flag is true. An empty result clears the flag
                // so that the block below treats "no rooms" the same way as an unreachable
                // database.
                if (_isDatabaseAvailable == true)
                {
                    AllKamers = await Data.PatientService.GetAllKamers(_currentConnection);

                    if (AllKamers.Count == 0)
                    {
                        _isDatabaseAvailable = false;
                    }
                }
                if (_isDatabaseAvailable == false)
                {
                    // Before the connection string is shown, everything between "Password=" and
                    // the next "Data" (or the end) is replaced by "NVT;". With
                    // "…Password=abc;Data Source=x" the text becomes "…Password=NVT;Data Source=x".
                    // A string without "Password=" holds no password and is kept as it is.
                    int i = _currentConnection.IndexOf("Password=");
                    if (i != -1)
                    {
                        string firstPart = _currentConnection.Substring(0, i + 9);
                        i = _currentConnection.IndexOf("Data", i);
                        string secondPart = i == -1 ? string.Empty : _currentConnection.Substring(i);
                        _currentConnection = firstPart + "NVT;" + secondPart;
                    }

                    // The message is built after the masking, so the text shown never contains the
                    // password. The field itself is overwritten with the masked text and keeps it
                    // from then on.
                    string message = string.Format("De database met provider\n\n{0}\n\nis niet beschikbaar\n\nEr is daarom geen kamer beschikbaar", _currentConnection);
                    MessageBox.Show(message, "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The message box shows the shorter text. The welcome text on the settings
                    // screen also gets the extra line asking the user to contact system
                    // administration.
                    message += "\n\nNeem contact op met systeembeheer of met MeldaVik om dit probleem op te lossen";
                    SettingsWelcomeText.Text = message;

                    // The children are copied with `ToList` before looping, because removing an
                    // element from the live collection while enumerating it would throw an
                    // `InvalidOperationException`.
                    foreach (UIElement child in SettingsWelcomeDockPanel.Children.Cast<UIElement>().ToList())
                    {
                        if (child is RichTextBox richTextBox && richTextBox.Name == "SettingsRichTextBox")
                        {
                            SettingsWelcomeDockPanel.Children.Remove(child);
                        }
                    }
                    StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                    StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Collapsed;
                    GridColumnRight.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.IsEnabled = true;
                    SettingsPracticesDockPanel.Visibility = Visibility.Collapsed;
                    // A one-pixel row height hides the status row while leaving it in the grid
                    // layout. Disabling login and clearing `_isScanningEnabled` together keep the
                    // scanner from starting without rooms.
                    GridMainRowStatus.Height = new GridLength(1, GridUnitType.Pixel);
                    InloggenButton.IsEnabled = false;
                    _isScanningEnabled = false;
                    Mouse.OverrideCursor = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception from the lookup takes the same masking, message and lock-down steps
                // as an unavailable database, after its message is written to the log.
                SafeLog("GetAllKamers: " + ex.Message);

                int i = _currentConnection.IndexOf("Password=");
                if (i != -1)
                {
                    string firstPart = _currentConnection.Substring(0, i + 9);
                    i = _currentConnection.IndexOf("Data", i);
                    string secondPart = i == -1 ? string.Empty : _currentConnection.Substring(i);
                    _currentConnection = firstPart + "NVT;" + secondPart;
                }

                string message = string.Format("De database met provider\n\n{0}\n\nis niet beschikbaar\n\nEr is daarom geen kamer beschikbaar", _currentConnection);
                MessageBox.Show(message, "MeldaVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                message += "\n\nNeem contact op met systeembeheer of met MeldaVik om dit probleem op te lossen";
                SettingsWelcomeText.Text = message;

                foreach (UIElement child in SettingsWelcomeDockPanel.Children.Cast<UIElement>().ToList())
                {
                    if (child is RichTextBox richTextBox && richTextBox.Name == "SettingsRichTextBox")
                    {
                        SettingsWelcomeDockPanel.Children.Remove(child);
                    }
                }
                StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Collapsed;
                GridColumnRight.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Visible;
                CancelButton.IsEnabled = true;
                SettingsPracticesDockPanel.Visibility = Visibility.Collapsed;
                GridMainRowStatus.Height = new GridLength(1, GridUnitType.Pixel);
                InloggenButton.IsEnabled = false;
                _isScanningEnabled = false;
                Mouse.OverrideCursor = null;
                return;
            }

            Mouse.OverrideCursor = null;

            // Counters for rooms without an English description and for checkboxes made.
            // `aantalZonderPraktijknaamKamers` collects one "id - Dutch description" line per
            // unnamed room, and `currentPracticeName` holds the last name that got a checkbox.
            int aantalZonderPraktijknaam = 0;
            int aantalMetPraktijknaam = 0;
            string aantalZonderPraktijknaamKamers = string.Empty;
            string currentPracticeName = string.Empty;

            if (AllKamers == null || AllKamers.Count == 0)
            {
                var paragraph = new Paragraph();
                Run run = new Run(_practicesAvailable + "\n\n");
                run.FontSize = 20;
                run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                paragraph.Inlines.Add(run);
                run = new Run("Er zijn geen kamers gevonden in de database" + "\nSluit de QR-code lezer, benoem binnen MeldaVik de locatie en herstart de QR-code lezer");
                run.FontSize = 18;
                run.FontStyle = FontStyles.Italic;
                run.Foreground = new SolidColorBrush(Colors.Red);
                paragraph.Inlines.Add(run);
                // This applies font size 20 to whatever is selected in the result box. The runs
                // built here carry their own sizes.
                new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                // The result box is emptied and given a new document, so that only the settings
                // box shows the no-rooms notice.
                this.ResultRichTextBox.Document.Blocks.Clear();
                ResultRichTextBox.Document = new FlowDocument();

                SettingsRichTextBox.Document.Blocks.Add(paragraph);
                SettingsRichTextBox.Visibility = Visibility.Visible;

                StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Collapsed;
                GridColumnRight.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Visible;
                CancelButton.IsEnabled = true;
                SettingsPracticesDockPanel.Visibility = Visibility.Collapsed;
                GridMainRowStatus.Height = new GridLength(1, GridUnitType.Pixel);
                InloggenButton.IsEnabled = false;
                _isScanningEnabled = false;
                return;
            }

            // The label is removed from the panel so that the panel holds only the checkboxes
            // added below. The named field still refers to it, and it is put back at the top of
            // the panel where it is made visible.
            foreach (UIElement child in StackPanelPracticesAvailable.Children.Cast<UIElement>().ToList())
            {
                if (child is Label label && label.Name == "SelectCheckOnPracticeLabel")
                {
                    StackPanelPracticesAvailable.Children.Remove(child);
                }
            }

            StatusText.Text = "Kamers worden geladen...";
            // A layout pass is forced so the status text is measured before the room loop starts.
            this.StatusText.UpdateLayout();

            // A checkbox is added only when a room's trimmed English name differs from the name of
            // the previous checkbox, so only adjacent equal names merge. For example, names A, A,
            // B, A give three boxes: A, B, A.
            foreach (Data.Kamer kamer in AllKamers)
            {
                // The progress bar moves one step for each room, and one more step at the end of
                // the method.
                UpdateProgressBar(WaitingProgressBar.Value + 1);

                // Null, empty or all-whitespace English descriptions count as unnamed. These rooms
                // add a line to the warning list and never get a checkbox.
                if (string.IsNullOrEmpty(kamer.Room_Description_English?.Trim()))
                {
                    aantalZonderPraktijknaamKamers = aantalZonderPraktijknaamKamers +
                        kamer.Room_Room_ID.ToString() + " - " +
                        kamer.Room_Description_Dutch + "\n";
                    aantalZonderPraktijknaam++;
                }
                else
                {
                    // The comparison uses the trimmed name, but the checkbox shows the name
                    // untrimmed, and that untrimmed text is what goes into the joined strings
                    // below.
                    if (currentPracticeName != kamer.Room_Description_English.Trim())
                    {
                        CheckBox checkBox = new CheckBox();
                        checkBox.Content = kamer.Room_Description_English;
                        checkBox.Margin = new System.Windows.Thickness(5);
                        // The previous selection is restored by looking for the whole name between
                        // " en " separators in the joined string, so a name contained in a longer
                        // checked name does not count as checked.
                        bool isChecked = (" en " + _practicesChecked + " en ").Contains(" en " + kamer.Room_Description_English + " en ");
                        checkBox.IsChecked = isChecked;
                        checkBox.FontSize = 16;
                        // The handlers are attached after `IsChecked` is set, so restoring the
                        // previous selection does not raise them.
                        checkBox.Checked += CheckBoxChecked;
                        checkBox.Unchecked += CheckBoxUnchecked;
                        checkBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                        checkBox.VerticalAlignment = VerticalAlignment.Center;
                        checkBox.VerticalContentAlignment = VerticalAlignment.Center;
                        this.StackPanelPracticesAvailable.Children.Add(checkBox);
                        currentPracticeName = kamer.Room_Description_English.Trim();
                        aantalMetPraktijknaam++;
                    }
                }
            }

            // Both strings are rebuilt from the checkboxes alone, each name followed by " en ".
            // With boxes A (ticked) and B, the results are "A en B en " and "A en ".
            _practicesAvailable = string.Empty;
            _practicesChecked = string.Empty;
            // The loop index is 1-based and reads element `i - 1`. The type test skips any child
            // that is not a checkbox.
            for (int i = 1; i <= StackPanelPracticesAvailable.Children.Count; i++)
            {
                if (StackPanelPracticesAvailable.Children[i - 1] is CheckBox checkBox)
                {
                    _practicesAvailable = _practicesAvailable + checkBox.Content.ToString() + " en ";
                    if (checkBox.IsChecked == true)
                    {
                        _practicesChecked = _practicesChecked + checkBox.Content.ToString() + " en ";
                    }
                }
            }

            this.SettingsRichTextBox.Document.Blocks.Clear();
            SettingsRichTextBox.Document = new FlowDocument();
            string s = string.Empty;
            Paragraph paragraph2 = new Paragraph();
            if (_practicesAvailable != string.Empty)
            {
                // The last four characters, the trailing " en ", are cut off. For example, "A en B
                // en " becomes "A en B".
                _practicesAvailable = _practicesAvailable.Substring(0, _practicesAvailable.Length - 4);

                // Mixed case, where some rooms are named and some are not. Both lists and a red
                // warning are shown, the checkbox panel is hidden, and login and scanning are
                // switched off, because the room check needs every location to be named.
                if (aantalZonderPraktijknaamKamers != string.Empty)
                {
                    if (aantalMetPraktijknaam == 1)
                    {
                        s = "Kamer met locatiebenoeming:\n\n";
                    }
                    else
                    {
                        s = "Kamers met locatiebenoeming:\n\n";
                    }
                    s = s + _practicesAvailable;
                    s = s + "\n\n";
                    Run run = new Run(s);
                    run.FontSize = 20;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    if (aantalZonderPraktijknaam > 1)
                    {
                        s = "De volgende kamers hebben geen locatiebenoeming:\n\n" + aantalZonderPraktijknaamKamers;
                    }
                    else
                    {
                        s = "De volgende kamer heeft geen locatiebenoeming:\n\n" + aantalZonderPraktijknaamKamers;
                    }
                    s = s + "\n";
                    run = new Run(s);
                    run.FontSize = 20;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    s = "De controle op een kamer of locatie kan NIET worden gedaan indien de locatie niet benoemd is";
                    s = s + "\nSluit de QR-code lezer, benoem binnen MeldaVik de locatie en herstart de QR-code lezer";
                    run = new Run(s);
                    run.FontSize = 18;
                    run.FontStyle = FontStyles.Italic;
                    run.Foreground = new SolidColorBrush(Colors.Red);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    StackPanelPracticesAvailable.Visibility = Visibility.Hidden;
                    StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Hidden;
                    this.ResultRichTextBox.Document.Blocks.Clear();
                    ResultRichTextBox.Document = new FlowDocument();

                    SettingsRichTextBox.Document.Blocks.Add(paragraph2);
                    SettingsRichTextBox.Visibility = Visibility.Visible;

                    InloggenButton.IsEnabled = false;
                    _isScanningEnabled = false;
                }
                else
                {
                    // Every room is named here, so the label removed earlier is put back at index
                    // 0, above the checkboxes.
                    StackPanelPracticesAvailable.Children.Insert(0, SelectCheckOnPracticeLabel);
                    SelectCheckOnPracticeLabel.Visibility = Visibility.Visible;
                }

                // The label text is chosen by the number of checkboxes made: one, or more than
                // one.
                if (aantalMetPraktijknaam == 1)
                {
                    SelectCheckOnPracticeLabel.Content = "Onderstaande praktijknaam is beschikbaar:";
                }
                else
                {
                    SelectCheckOnPracticeLabel.Content = "Onderstaande praktijknamem zijn beschikbaar";
                }

                // Only with ticked practices and no unnamed rooms is the selection accepted. The
                // trailing " en " is cut, for example "A en " becomes "A", and
                // `_practicesAvailable` is narrowed to just the ticked names.
                if (_practicesChecked != string.Empty && aantalZonderPraktijknaamKamers == string.Empty)
                {
                    _practicesChecked = _practicesChecked.Substring(0, _practicesChecked.Length - 4);
                    SettingsWelcomeText.Text = string.Format(Data.LanguageResourcesBase.Welcome_In, _practicesChecked);
                    _practicesAvailable = _practicesChecked;
                }
                else
                {
                    // If nothing is ticked, or the mixed case was found, a generic welcome and a
                    // "not selected" notice are shown instead. The "\n\n" separator is added only
                    // when the paragraph already holds runs from the mixed-case branch.
                    SettingsWelcomeText.Text = string.Format(Data.LanguageResourcesBase.Welcome_In, Data.LanguageResourcesBase.Welcome_In_Practice);
                    s = "";
                    if (paragraph2.Inlines.Count > 0)
                    {
                        s = s + "\n\n";
                    }
                    s = s + Data.LanguageResourcesBase.Practice_NotSelected;
                    Run run = new Run(s);
                    run.FontSize = 20;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    s = Data.LanguageResourcesBase.Practice_NoLocation;
                    run = new Run(s);
                    run.FontSize = 18;
                    run.FontStyle = FontStyles.Italic;
                    run.Foreground = new SolidColorBrush(Colors.Red);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    SettingsRichTextBox.Document.Blocks.Add(paragraph2);
                    SettingsRichTextBox.Visibility = Visibility.Visible;

                    // In the mixed case the whole selection area is collapsed as in the other
                    // failure paths. In both cases login stays disabled until a practice is
                    // chosen.
                    if (aantalZonderPraktijknaamKamers != string.Empty)
                    {
                        StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                        StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Collapsed;
                        GridColumnRight.Visibility = Visibility.Collapsed;
                        CancelButton.Visibility = Visibility.Visible;
                        CancelButton.IsEnabled = true;
                        SettingsPracticesDockPanel.Visibility = Visibility.Collapsed;
                        GridMainRowStatus.Height = new GridLength(1, GridUnitType.Pixel);
                    }
                    InloggenButton.IsEnabled = false;
                }
            }
            else
            {
                // No checkbox was made, so every room lacked an English description. The text
                // explains that the rooms are in use but that no location has been named.
                StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                if (AllKamers.Count == 0)
                {
                    s = "Er is geen kamer benoemd\n\n";
                    Run run = new Run(s);
                    run.FontSize = 20;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    s = "De controle op een kamer of locatie kan NIET worden gedaan indien die niet aanwezig is";
                    s = s + "\nSluit de QR-code lezer, benoem binnen MeldaVik de locatie en herstart de QR-code lezer";
                    run = new Run(s);
                    run.FontSize = 18;
                    run.FontStyle = FontStyles.Italic;
                    run.Foreground = new SolidColorBrush(Colors.Red);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                    StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Collapsed;
                    GridColumnRight.Visibility = Visibility.Collapsed;
                    CancelButton.Visibility = Visibility.Visible;
                    CancelButton.IsEnabled = true;
                    SettingsPracticesDockPanel.Visibility = Visibility.Collapsed;
                    GridMainRowStatus.Height = new GridLength(1, GridUnitType.Pixel);
                    InloggenButton.IsEnabled = false;
                    _isScanningEnabled = false;
                }
                else
                {
                    // Singular or plural is chosen from the total room count, which here equals
                    // the number of unnamed rooms.
                    if (AllKamers.Count == 1)
                    {
                        s = "De volgende kamer is in gebruik, er is geen locatiebenoeming gedaan:\n\n";
                    }
                    else
                    {
                        s = "De volgende kamers zijn in gebruik, er is geen locatiebenoeming gedaan:\n\n";
                    }
                    // The final "\n" of the list is cut. The list holds at least one line here,
                    // because every room in a non-empty list went into it.
                    s = s + aantalZonderPraktijknaamKamers.Substring(0, aantalZonderPraktijknaamKamers.Length - 1);

                    Run run = new Run(s);
                    run.FontSize = 20;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                    // This guidance is shown in dark blue rather than red, and login is not
                    // disabled on this path.
                    s = "\n\nIndien er meer dan 1 locatie in gebruik is dient per kamer de locatie te worden benoemd in MeldaVik\n";
                    s = s + "Sluit in dat geval de QR-code lezer, benoem binnen MeldaVik de locatie en herstart de QR-code lezer";
                    run = new Run(s);
                    run.FontSize = 18;
                    run.FontStyle = FontStyles.Italic;
                    run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                    paragraph2.Inlines.Add(run);
                    new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);
                }

                SettingsRichTextBox.Document.Blocks.Add(paragraph2);
                SettingsRichTextBox.Visibility = Visibility.Visible;
            }

            // The camera check runs whatever the room outcome was. It first clears the text of the
            // settings box, then adds the camera notice to `paragraph2` and locks the screen as in
            // the other failure paths.
            if (AvailableCameras == null || AvailableCameras.Count == 0)
            {
                new System.Windows.Documents.TextRange(SettingsRichTextBox.Document.ContentStart, SettingsRichTextBox.Document.ContentEnd).Text = string.Empty;

                StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                StatusBarCameraLabel.Content = "Camera niet beschikbaar";
                s = "Er is geen camera actief op deze computer\n\n";
                Run run = new Run(s);
                run.FontSize = 20;
                run.Foreground = new SolidColorBrush(Colors.DarkBlue);
                paragraph2.Inlines.Add(run);
                new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                s = "Sluit de QR-code lezer, stel binnen Windows de camera ter beschikking en herstart de QR-code lezer";
                run = new Run(s);
                run.FontSize = 18;
                run.FontStyle = FontStyles.Italic;
                run.Foreground = new SolidColorBrush(Colors.Red);
                paragraph2.Inlines.Add(run);
                new System.Windows.Documents.TextRange(ResultRichTextBox.Selection.Start, ResultRichTextBox.Selection.End).ApplyPropertyValue(System.Windows.Documents.TextElement.FontSizeProperty, 20.0);

                SettingsRichTextBox.Document.Blocks.Add(paragraph2);
                SettingsRichTextBox.Visibility = Visibility.Visible;

                StackPanelPracticesAvailable.Visibility = Visibility.Collapsed;
                StackPanelPracticesAvailableScrollViewer.Visibility = Visibility.Collapsed;
                GridColumnRight.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Visible;
                CancelButton.IsEnabled = true;
                SettingsPracticesDockPanel.Visibility = Visibility.Collapsed;
                GridMainRowStatus.Height = new GridLength(1, GridUnitType.Pixel);
                InloggenButton.IsEnabled = false;
                _isScanningEnabled = false;
            }

            // A practice name set in the options replaces any welcome text chosen above.
            if (!string.IsNullOrEmpty(OptionsPracticeNameText.Text))
            {
                SettingsWelcomeText.Text = OptionsPracticeNameText.Text;
            }
            // Any state other than `Collapsed`, including `Hidden`, becomes `Visible`. A collapse
            // made by one of the failure branches stays in place.
            if (SettingsPracticesDockPanel.Visibility != Visibility.Collapsed)
            {
                SettingsPracticesDockPanel.Visibility = Visibility.Visible;
            }
            UpdateProgressBar(WaitingProgressBar.Value + 1);
        }
    }
}
