/*
 * Runs a WPF dialog that edits a private working copy of a vim.SyncClashesOptions object, which
 * holds status translation tables between two status sets, one typed StatusREnum and one typed
 * StatusNEnum. The constructor copies the caller's options into that copy and builds two
 * colour-coded combo box item lists. It then creates one small view-model for each table cell that
 * is shown, and each one reads and writes its (R, N) cell in the shared copy. The button handlers
 * import, reset or re-mode the copy and then rebind the whole window by resetting DataContext.
 * Only Ok_Click writes the copy back into the caller's object, so Cancel_Click and closing the
 * window discard every edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BribeRo
{
    public partial class SyncClashesOptions : Window
    {
        /// <summary>
        /// The caller's options object. It is only read in the constructor and only overwritten in
        /// Ok_Click, so it stays unchanged until the user confirms.
        /// </summary>
        private vim.SyncClashesOptions origin_options;
        /// <summary>
        /// Working copy that every binding, view-model and button handler edits. All ViewModel
        /// instances reach it through their THIS reference, so a change made by one cell is visible
        /// to the others on their next read.
        /// </summary>
        private vim.SyncClashesOptions options;

        /// <summary>
        /// One entry for an R-status combo box: the enum value to store, the label to show and the
        /// brush used both in the list and as the cell's colour.
        /// </summary>
        public class ComboBoxItemR
        {
            public vim.SyncClashesOptions.StatusREnum ValueEnum { get; set; }
            public string ValueString { get; set; }
            public System.Windows.Media.Brush ValueColor { get; set; }
        }
        /// <summary>
        /// Item source for R-status combo boxes. ViewModelN2REnum.Color indexes it by the enum's
        /// integer value, so position i must hold the entry whose ValueEnum converts to i.
        /// </summary>
        public List<ComboBoxItemR> ComboBoxListR { get; set; }
        
        /// <summary>
        /// One entry for an N-status combo box, shaped like ComboBoxItemR but for StatusNEnum
        /// values.
        /// </summary>
        public class ComboBoxItemN
        {
            public vim.SyncClashesOptions.StatusNEnum ValueEnum { get; set; }
            public string ValueString { get; set; }
            public System.Windows.Media.Brush ValueColor { get; set; }
        }
        /// <summary>
        /// Item source for N-status combo boxes. ViewModelR2NEnum.Color indexes it by
        /// (int)StatusNEnum, so list order must follow the enum's numeric order.
        /// </summary>
        public List<ComboBoxItemN> ComboBoxListN { get; set; }
        /// <summary>
        /// Binds one cell of the N-to-R table, the R status chosen for a given (indx_r, indx_n)
        /// key, to a combo box. It stores no value of its own: each get and set goes straight to
        /// the owning window's working options.
        /// </summary>
        public class ViewModelN2REnum : INotifyPropertyChanged
        {
            /// <summary>
            /// Owning window, used to reach its working options and its ComboBoxListR for colour
            /// lookup.
            /// </summary>
            private SyncClashesOptions THIS;
            /// <summary>
            /// When true, this cell belongs to the simple view and each change is followed by
            /// TranslateSimpleToAdvanced on the working options.
            /// </summary>
            private bool simple;
            private vim.SyncClashesOptions.StatusREnum indx_r;
            private vim.SyncClashesOptions.StatusNEnum indx_n;
            public vim.SyncClashesOptions.StatusREnum Value 
            {
                // Read live on every access, so after Import, SetDefault or a mode switch the cell
                // shows the new table once the binding re-reads it.
                get { return THIS.options.GetN2R(indx_r, indx_n);  }
                set 
                { 
                    // The equality check keeps a re-selection of the same value from raising
                    // change events or rerunning the simple-to-advanced translation.
                    if (THIS.options.GetN2R(indx_r, indx_n) != value)
                    {
                        THIS.options.SetN2R(indx_r, indx_n, value);
                        // Color is derived from Value, so both are announced; otherwise the combo
                        // box would keep showing the old brush.
                        NotifyPropertyChanged("Value");
                        NotifyPropertyChanged("Color");
                        // Runs after the write, so the translation sees the value just chosen.
                        // Only this cell raises notifications; other cells whose cells the
                        // translation changes refresh only when the window rebinds.
                        if (simple) THIS.options.TranslateSimpleToAdvanced();
                    }
                }
            }
            public System.Windows.Media.Brush Color
            {
                // Worked example: if GetN2R returns a value whose integer is 2, the brush comes
                // from ComboBoxListR[2]. A value outside the list's range throws
                // ArgumentOutOfRangeException.
                get { return THIS.ComboBoxListR[(int)THIS.options.GetN2R(indx_r, indx_n)].ValueColor; }
            }
            /// <summary>
            /// The key pair is fixed for the instance's life. The same pair can back several
            /// view-models, and they then share one stored cell.
            /// </summary>
            public ViewModelN2REnum(SyncClashesOptions THIS, vim.SyncClashesOptions.StatusREnum indx_r, vim.SyncClashesOptions.StatusNEnum indx_n, bool simple = false)
            {
                this.THIS = THIS;
                this.simple = simple;
                this.indx_r = indx_r; 
                this.indx_n = indx_n;
            }
            /// <summary>
            /// Raises PropertyChanged only if a binding has subscribed; with no subscriber the call
            /// does nothing.
            /// </summary>
            private void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// Mirror of ViewModelN2REnum for the R-to-N table. For its (indx_r, indx_n) key it reads
        /// and writes, through GetR2N and SetR2N, the N status that is chosen.
        /// </summary>
        public class ViewModelR2NEnum : INotifyPropertyChanged
        {
            private SyncClashesOptions THIS;
            private bool simple;
            private vim.SyncClashesOptions.StatusREnum indx_r;
            private vim.SyncClashesOptions.StatusNEnum indx_n;
            public vim.SyncClashesOptions.StatusNEnum Value
            {
                get { return THIS.options.GetR2N(indx_r, indx_n); }
                set
                {
                    // Same guard as the N-to-R setter: an unchanged value causes no notification
                    // and no translation.
                    if (THIS.options.GetR2N(indx_r, indx_n) != value)
                    {
                        THIS.options.SetR2N(indx_r, indx_n, value);
                        NotifyPropertyChanged("Value");
                        NotifyPropertyChanged("Color");
                        // Simple-view cells rebuild the advanced table right after each accepted
                        // change, as on the N-to-R side.
                        if (simple) THIS.options.TranslateSimpleToAdvanced();
                    }
                }
            }
            public System.Windows.Media.Brush Color
            {
                // Looks up the brush by the N value's integer in ComboBoxListN, so that list's
                // order and the enum's numbering must agree.
                get { return THIS.ComboBoxListN[(int)THIS.options.GetR2N(indx_r, indx_n)].ValueColor; }
            }
            /// <summary>
            /// The indx_r/indx_n order matches ViewModelN2REnum even though this cell maps R to N,
            /// so callers pass the R key first in both types.
            /// </summary>
            public ViewModelR2NEnum(SyncClashesOptions THIS, vim.SyncClashesOptions.StatusREnum indx_r, vim.SyncClashesOptions.StatusNEnum indx_n, bool simple = false)
            {
                this.THIS = THIS;
                this.simple = simple;
                this.indx_r = indx_r; 
                this.indx_n = indx_n;
            }
            private void NotifyPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }
        //translation table from N to R
        public ViewModelN2REnum N2RIgnoreNew { get; set; }
        public ViewModelN2REnum N2RIgnoreActive { get; set; }
        public ViewModelN2REnum N2RIgnoreReviewed { get; set; }
        public ViewModelN2REnum N2RIgnoreApproved { get; set; }
        public ViewModelN2REnum N2RIgnoreResolved { get; set; }
        //translation table from R to N
        public ViewModelR2NEnum R2NIgnoreNew { get; set; }
        public ViewModelR2NEnum R2NIgnoreActive { get; set; }
        public ViewModelR2NEnum R2NIgnoreReviewed { get; set; }
        public ViewModelR2NEnum R2NIgnoreApproved { get; set; }
        public ViewModelR2NEnum R2NIgnoreResolved { get; set; }
        
        /// <summary>
        /// Open group of the advanced tables. Each of these properties is created once in the
        /// constructor and then bound by the markup under its property name.
        /// </summary>
        public ViewModelN2REnum N2ROpenNew { get; set; }
        public ViewModelN2REnum N2ROpenActive { get; set; }
        public ViewModelN2REnum N2ROpenReviewed { get; set; }
        public ViewModelN2REnum N2ROpenApproved { get; set; }
        public ViewModelN2REnum N2ROpenResolved { get; set; }
        //translation table from R to N
        public ViewModelR2NEnum R2NOpenNew { get; set; }
        public ViewModelR2NEnum R2NOpenActive { get; set; }
        public ViewModelR2NEnum R2NOpenReviewed { get; set; }
        public ViewModelR2NEnum R2NOpenApproved { get; set; }
        public ViewModelR2NEnum R2NOpenResolved { get; set; }

        public ViewModelN2REnum N2RInProgressNew { get; set; }
        public ViewModelN2REnum N2RInProgressActive { get; set; }
        public ViewModelN2REnum N2RInProgressReviewed { get; set; }
        public ViewModelN2REnum N2RInProgressApproved { get; set; }
        public ViewModelN2REnum N2RInProgressResolved { get; set; }
        //translation table from R to N
        public ViewModelR2NEnum R2NInProgressNew { get; set; }
        public ViewModelR2NEnum R2NInProgressActive { get; set; }
        public ViewModelR2NEnum R2NInProgressReviewed { get; set; }
        public ViewModelR2NEnum R2NInProgressApproved { get; set; }
        public ViewModelR2NEnum R2NInProgressResolved { get; set; }

        public ViewModelN2REnum N2RSolvedNew { get; set; }
        public ViewModelN2REnum N2RSolvedActive { get; set; }
        public ViewModelN2REnum N2RSolvedReviewed { get; set; }
        public ViewModelN2REnum N2RSolvedApproved { get; set; }
        public ViewModelN2REnum N2RSolvedResolved { get; set; }
        //translation table from R to N
        public ViewModelR2NEnum R2NSolvedNew { get; set; }
        public ViewModelR2NEnum R2NSolvedActive { get; set; }
        public ViewModelR2NEnum R2NSolvedReviewed { get; set; }
        public ViewModelR2NEnum R2NSolvedApproved { get; set; }
        public ViewModelR2NEnum R2NSolvedResolved { get; set; }

        public ViewModelN2REnum N2RClosedNew { get; set; }
        public ViewModelN2REnum N2RClosedActive { get; set; }
        public ViewModelN2REnum N2RClosedReviewed { get; set; }
        public ViewModelN2REnum N2RClosedApproved { get; set; }
        public ViewModelN2REnum N2RClosedResolved { get; set; }
        //translation table from R to N
        public ViewModelR2NEnum R2NClosedNew { get; set; }
        public ViewModelR2NEnum R2NClosedActive { get; set; }
        public ViewModelR2NEnum R2NClosedReviewed { get; set; }
        public ViewModelR2NEnum R2NClosedApproved { get; set; }
        public ViewModelR2NEnum R2NClosedResolved { get; set; }

        /// <summary>
        /// Simple-view N-to-R cells. All four use OPEN as their R key and differ only in the N key.
        /// </summary>
        public ViewModelN2REnum N2RSimpleNew { get; set; }
        public ViewModelN2REnum N2RSimpleActive { get; set; }
        public ViewModelN2REnum N2RSimpleReviewed { get; set; }
        public ViewModelN2REnum N2RSimpleApproved { get; set; }
        
        /// <summary>
        /// Simple-view R-to-N cells. All four use ACTIVE as their N key and differ only in the R
        /// key, so each picks the N status for one R status.
        /// </summary>
        public ViewModelR2NEnum R2NSimpleOpen { get; set; }
        public ViewModelR2NEnum R2NSimpleInProgress { get; set; }
        public ViewModelR2NEnum R2NSimpleSolved { get; set; }
        public ViewModelR2NEnum R2NSimpleClosed { get; set; }

        /// <summary>
        /// Exposes a nullable bool for a check box. A null (indeterminate) value is stored as
        /// false.
        /// </summary>
        public bool? TestRepeat
        {
            get {return options.test_repeat;  }
            set {options.test_repeat = value ?? false; }
        } 
        /// <summary>
        /// The stored flag is the inverse of what is shown. Setting true or null stores
        /// not_close_missing = false, and only an explicit false stores true. For example, null is
        /// saved as false and then reads back as true.
        /// </summary>
        public bool? CloseMissing
        {
            get { return !options.not_close_missing; }
            set { options.not_close_missing = value == false; }
        }
        /// <summary>
        /// Exactly one of the two panels is visible at a time. Hidden, not Collapsed, is used, so
        /// the invisible panel still takes up layout space.
        /// </summary>
        public Visibility SimpleVisibility
        {
            get {return options.advanced ? Visibility.Hidden : Visibility.Visible;}
        }
        public Visibility AdvancedVisibility
        {
            get { return options.advanced ? Visibility.Visible : Visibility.Hidden; }
        }
        /// <summary>
        /// The button caption names the mode the user would switch to, the opposite of the current
        /// options.advanced value.
        /// </summary>
        public string SwitchModeText 
        {
            get { return options.advanced ? PellaTia.Resources.Navisworks_SyncClashes_ButtonSimpleView : PellaTia.Resources.Navisworks_SyncClashes_ButtonAdvancedView; }
        }
        /// <summary>
        /// Builds the working copy first, so every view-model created below reads from it rather
        /// than from the caller's object.
        /// </summary>
        public SyncClashesOptions(vim.SyncClashesOptions _options)
        {
            origin_options = _options;
            options = new vim.SyncClashesOptions();
            options.Set(origin_options, true);
            // The order of these entries fixes the index that the Color lookups use. Reordering
            // them without matching the enum's numbering gives cells the wrong brushes.
            ComboBoxListR = new List<ComboBoxItemR>()
            {
                new ComboBoxItemR (){ValueEnum = vim.SyncClashesOptions.StatusREnum.OPEN,        ValueString = PellaTia.Resources.IssueStatus_Open,        ValueColor = new SolidColorBrush(Color.FromRgb(204, 41, 41))},
                new ComboBoxItemR (){ValueEnum = vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, ValueString = PellaTia.Resources.IssueStatus_InProgress, ValueColor = new SolidColorBrush(Color.FromRgb(255, 140, 25))},
                new ComboBoxItemR (){ValueEnum = vim.SyncClashesOptions.StatusREnum.Solved,      ValueString = PellaTia.Resources.IssueStatus_Solved,      ValueColor = new SolidColorBrush(Color.FromRgb(44, 185, 44))},
                new ComboBoxItemR (){ValueEnum = vim.SyncClashesOptions.StatusREnum.CLOSED,      ValueString = PellaTia.Resources.IssueStatus_Closed,      ValueColor = new SolidColorBrush(Color.FromRgb(140, 140, 140))},
                new ComboBoxItemR (){ValueEnum = vim.SyncClashesOptions.StatusREnum.IGNORED,     ValueString = "------",                                       ValueColor = new SolidColorBrush(Color.FromRgb(0, 0, 0))},
            };
            // The N entries are not in alphabetical or table-row order. Color looks up an entry by
            // the enum's integer value, so their positions must follow StatusNEnum's numbering.
            ComboBoxListN = new List<ComboBoxItemN>()
            {
                new ComboBoxItemN (){ValueEnum = vim.SyncClashesOptions.StatusNEnum.NEW,      ValueString = PellaTia.Resources.New,                      ValueColor = new SolidColorBrush(Color.FromRgb(204, 41, 41))},
                new ComboBoxItemN (){ValueEnum = vim.SyncClashesOptions.StatusNEnum.ACTIVE,   ValueString = PellaTia.Resources.Active_Clash_Singular,       ValueColor = new SolidColorBrush(Color.FromRgb(255, 140, 25))},
                new ComboBoxItemN (){ValueEnum = vim.SyncClashesOptions.StatusNEnum.APPROVED, ValueString = PellaTia.Resources.Approved,                   ValueColor = new SolidColorBrush(Color.FromRgb(44, 185, 44))},
                new ComboBoxItemN (){ValueEnum = vim.SyncClashesOptions.StatusNEnum.RESOLVED, ValueString = PellaTia.Resources.Resolved,                   ValueColor = new SolidColorBrush(Color.FromRgb(255, 211, 46))},
                new ComboBoxItemN (){ValueEnum = vim.SyncClashesOptions.StatusNEnum.REVIEWED, ValueString = PellaTia.Resources.Reviewed,                   ValueColor = new SolidColorBrush(Color.FromRgb(29, 133, 237))},
                new ComboBoxItemN (){ValueEnum = vim.SyncClashesOptions.StatusNEnum.IGNORED,  ValueString = "------",                                         ValueColor = new SolidColorBrush(Color.FromRgb(0, 0, 0))},
            };

            // One N-to-R and one R-to-N cell per combination of R status (IGNORED, OPEN,
            // IN_PROGRESS, Solved, CLOSED) and N status (NEW, ACTIVE, REVIEWED, APPROVED,
            // RESOLVED). That makes 25 cells in each direction for the advanced tables, all
            // created with simple set to false.
            N2RIgnoreNew      = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            N2RIgnoreActive   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            N2RIgnoreReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            N2RIgnoreApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            N2RIgnoreResolved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            R2NIgnoreNew      = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            R2NIgnoreActive   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            R2NIgnoreReviewed = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            R2NIgnoreApproved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            R2NIgnoreResolved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IGNORED, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            N2ROpenNew      = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            N2ROpenActive   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            N2ROpenReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            N2ROpenApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            N2ROpenResolved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            R2NOpenNew      = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            R2NOpenActive   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            R2NOpenReviewed = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            R2NOpenApproved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            R2NOpenResolved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            N2RInProgressNew      = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            N2RInProgressActive   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            N2RInProgressReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            N2RInProgressApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            N2RInProgressResolved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            R2NInProgressNew      = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            R2NInProgressActive   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            R2NInProgressReviewed = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            R2NInProgressApproved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            R2NInProgressResolved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            N2RSolvedNew      = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            N2RSolvedActive   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            N2RSolvedReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            N2RSolvedApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            N2RSolvedResolved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            R2NSolvedNew      = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            R2NSolvedActive   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            R2NSolvedReviewed = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            R2NSolvedApproved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            R2NSolvedResolved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            N2RClosedNew      = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            N2RClosedActive   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            N2RClosedReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            N2RClosedApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            N2RClosedResolved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            R2NClosedNew      = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.NEW, false);
            R2NClosedActive   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.ACTIVE, false);
            R2NClosedReviewed = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.REVIEWED, false);
            R2NClosedApproved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.APPROVED, false);
            R2NClosedResolved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.RESOLVED, false);

            // Simple cells pass true, so edits to them trigger TranslateSimpleToAdvanced.
            // N2RSimpleNew shares its (OPEN, NEW) key with N2ROpenNew, so both show the same
            // stored cell.
            N2RSimpleNew      = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.NEW, true);
            N2RSimpleActive   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.ACTIVE, true);
            N2RSimpleReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.REVIEWED, true);
            N2RSimpleApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.APPROVED, true);
            
            // Each simple R-to-N cell shares its key with the matching advanced cell (for example,
            // R2NSimpleOpen and R2NOpenActive both use OPEN, ACTIVE).
            R2NSimpleOpen       = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.OPEN, vim.SyncClashesOptions.StatusNEnum.ACTIVE, true);
            R2NSimpleInProgress = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.IN_PROGRESS, vim.SyncClashesOptions.StatusNEnum.ACTIVE, true);
            R2NSimpleSolved     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.ACTIVE, true);
            R2NSimpleClosed     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.CLOSED, vim.SyncClashesOptions.StatusNEnum.ACTIVE, true);

            // DataContext is set before InitializeComponent, so bindings created while the markup
            // loads already resolve against this window.
            DataContext = this;
            InitializeComponent();
            sing0.updateProperties();
        }
        /// <summary>
        /// Without a caller-supplied object, the dialog edits a fresh instance from Create(). Ok
        /// then writes into that instance, which nothing else holds.
        /// </summary>
        public SyncClashesOptions() : this(vim.SyncClashesOptions.Create())
        {
        }
        /// <summary>
        /// Replaces the working copy's contents with options read from a chosen file. The caller's
        /// object is untouched until Ok.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = ".vimclashopt",
                Filter = "Options File (*.vimclashopt)|*.vimclashopt;",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool, and a cancelled or closed dialog gives false or
            // null. Both end the import with no change.
            if (fileDialog.ShowDialog() != true)
                return;
            try
            {
                using (FileStream outputStream = File.OpenRead(fileDialog.FileName))
                {
                    // If Load throws, the exception skips Set and the rebind, so the working copy
                    // keeps its previous values and only the error message is shown.
                    var file = vim.SyncClashesOptions.Load(outputStream);
                    options.Set(file.Options, true);
                    // The window's own properties raise no change notifications. Clearing and then
                    // restoring DataContext forces every binding, including the visibility and
                    // caption properties, to re-read the new options.
                    DataContext = null;
                    DataContext = this;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from opening, reading or applying the file is reported in a
                // message box rather than allowed to close the dialog.
                MessageBox.Show(String.Format("Error: {0}", ex.Message), "Evvirel");
            }
        }
        /// <summary>
        /// Writes the working copy to a chosen file. Edits not yet confirmed with Ok are therefore
        /// included.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = ".synco",
                Filter = "Options File (*.vimclashopt)|*.vimclashopt;"
            };
            if (fileDialog.ShowDialog() != true)
                return;
            try
            {
                // File.Create truncates an existing file of that name, and a failure partway
                // through Save can leave it partly written.
                using (FileStream outputStream = File.Create(fileDialog.FileName))
                {
                    // The file wrapper references the working options directly. Import reads them
                    // back through its Options property.
                    var file = new vim.SyncClashesOptionsFile
                    {
                        Options = options,
                    };

                    // save to the file stream
                    vim.SyncClashesOptions.Save(outputStream, file);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(String.Format("Error: {0}", ex.Message), "Evvirel");
            }
        }
        /// <summary>
        /// Resets only the working copy. The caller's options change only if the user then presses
        /// Ok.
        /// </summary>
        private void SetDefault_Click(object sender, RoutedEventArgs e)
        {
            options.SetDefault(true);
            // Rebinds so every cell and both mode-dependent panels reflect the defaults.
            DataContext = null;
            DataContext = this;
        }
        /// <summary>
        /// Toggles between the simple and advanced editors. Leaving advanced mode rebuilds the
        /// advanced table from the simple cells, which can overwrite hand-made advanced entries.
        /// </summary>
        private void SwitchMode_Click(object sender, RoutedEventArgs e)
        {
            if (options.advanced)
            {
                // A scratch copy is translated first, so the loss can be detected without touching
                // the working options.
                var check = new vim.SyncClashesOptions();
                check.Set(options, true);
                check.TranslateSimpleToAdvanced();
                // If translating the copy changes it, some advanced entries cannot be expressed in
                // the simple view. The user must then confirm, and answering No leaves mode and
                // options unchanged.
                if (!vim.SyncClashesOptions.IsEquals(options, check, true)) 
                    if (MessageBox.Show(
                        "Current advanced mapping cannot be fully converted to a simple view. Some of the settings will be lost. Do you wish to proceed?",
                        "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                        return;
                // Applied to the real working copy only after the check passes or the user accepts
                // the loss.
                options.TranslateSimpleToAdvanced();
            }
            // The flip happens on both paths. Going from simple to advanced needs no translation,
            // because each simple edit has already updated the advanced table.
            options.advanced = !options.advanced;
            // Rebinding is needed because SimpleVisibility, AdvancedVisibility and SwitchModeText
            // raise no notifications of their own.
            DataContext = null;
            DataContext = this;
        }
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Copies the working options into the caller's object in place, so a caller holding
            // that reference sees the result after the window closes.
            origin_options.Set(options, true);
            Close();
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without copying anything back, so every edit made in this window, including
            // imports and defaults, is discarded.
            Close();
        }
    }
}
