/*
 * View model for one update row in a list. The constructor copies the fields it shows from an
 * Update, then works out the completion state from the install result. A postpone status overrides
 * that result, and the constructor also picks a localized importance tooltip. It then collapses
 * the row, which sets the expander tooltip. The properties turn the stored values into localized,
 * formatted text, and some setters raise PropertyChanged while others do not. Two static
 * comparison methods order rows by importance and title, or by date with the newest first.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using HP.SupportFramework.Localization;
using MitaLia.Localization;
using System.Globalization;

namespace MitaLia
{
    class UpdateItemVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Nullable so a row can have no value: a null _actionItemCompletion means the update has
        /// no recorded outcome, which is what EnableSelect checks for.
        /// </summary>
        private ActionTypeEnum? _actionItemType;
        private ActionImportanceEnum? _actionItemImportance;
        private ActionCompletion? _actionItemCompletion;
        private IssueResult _updateResult;
        private string _date;
        private string _importanceTooltip;
        private int _progress;
        private bool _isSelected;
        private bool _isDownloadClicked;
        private string _expanderTooltip;
        private bool _isExpanded;
        private string _downloadInstallTooltip;
        private string _title;
        private string _description;
        private string _spNumber;
        private string _spVersion;
        private string _spSize;
        private DateTime? _detectedDate;
        private DateTime? _changeDate;
        private Update _update;
        /// <summary>
        /// The constructor overwrites this from update.IsApplicable, and a Skipped result forces it
        /// to false afterwards.
        /// </summary>
        private bool _isApplicable = true; //default is true
        private int _index;
        private bool _isEven;
        
        public UpdateItemVM(Update update)
        {
            _update = update;
            _title = update.Symptom;
            _description = update.AdditionalInfo;
            _spNumber = update.SPName;
            _spVersion = update.SPVersion;
            _spSize = update.SPSize;
            _actionItemType = update.ActionType;
            _actionItemImportance = update.ActionImportance;
            _isApplicable = update.IsApplicable;
            _updateResult = update.Result;
            _detectedDate = update.DetectedDate;
            _changeDate = update.StatusChangeDate;

            // Results not listed here, such as Unknown, leave _actionItemCompletion null, so the
            // row stays selectable if it is applicable.
            switch (_update.Result)
            {
                case IssueResult.Cancel:
                    _actionItemCompletion = ActionCompletion.Cancelled;
                    break;
                case IssueResult.SuccessNoReboot:
                case IssueResult.SuccessReboot:
                    _actionItemCompletion = ActionCompletion.Completed;
                    break;
                case IssueResult.FailDownload:
                case IssueResult.FailSignatureCode:
                case IssueResult.FailInvalidDetailFile:
                case IssueResult.FailTimeout:
                case IssueResult.FailInstall:
                case IssueResult.FailUnknownReturnCode:
                case IssueResult.FailInvalidSilentCommand:
                case IssueResult.InvalidPackageWrapper:
                case IssueResult.ExtractError:
                    _actionItemCompletion = ActionCompletion.Failed;
                    break;
                case IssueResult.StoppedInstall:
                    _actionItemCompletion = ActionCompletion.Skipped;
                    break;
                case IssueResult.Skipped:
                    _actionItemCompletion = ActionCompletion.Skipped;
                    // Skipped also marks the row not applicable. That disables selection, clears
                    // selection flags on read and replaces the expander tooltip.
                    _isApplicable = false;
                    break;
            }

            // Runs after the result switch, so a postpone status wins. For example, a FailInstall
            // result with PostponeNever ends as Deleted, not Failed.
            switch (_update.PostponeStatus)
            {
                case IssueResult.Postpone1Day:
                case IssueResult.Postpone1Month:
                case IssueResult.Postpone1Week:
                    _actionItemCompletion = ActionCompletion.Postponed;
                    break;
                case IssueResult.PostponeNever:
                    _actionItemCompletion = ActionCompletion.Deleted;
                    break;
            }

            // Critical is shown with the GLB_Important key, and a null or unlisted importance gets
            // the unknown-status text.
            switch (update.ActionImportance)
            {
                case ActionImportanceEnum.Critical:
                    this.ImportanceTooptip = Translations.Instance.GetTranslationFromKey("GLB_Important");
                    break;
                case ActionImportanceEnum.Recommended:
                    this.ImportanceTooptip = Translations.Instance.GetTranslationFromKey("GLB_Recommended");
                    break;
                case ActionImportanceEnum.Optional:
                    this.ImportanceTooptip = Translations.Instance.GetTranslationFromKey("GLB_Optional");
                    break;
                default:
                    this.ImportanceTooptip = Translations.Instance.GetTranslationFromKey("STATUS_UNKNOWN");
                    break;
            }

            // Goes through the property rather than the field so ExpanderTooltip gets its first
            // value. It must come after _isApplicable is final, because the setter checks
            // IsApplicable.
            this.IsContentExpanded = false;
            
        }

        /// <summary>
        /// Sets the parity field directly rather than through IsEven, so no IsEven notification is
        /// raised. Index 3 gives false and index 4 gives true.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                _isEven = (value%2==0);
            }       
        }

        public bool IsEven
        {
            get { return _isEven; }
            set
            {
                _isEven = value;
                OnPropertyChanged("IsEven");
            }
        }
        public Update Update { get { return _update; } }
        /// <summary>
        /// Title and Description setters store the value without raising PropertyChanged.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set 
            {
                _title = value;
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
            }
        }

        public string SPNumberMessage { get { return Translations.Instance.GetTranslationFromKey("UPD_Softpaq_number"); } }

        public string SPNumber
        {
            get
            {
                // Only a number starting with "sp", in any case, is shown. "SP12345" is returned
                // as is, while "12345" or null gives an empty string.
                if (!string.IsNullOrEmpty(_spNumber) && _spNumber.StartsWith("sp", System.StringComparison.InvariantCultureIgnoreCase))
                    return _spNumber;
                return string.Empty;
            }
            set { _spNumber = value; }
        }
        
        public string SPVersionMessage { get { return Translations.Instance.GetTranslationFromKey("UPD_Version");}}
        public string SPVersion
        {
            get { return _spVersion; }
            set { _spVersion = value; }
        }
        public string SPSizeMessage 
        {
            get 
            {
                // Uses the same empty-or-"0" test as SPSize, so the label and the value are hidden
                // together.
                if (string.IsNullOrEmpty(_spSize) || _spSize == "0")
                    return string.Empty;
                return Translations.Instance.GetTranslationFromKey("UPD_Size");
            }
        }
        public string SPSize 
        {
            get
            {
                if (string.IsNullOrEmpty(_spSize) || _spSize == "0")
                    return string.Empty;
                // Formatted with FormatUtil.ConvertSize for the current UI culture. SPSizeRaw
                // keeps the unformatted text for other uses.
                return FormatUtil.ConvertSize(_spSize, null, "{@Z}", CultureInfo.CurrentUICulture).ToString(); 
            }
        }

        public string SPSizeRaw
        {
            get { return _spSize; }
        }

        public string DownloadInstallTooltip
        {
            get
            {
                return Translations.Instance.GetTranslationFromKey("POP_InstallNow");
            }
        }
        public bool EnableSelect
        {
            // True only when no outcome has been recorded and the update is applicable. A
            // Postponed or Completed row cannot be selected.
            get { return !_actionItemCompletion.HasValue && _isApplicable; }
        }
        public bool IsSelected
        {
            get 
            {
                // The getter itself clears the stored flag for an inapplicable row without raising
                // PropertyChanged. If the row later becomes applicable again, it starts
                // unselected.
                if (!IsApplicable)
                    _isSelected = false;
                return _isSelected; 
            }
            set 
            { 
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsDownloadClicked
        {
            get
            {
                // Same reset as IsSelected: an inapplicable row never reports a pending download
                // click.
                if (!IsApplicable)
                    _isDownloadClicked = false;
                return _isDownloadClicked; 
                
            }
            set 
            { 
                _isDownloadClicked = value;
                OnPropertyChanged("IsDownloadClicked");
            }
        }

        public string ExpanderTooltip
        {
            get { return _expanderTooltip; }
            set
            {
                _expanderTooltip = value;
                OnPropertyChanged("ExpanderTooltip");
            }
        }

        public bool IsContentExpanded
        {

            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                // The tooltip first follows the expanded state. It is then overridden for
                // inapplicable rows, so they always show the not-available text whether open or
                // closed.
                if (!_isExpanded)
                    ExpanderTooltip = Translations.Instance.GetTranslationFromKey("GLB_ClickToExpand");
                else
                    ExpanderTooltip = Translations.Instance.GetTranslationFromKey("GLB_ClickToHide");

                if (!this.IsApplicable)
                    this.ExpanderTooltip = Translations.Instance.GetTranslationFromKey("UPD_Update_Not_Available");
                
            }
        }


        public ActionTypeEnum? ActionItemType
        {
            get { return _actionItemType; }
            set
            {
                // Comparing nullable values with == skips the notification when nothing changed,
                // including null to null.
                if ((value == _actionItemType))
                    return; 
                
                _actionItemType = value;
                OnPropertyChanged("ActionItemType");
            }
        }
        public ActionImportanceEnum? ActionItemImportance
        {                        
            get
            {
                return _actionItemImportance;
            }
            set
            {                
                if (value == _actionItemImportance)
                    return;
                
                _actionItemImportance = value;
                OnPropertyChanged("ActionItemImportance");
            }
        }



        public ActionCompletion? ActionItemCompletion
        {
            get { return _actionItemCompletion; }
            set
            {
                if (value == _actionItemCompletion)
                    return;                
                _actionItemCompletion = value;
                OnPropertyChanged("ActionItemCompletion");
            }
        }

        /// <summary>
        /// Changing IsApplicable does not refresh ExpanderTooltip or EnableSelect. The tooltip only
        /// updates on the next IsContentExpanded assignment.
        /// </summary>
        public bool IsApplicable 
        {
            get { return _isApplicable; }
            set
            {
                _isApplicable = value;
                OnPropertyChanged("IsApplicable");
            }
        }

        public string ImportanceTooptip
        {
            get { return _importanceTooltip; }
            set
            {
                if (value == _importanceTooltip)
                    return;                
                _importanceTooltip = value;
                OnPropertyChanged("ImportanceTooptip");
            }
        }
        public string Date
        {
            get
            {
                // Only the empty result is stored in _date. A computed message is returned without
                // caching, so it is rebuilt on every read. A value set from outside is returned
                // unchanged.
                if (string.IsNullOrEmpty(_date))
                {
                    // With no change date, or an Unknown result, _date becomes empty and the row
                    // shows no date text.
                    if (this._changeDate.HasValue && this._updateResult != IssueResult.Unknown)
                    {
                        // The stored change time is converted to local time. Postponements add
                        // their period to show when the item comes back: a 1 Week postponement
                        // changed on the 3rd shows the 10th.
                        DateTime tempTime = this._changeDate.Value.ToLocalTime();
                        string dateMessage = "";
                        // Switches on the install result, not PostponeStatus. A result not listed
                        // leaves dateMessage empty, so the text starts with a space.
                        switch (_updateResult)
                        {
                            case IssueResult.PostponeNever:
                                dateMessage = Translations.Instance.GetTranslationFromKey("UPD_Deleted_on");
                                break;
                            case IssueResult.Postpone1Day:
                                tempTime = tempTime.AddDays(1);
                                dateMessage = Translations.Instance.GetTranslationFromKey("UPD_Postponed_until");
                                break;
                            case IssueResult.Postpone1Month:
                                tempTime = tempTime.AddMonths(1);
                                dateMessage = Translations.Instance.GetTranslationFromKey("UPD_Postponed_until");
                                break;
                            case IssueResult.Postpone1Week:
                                tempTime = tempTime.AddDays(7);
                                dateMessage = Translations.Instance.GetTranslationFromKey("UPD_Postponed_until");
                                break;
                            case IssueResult.SuccessNoReboot:
                            case IssueResult.SuccessReboot:
                                // Installed wording applies only to Update and PrinterDriver
                                // items. Every other action type is described as read.
                                dateMessage = (ActionItemType == ActionTypeEnum.Update || ActionItemType == ActionTypeEnum.PrinterDriver) ? TranslationManager.Instance.GetString("GLB_Remote_Update_Installed_On") : Translations.Instance.GetTranslationFromKey("UPD_Read_on");
                                break;
                            case IssueResult.FailDownload:
                            case IssueResult.FailSignatureCode:
                            case IssueResult.FailInvalidDetailFile:
                            case IssueResult.FailTimeout:
                            case IssueResult.FailInstall:
                            case IssueResult.FailInvalidSilentCommand:
                            case IssueResult.InvalidPackageWrapper:
                            case IssueResult.ExtractError:
                                dateMessage = TranslationManager.Instance.GetString("Update_Remote_Update_Failed_On");
                                break;
                            case IssueResult.FailUnknownReturnCode:
                                dateMessage = Translations.Instance.GetTranslationFromKey("UPD_Unkown_installation");
                                break;
                            case IssueResult.StoppedInstall:
                            case IssueResult.Skipped:
                                dateMessage = TranslationManager.Instance.GetString("GLB_Remote_Update_Dismissed_On");
                                break;
                            case IssueResult.Cancel:
                                dateMessage = TranslationManager.Instance.GetString("Update_Remote_Update_Cancelled_On");
                                break;
                        }
                        // The message and the localized date (date part only, no time) are joined,
                        // then passed through SharedCommon.ConvertToEasternArabicNumerals.
                        return dateMessage + " " + SharedCommon.ConvertToEasternArabicNumerals(FormatUtil.GetLocalizedDate(tempTime, true, false)) ?? Translations.Instance.GetTranslationFromKey("STATUS_UNKNOWN");
                    }
                    _date = string.Empty;
                }
                return _date;
            }
            set { _date = value; }
        }

        public DateTime DateForSort
        {
            get {
                try
                {
                    // The change date is preferred and the detected date is the fallback. If both
                    // are null, .Value throws InvalidOperationException, which is caught, and the
                    // row sorts as if dated now.
                    return (this._changeDate == null) ? _detectedDate.Value : _changeDate.Value;
                }
                catch
                {
                    return DateTime.Now;
                }
            }                
           
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Orders Critical, then Recommended, then Optional, with titles compared within the same
        /// level. Any other importance comes after the three, titles compared among such items.
        /// When x has a listed level and y does not, the inner switch falls through and -1 is
        /// returned.
        /// </summary>
        public static int SortByImportance(UpdateItemVM x, UpdateItemVM y)
        {
            // Example: x Recommended and y Critical returns 1, so x goes after y. x Critical and y
            // Recommended returns -1.
            switch (x.ActionItemImportance)
            {
                case ActionImportanceEnum.Critical:                    
                    switch (y.ActionItemImportance)
                    {
                        case ActionImportanceEnum.Critical:
                            return String.Compare(x.Title, y.Title);
                        case ActionImportanceEnum.Recommended:
                        case ActionImportanceEnum.Optional:
                            return -1;
                    }
                    break;
                case ActionImportanceEnum.Recommended:                    
                    switch (y.ActionItemImportance)
                    {
                        case ActionImportanceEnum.Critical:
                            return 1;
                        case ActionImportanceEnum.Recommended:                            
                            return String.Compare(x.Title, y.Title);
                        case ActionImportanceEnum.Optional:
                            return -1;
                    }
                    break;
                case ActionImportanceEnum.Optional:                    
                    switch (y.ActionItemImportance)
                    {
                        case ActionImportanceEnum.Critical:
                        case ActionImportanceEnum.Recommended:
                            return 1;                        
                        case ActionImportanceEnum.Optional:
                            return String.Compare(x.Title, y.Title);
                    }
                    break;
                default:
                    // Reached for x with a null or unlisted importance. Two such rows, including
                    // two null importances, fall back to title order. String.Compare puts a null
                    // title before any other title.
                    return (y.ActionItemImportance == ActionImportanceEnum.Critical || y.ActionItemImportance == ActionImportanceEnum.Recommended || y.ActionItemImportance == ActionImportanceEnum.Optional) ? 1 : String.Compare(x.Title, y.Title);
            }

            return -1;
            
        }

        public static int SortByDate(UpdateItemVM x, UpdateItemVM y)
        {
            // Dates come from DateForSort, so rows with neither date are compared using the
            // current time.
            DateTime xDate = x.DateForSort;
            DateTime yDate = y.DateForSort;
            // Comparing y to x instead of x to y sorts newest first. If x is the 5th and y the
            // 3rd, the result is negative and x comes first. Equal dates fall back to title order.
            if (yDate.CompareTo(xDate) == 0) { return String.Compare(x.Title, y.Title); }
            else { return yDate.CompareTo(xDate); }
        }
    }
}
