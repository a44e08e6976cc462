/*
 * Browses a versioned library of event items in a WPF window. The licensed MainWindow constructor
 * gets two secure values through Backend.PCLibrary.LibraryVersion. LoadFile then reads
 * Data\LibraryData_v<version>.ngh beside the assembly, passes the bytes through
 * Backend.GeneralMethods.DecryptData with those values unless eVhandler is 0, deserializes them
 * into UIData, and fills Event_LV and a column of filter buttons. Each filter button stores its
 * caption in SearchSelectedController, which both Return-key searches read to narrow their
 * matches. Selecting a list entry shows its content in rtb_code, highlights the content search
 * text and stores the item in DescriptionItem, which the image click opens in a Description
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Frontend
{
    public partial class App : Application
    {
    }

    /// <summary>
    /// Description.xaml のインターフェイス
    /// </summary>
    public partial class Description : Window
    {
        /// <summary>
        /// Shows the description of the given item
        /// </summary>
        public Description(Backend.TclItem DescriptionItem)
        {
            // InitializeComponent must run first so that tb_description exists before its text is
            // set.
            InitializeComponent();
            // The window shows only the item's description text, read once here.
            tb_description.Text = DescriptionItem.m_TclDescription;
        }

        private void Btn_close_Click(object sender, RoutedEventArgs e)
        {
            // Closes only this description window; the main window stays open.
            Close();
        }
    }

    /// <summary>
    /// Main window of the UI application
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Folder that holds the executing assembly, set in the licensed constructor; LoadFile
        /// builds the data file path from it.
        /// </summary>
        public string getAppDir;
        public int v1;
        public int v2;
        string tbIstr;
        string tbIstr2;
        SecureString tb1str;
        /// <summary>
        /// tb3str and tb4str are filled by reference in the licensed constructor and later passed
        /// to DecryptData in LoadFile, so they must be set before any file is loaded.
        /// </summary>
        SecureString tb2str;
        SecureString tb3str;
        SecureString tb4str;

        /// <summary>
        /// Class constructor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The parameterless constructor only warns and closes, so a usable window comes only
            // from the constructor that takes a license value.
            System.Windows.MessageBox.Show("Application must be started as NXOpen extension!\nUse PostConfiguratorSourceTool.exe within NX.", "Wrong Start File", MessageBoxButton.OK, MessageBoxImage.Hand);
            this.Close();
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="license"></param>
        public MainWindow(int license)
        {
            // Only the value 1 builds the window; for any other value InitializeComponent is not
            // called and no controls or data are set up.
            if (license == 1)
            {
                InitializeComponent();
                // Location is the full path of the assembly file; the next line strips the file
                // name so that getAppDir is its folder.
                getAppDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
                getAppDir = Path.GetDirectoryName(getAppDir);

                SecureString tb1str = new SecureString();
                // The values come from the password boxes tb5 and tb6 as they stand right after
                // InitializeComponent.
                tb1str = SecuritySettings.ToSecureString(tb5.Password.ToString());
                tb2str = SecuritySettings.ToSecureString(tb6.Password.ToString());
                // LibraryVersion fills tb3str and tb4str by reference; this must happen before
                // LoadFile below, which passes them to DecryptData.
                Backend.PCLibrary.LibraryVersion(tb1str, tb2str, ref tb3str, ref tb4str);

                lbl_disclaimer.Content = "Note: The information provided by the application should not be used to overwrite the procedures in your \npost processor, only in exceptions! Update functionality can be broken by copy the procedures!\nIf you find issues please open an IR/ PR to enhance the standard libraries.";
                // The captions must keep the form "Version x.y.z", because LoadFile strips
                // "Version " and turns dots into underscores to pick the data file, so "Version
                // 5.4.0" selects LibraryData_v5_4_0.ngh.
                cb_version.Items.Add("Version 5.4.0");
                cb_version.Items.Add("Version 5.3.5");
                cb_version.Items.Add("Version 5.3.0");
                cb_version.SelectedItem = "Version 5.4.0";
                // The window starts narrow at 324 with the controller and file name fields
                // collapsed; selecting an item later widens it to 1280 and shows them, and the
                // filter buttons set it to 620.
                Width = 324;
                lbl_controllername.Visibility = Visibility.Collapsed;
                lbl_filename.Visibility = Visibility.Collapsed;
                tb_filename.Visibility = Visibility.Collapsed;
                tb_controllertype.Visibility = Visibility.Collapsed;
                // Loads the file for the version chosen above and builds the list and the filter
                // buttons.
                LoadFile();
            }
        }

        /// <summary>
        ///  SelectionChanged lists
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Event_LV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The search and filter handlers clear Event_LV, which leaves no selection; this check
            // skips that case.
            if (Event_LV.SelectedItem != null)
            {
                // Every list entry is a ListViewItem whose DataContext holds its TclItem, as built
                // in LoadFile, the filter handlers and the searches.
                Backend.TclItem selectedItem = (Backend.TclItem)((FrameworkElement)Event_LV.SelectedItem).DataContext;
                // Remembered for the description image click, which opens this item in its own
                // window.
                DescriptionItem = selectedItem;
                rtb_code.Document.Blocks.Clear();
                // Sets the document width to 1200, so the code lines are laid out at that width
                // rather than at the box width.
                rtb_code.Document.PageWidth = 1200;
                rtb_code.AppendText(selectedItem.m_TclContent);
                tb_controllertype.Text = selectedItem.m_ControllerType;
                tb_description.Text = selectedItem.m_TclDescription;
                tb_filename.Text = selectedItem.m_TclFileName;

                // With a non-empty content search string, each literal occurrence in the shown
                // code gets a red background; an empty string highlights nothing.
                if (tb_searchspecific_string.Text.Length > 0)
                {
                    rtb_code.Document.Focus();

                    // Regex.Escape makes the search text match literally, so "a.b" finds only
                    // "a.b" and not "axb".
                    var words = GetAllWordRanges(rtb_code.Document, Regex.Escape(tb_searchspecific_string.Text));

                    foreach (var word in words)
                    {
                        // Only ranges whose text equals the search string exactly, with the same
                        // case, are highlighted.
                        if (word.Text == tb_searchspecific_string.Text)
                        {
                            word.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Red);
                        }
                    }
                }

                // Widens the window to 1280 so that the code pane and the file and controller
                // fields fit; the filter handlers shrink it back to 620.
                Width = 1280;
                lbl_controllername.Visibility = Visibility.Visible;
                lbl_filename.Visibility = Visibility.Visible;
                tb_filename.Visibility = Visibility.Visible;
                tb_controllertype.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Get the words from the point of the search
        /// </summary>
        /// <param name="document"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        public static IEnumerable<TextRange> GetAllWordRanges(FlowDocument document, string pattern)
        {
            // Walks the document from its start, one context position at a time, and runs the
            // pattern on each text run it meets.
            TextPointer pointer = document.ContentStart;

            while (pointer != null)
            {
                // Only positions that face text are searched; element starts and ends are stepped
                // over.
                if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    // The run ends at the next element boundary, so a match is found only when it
                    // lies entirely inside one run.
                    string textRun = pointer.GetTextInRun(LogicalDirection.Forward);

                    MatchCollection matches = Regex.Matches(textRun, pattern);

                    foreach (Match match in matches)
                    {
                        // match.Index counts characters inside the run, so an offset from the
                        // run's start pointer gives the match start; for a run "set x 1" and the
                        // pattern "x", Index 4 and Length 1 give a one-character range.
                        TextPointer start = pointer.GetPositionAtOffset(match.Index);
                        TextPointer end = start.GetPositionAtOffset(match.Length);
                        // Results are yielded lazily, so ranges are produced as the caller
                        // iterates rather than collected first.
                        yield return new TextRange(start, end);
                    }
                }

                // Returns null past the end of the document, which ends the loop.
                pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
            }
        }

        /// <summary>
        /// Preview TextInput in search field
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tb_search_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

        }

        /// <summary>
        /// TextChanged in search field
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tb_search_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// KeyDown in search field
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tb_search_KeyDown(object sender, KeyEventArgs e)
        {
            // Runs only on Return and only once a data table is loaded; it rebuilds the list from
            // all items, not from the entries currently shown.
            if (e.Key == Key.Return && UIData != null)
            {
                Event_LV.Items.Clear();

                foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
                {
                    // The filter comes from the last clicked button: the two fixed captions are
                    // matched literally, and any other caption is compared with the item's
                    // controller type.
                    switch (SearchSelectedController)
                    {
                        case "Only Standard Commands":
                            // Event name matching ignores case by upper-casing both sides, so
                            // "drill" finds an event named "CYCLE_DRILL"; an empty search text
                            // matches every event.
                            if (item.m_TclEventName.ToUpper().Contains(tb_search.Text.ToUpper()) && item.m_ControllerType == "Standard Command")
                            {
                                ListViewItem lvi = new ListViewItem();
                                lvi.DataContext = item;
                                lvi.Content = item.m_TclEventName;
                                Event_LV.Items.Add(lvi);
                            }
                            break;
                        case "Show All":
                            if (item.m_TclEventName.ToUpper().Contains(tb_search.Text.ToUpper()))
                            {
                                ListViewItem lvi = new ListViewItem();
                                lvi.DataContext = item;
                                lvi.Content = item.m_TclEventName;
                                Event_LV.Items.Add(lvi);
                            }
                            break;
                        default:
                            // Covers the controller buttons and Pretreatment, whose captions equal
                            // the controller type stored on their items.
                            if (item.m_TclEventName.ToUpper().Contains(tb_search.Text.ToUpper()) && item.m_ControllerType == SearchSelectedController)
                            {
                                ListViewItem lvi = new ListViewItem();
                                lvi.DataContext = item;
                                lvi.Content = item.m_TclEventName;
                                Event_LV.Items.Add(lvi);
                            }
                            break;
                    }
                }
                // Sorts the entries by their Content, the event name, in ascending order.
                Event_LV.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
            }
        }

        /// <summary>
        /// Load controllers
        /// </summary>
        private void LoadControllers()
        {

        }

        /// <summary>
        /// Search for controller names and add buttons
        /// </summary>
        private void LoadFile()
        {
            // "Version 5.3.5" becomes "5.3.5" and then "5_3_5", which names the file
            // LibraryData_v5_3_5.ngh.
            string fileVersion = cb_version.SelectedItem.ToString().Replace("Version ", "");
            fileVersion = fileVersion.Replace(".", "_");

            // Clearing the buttons, the list and UIData first means a missing file for the new
            // version leaves an empty window rather than the previous version's data.
            grid_controllername.Children.Clear();
            Event_LV.Items.Clear();
            UIData = null;

            byte[] ConverterContent = null;

            // When the file is absent nothing more happens: UIData stays null, the searches ignore
            // Return and no filter buttons exist.
            if (File.Exists(getAppDir + "\\Data\\LibraryData_v" + fileVersion + ".ngh") == true)
            {
                byte[] EncryptedContent;

                // With eVhandler 0 the file is read as plain bytes; any other value passes the
                // bytes through DecryptData with tb3str and tb4str.
                if (eVhandler == 0)
                {
                    ConverterContent = File.ReadAllBytes(getAppDir + "\\Data\\LibraryData_v" + fileVersion + ".ngh");
                }
                else
                {
                    EncryptedContent = File.ReadAllBytes(getAppDir + "\\Data\\LibraryData_v" + fileVersion + ".ngh");
                    // DecryptData writes its output into ConverterContent by reference;
                    // EncryptedContent is only its input.
                    Backend.GeneralMethods.DecryptData(EncryptedContent, ref ConverterContent, tb3str, tb4str);

                }

                // The bytes are turned back into a Backend.DataTable, and a null result is treated
                // as a failed load.
                UIData = (Backend.DataTable)Backend.GeneralMethods.ByteArrayToObject(ConverterContent);

                if (UIData == null)
                {
                    // The table could not be read, so the user is told and the window closes.
                    System.Windows.MessageBox.Show("A problem was found. Application will be closed.\nPlease contact Siemens Digitial Industries Post Processor Team.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.Close();
                }
                else
                {
                    // Shows every item at first, with no filter button highlighted and
                    // SearchSelectedController left as it was.
                    Event_LV.Items.Clear();
                    foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
                    {
                        ListViewItem lvi = new ListViewItem();
                        lvi.DataContext = item;
                        lvi.Content = item.m_TclEventName;
                        Event_LV.Items.Add(lvi);
                    }
                    Event_LV.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));

                    // buttonTop is the top margin of the next button; each button adds 40, which
                    // is its height of 30 plus a gap of 10.
                    int buttonTop = 0;
                    grid_controllername.Children.Clear();
                    // The grid starts at 200, room for five buttons at tops 0, 40, 80, 120 and
                    // 160.
                    grid_controllername.Height = 200;
                    System.Windows.Controls.Button button = new System.Windows.Controls.Button();
                    button.Content = "Show All";
                    button.Name = "txtProp";
                    button.Width = 200;
                    button.Height = 30;
                    button.FontSize = 14;
                    button.VerticalContentAlignment = VerticalAlignment.Top;
                    button.HorizontalContentAlignment = HorizontalAlignment.Center;
                    Thickness buttonMargin = button.Margin;
                    buttonMargin.Left = 10;
                    buttonMargin.Top = buttonTop;
                    buttonTop = buttonTop + 40;
                    button.Margin = buttonMargin;
                    button.VerticalAlignment = VerticalAlignment.Top;
                    button.HorizontalAlignment = HorizontalAlignment.Left;
                    // This blue is the unselected color; the click handlers reset every button to
                    // it and paint only the clicked one LightSeaGreen.
                    button.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
                    button.Foreground = System.Windows.Media.Brushes.White;
                    // Show All lists every item and sets the search filter to its own caption.
                    button.Click += new System.Windows.RoutedEventHandler(ShowAll);
                    grid_controllername.Children.Add(button);

                    // Grows the grid by 40 once buttonTop passes 200: the sixth button sits at top
                    // 200, buttonTop becomes 240 and the height becomes 240, so more than five
                    // buttons give a height of 40 times their count.
                    if (buttonTop > 200)
                    {
                        grid_controllername.Height = grid_controllername.Height + 40;
                    }

                    button = new System.Windows.Controls.Button();
                    button.Content = "Only Standard Commands";
                    button.Name = "txtProp";
                    button.Width = 200;
                    button.Height = 30;
                    button.FontSize = 14;
                    button.VerticalContentAlignment = VerticalAlignment.Top;
                    button.HorizontalContentAlignment = HorizontalAlignment.Center;
                    buttonMargin = button.Margin;
                    buttonMargin.Left = 10;
                    buttonMargin.Top = buttonTop;
                    buttonTop = buttonTop + 40;
                    button.Margin = buttonMargin;
                    button.VerticalAlignment = VerticalAlignment.Top;
                    button.HorizontalAlignment = HorizontalAlignment.Left;
                    button.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
                    button.Foreground = System.Windows.Media.Brushes.White;
                    // Lists only items whose controller type is "Standard Command".
                    button.Click += new System.Windows.RoutedEventHandler(ShowStandardCommands);
                    grid_controllername.Children.Add(button);

                    if (buttonTop > 200)
                    {
                        grid_controllername.Height = grid_controllername.Height + 40;
                    }

                    // Adds one button per controller name in the table, in the table's order; each
                    // button filters on its own caption.
                    foreach (string controllerName in UIData.m_ListOfControllerNames)
                    {
                        button = new System.Windows.Controls.Button();
                        button.Content = controllerName;
                        button.Name = "txtProp";
                        button.Width = 200;
                        button.Height = 30;
                        button.FontSize = 14;
                        button.VerticalContentAlignment = VerticalAlignment.Top;
                        button.HorizontalContentAlignment = HorizontalAlignment.Center;
                        buttonMargin = button.Margin;
                        buttonMargin.Left = 10;
                        buttonMargin.Top = buttonTop;
                        buttonTop = buttonTop + 40;
                        button.Margin = buttonMargin;
                        button.VerticalAlignment = VerticalAlignment.Top;
                        button.HorizontalAlignment = HorizontalAlignment.Left;
                        button.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
                        button.Foreground = System.Windows.Media.Brushes.White;
                        // ShowOnlyController reads the controller from the button caption, so the
                        // caption must equal the items' m_ControllerType.
                        button.Click += new System.Windows.RoutedEventHandler(ShowOnlyController);
                        grid_controllername.Children.Add(button);

                        if (buttonTop > 200)
                        {
                            grid_controllername.Height = grid_controllername.Height + 40;
                        }
                    }


                    // The Pretreatment button is always last, below the controller buttons.
                    button = new System.Windows.Controls.Button();
                    button.Content = "Pretreatment";
                    button.Name = "txtProp";
                    button.Width = 200;
                    button.Height = 30;
                    button.FontSize = 14;
                    button.VerticalContentAlignment = VerticalAlignment.Top;
                    button.HorizontalContentAlignment = HorizontalAlignment.Center;
                    buttonMargin = button.Margin;
                    buttonMargin.Left = 10;
                    buttonMargin.Top = buttonTop;
                    buttonTop = buttonTop + 40;
                    button.Margin = buttonMargin;
                    button.VerticalAlignment = VerticalAlignment.Top;
                    button.HorizontalAlignment = HorizontalAlignment.Left;
                    button.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
                    button.Foreground = System.Windows.Media.Brushes.White;
                    // Lists only items whose controller type is "Pretreatment".
                    button.Click += new System.Windows.RoutedEventHandler(ShowPretreatmentCommands);
                    grid_controllername.Children.Add(button);

                    if (buttonTop > 200)
                    {
                        grid_controllername.Height = grid_controllername.Height + 40;
                    }

                }
            }
        }

        /// <summary>
        /// Loads event contents for only selected controller
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowOnlyController(object sender, EventArgs e)
        {
            // Every child of grid_controllername is a Button created in LoadFile, so the cast
            // holds; all are reset to the unselected color first.
            foreach (Button childButton in grid_controllername.Children)
            {
                childButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
            }

            var clickedButton = (Button)sender;
            string controllerName = clickedButton.Content.ToString();
            // Stored so that later Return-key searches stay limited to this controller.
            SearchSelectedController = controllerName;

            // Rebuilds the list from all items, keeping those whose controller type equals the
            // caption exactly.
            Event_LV.Items.Clear();
            foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
            {
                if (item.m_ControllerType == controllerName)
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.DataContext = item;
                    lvi.Content = item.m_TclEventName;
                    Event_LV.Items.Add(lvi);
                }
            }
            // Marks the clicked button as the active filter.
            clickedButton.Background = System.Windows.Media.Brushes.LightSeaGreen;
            Event_LV.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
            // Clearing the code pane and the detail fields and shrinking to 620 hides the previous
            // item's details, since the list now holds different entries.
            rtb_code.Document.Blocks.Clear();
            tb_filename.Text = string.Empty;
            tb_controllertype.Text = string.Empty;

            Width = 620;
            lbl_controllername.Visibility = Visibility.Collapsed;
            lbl_filename.Visibility = Visibility.Collapsed;
            tb_filename.Visibility = Visibility.Collapsed;
            tb_controllertype.Visibility = Visibility.Collapsed;

            // Both search boxes are emptied so that their text does not suggest a filter that no
            // longer applies to the new list.
            tb_search.Text = string.Empty;
            tb_searchspecific_string.Text = string.Empty;
        }

        /// <summary>
        /// Caption of the last clicked filter button, read by both Return-key searches; it starts
        /// as "Show All" and keeps its value when LoadFile reloads the data.
        /// </summary>
        public string SearchSelectedController = "Show All";

        /// <summary>
        /// Loads event contents for all controllers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowAll(object sender, EventArgs e)
        {
            // Resets and highlights the buttons in the same way as ShowOnlyController.
            foreach (Button childButton in grid_controllername.Children)
            {
                childButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
            }

            var clickedButton = (Button)sender;
            // "Show All" is matched as a literal in the searches, where it means no controller
            // restriction.
            SearchSelectedController = clickedButton.Content.ToString();

            Event_LV.Items.Clear();
            // Lists every item, with no check on controller type.
            foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
            {
                ListViewItem lvi = new ListViewItem();
                lvi.DataContext = item;
                lvi.Content = item.m_TclEventName;
                Event_LV.Items.Add(lvi);
            }
            clickedButton.Background = System.Windows.Media.Brushes.LightSeaGreen;
            Event_LV.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
            rtb_code.Document.Blocks.Clear();
            tb_filename.Text = string.Empty;
            tb_controllertype.Text = string.Empty;

            Width = 620;
            lbl_controllername.Visibility = Visibility.Collapsed;
            lbl_filename.Visibility = Visibility.Collapsed;
            tb_filename.Visibility = Visibility.Collapsed;
            tb_controllertype.Visibility = Visibility.Collapsed;

            tb_search.Text = string.Empty;
            tb_searchspecific_string.Text = string.Empty;
        }

        /// <summary>
        /// Loads event contents for standard command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowStandardCommands(object sender, EventArgs e)
        {
            foreach (Button childButton in grid_controllername.Children)
            {
                childButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
            }

            var clickedButton = (Button)sender;
            // Stores "Only Standard Commands", which the searches map to the controller type
            // "Standard Command".
            SearchSelectedController = clickedButton.Content.ToString();

            Event_LV.Items.Clear();
            foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
            {
                // The caption differs from the stored type, so the type is compared with a fixed
                // string here.
                if (item.m_ControllerType == "Standard Command")
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.DataContext = item;
                    lvi.Content = item.m_TclEventName;
                    Event_LV.Items.Add(lvi);
                }
            }
            clickedButton.Background = System.Windows.Media.Brushes.LightSeaGreen;
            Event_LV.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
            rtb_code.Document.Blocks.Clear();
            tb_filename.Text = string.Empty;
            tb_controllertype.Text = string.Empty;

            Width = 620;
            lbl_controllername.Visibility = Visibility.Collapsed;
            lbl_filename.Visibility = Visibility.Collapsed;
            tb_filename.Visibility = Visibility.Collapsed;
            tb_controllertype.Visibility = Visibility.Collapsed;

            tb_search.Text = string.Empty;
            tb_searchspecific_string.Text = string.Empty;
        }

        /// <summary>
        /// Loads event contents for pretreatment
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowPretreatmentCommands(object sender, EventArgs e)
        {
            foreach (Button childButton in grid_controllername.Children)
            {
                childButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 100, 135));
            }

            var clickedButton = (Button)sender;
            // "Pretreatment" reaches the searches' default case, where it is compared with
            // m_ControllerType like a controller name.
            SearchSelectedController = clickedButton.Content.ToString();

            Event_LV.Items.Clear();
            foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
            {
                // Items of any other controller type are skipped.
                if (item.m_ControllerType == "Pretreatment")
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.DataContext = item;
                    lvi.Content = item.m_TclEventName;
                    Event_LV.Items.Add(lvi);
                }
            }
            clickedButton.Background = System.Windows.Media.Brushes.LightSeaGreen;
            Event_LV.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Content", ListSortDirection.Ascending));
            rtb_code.Document.Blocks.Clear();
            tb_filename.Text = string.Empty;
            tb_controllertype.Text = string.Empty;

            Width = 620;
            lbl_controllername.Visibility = Visibility.Collapsed;
            lbl_filename.Visibility = Visibility.Collapsed;
            tb_filename.Visibility = Visibility.Collapsed;
            tb_controllertype.Visibility = Visibility.Collapsed;

            tb_search.Text = string.Empty;
            tb_searchspecific_string.Text = string.Empty;
        }

        /// <summary>
        /// Load in a new window the selected description item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public Backend.TclItem DescriptionItem = null;
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DescriptionItem is set only by list selection, so before any selection the click
            // does nothing.
            if (DescriptionItem != null)
            {
                // Show opens a non-modal window, so each click adds another window and the main
                // window stays usable.
                Description descriptionWindow = new Description(DescriptionItem);
                descriptionWindow.Show();
            }
        }

        /// <summary>
        /// In case of version change the list gets loaded any new
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Cb_version_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any version change reloads the whole table and rebuilds the list and the buttons
            // from the matching file.
            LoadFile();
        }

        /// <summary>
        /// Holds the deserialized table for the selected version; it is null when no file is loaded
        /// or reading failed, which the Return-key searches check.
        /// </summary>
        Backend.DataTable UIData = null;
        /// <summary>
        /// 0 means the data file is read as plain bytes; any other value, including the initial 1,
        /// sends it through DecryptData.
        /// </summary>
        int eVhandler = 1;

        /// <summary>
        /// KeyDown handler in search field for search specific string
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Tb_searchspecific_string_KeyDown(object sender, KeyEventArgs e)
        {
            // Uses the same filter rules as the event name search, but looks for the text inside
            // each item's content.
            if (e.Key == Key.Return && UIData != null)
            {
                Event_LV.Items.Clear();

                foreach (Backend.TclItem item in UIData.m_ListOfTclItems)
                {
                    switch (SearchSelectedController)
                    {
                        case "Only Standard Commands":
                            // Content matching is case-sensitive, so "Rapid" does not find
                            // "rapid"; an empty string matches every item.
                            if (item.m_TclContent.Contains(tb_searchspecific_string.Text) && item.m_ControllerType == "Standard Command")
                            {
                                ListViewItem lvi = new ListViewItem();
                                lvi.DataContext = item;
                                lvi.Content = item.m_TclEventName;
                                Event_LV.Items.Add(lvi);
                            }
                            break;
                        case "Show All":
                            if (item.m_TclContent.Contains(tb_searchspecific_string.Text))
                            {
                                ListViewItem lvi = new ListViewItem();
                                lvi.DataContext = item;
                                lvi.Content = item.m_TclEventName;
                                Event_LV.Items.Add(lvi);
                            }
                            break;
                        default:
                            if (item.m_TclContent.Contains(tb_searchspecific_string.Text) && item.m_ControllerType == SearchSelectedController)
                            {
                                ListViewItem lvi = new ListViewItem();
                                lvi.DataContext = item;
                                lvi.Content = item.m_TclEventName;
                                Event_LV.Items.Add(lvi);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Key handler for drag and move
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove must be called while the left button is down, which this handler ensures;
            // it lets the window be moved by dragging wherever this event is raised.
            this.DragMove();
        }

        /// <summary>
        /// Event handler for minimize
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Minimizes the window rather than closing it.
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Event handler for minimize
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Tg_minimzed_Click(object sender, RoutedEventArgs e)
        {
            // Has the same effect as Button_Click; both minimize the window.
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Event handler for closing application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Tg_btn_Click(object sender, RoutedEventArgs e)
        {
            // Closes the main window.
            Close();
        }
    }
}
