/*
 * Shows a five-step scan as text rows, each with an icon character, plus one animation per step.
 * It is driven only through three integer dependency properties. ExcutingStep (1 to 6) plays that
 * step's storyboard and moves the highlight brush forward. SuccessStep and FailStep (1 to 5) swap
 * a step's icon, colour it green or red, and rewrite its automation names. The Loaded handler
 * fills in the translated texts and icons, then resets all three properties to 0. WPF calls each
 * change callback only when the value actually changes, so setting the same step twice does
 * nothing the second time.
 */
using HP.SupportFramework.Localization;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace MitaLia
{
    /// <summary>
    /// Interaction logic for HealthScan.xaml
    /// </summary>
    public partial class HealthScan : UserControl
    {
        /// <summary>
        /// Drives PlayAnimation. The default is 0, which matches no case, so nothing plays until a
        /// caller sets 1 or higher.
        /// </summary>
        public static readonly DependencyProperty ExcutingStepProperty
            = DependencyProperty.Register("ExcutingStep", typeof(int), typeof(HealthScan), new PropertyMetadata(OnExcutingStepChanged));

        /// <summary>
        /// Drives SetSuccessImage with the step number that finished. Values outside 1 to 5 are
        /// ignored.
        /// </summary>
        public static readonly DependencyProperty SuccessStepProperty
            = DependencyProperty.Register("SuccessStep", typeof(int), typeof(HealthScan), new PropertyMetadata(OnSuccessStepChanged));

        /// <summary>
        /// Drives SetFailImage with the step number that failed. Values outside 1 to 5 are ignored.
        /// </summary>
        public static readonly DependencyProperty FailStepProperty
            = DependencyProperty.Register("FailStep", typeof(int), typeof(HealthScan), new PropertyMetadata(OnFailStepChanged));

        /// <summary>
        /// Each control keeps its own elements and storyboards; the static change callbacks pass
        /// the change on to the control whose property changed.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard _contactStoryboard;
        /// <summary>
        /// One storyboard per ExcutingStep value: contact for 1, donwload for 2, gathering for 3,
        /// analysis for 4, report for 5 and done for 6.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard _donwloadStoryboard;
        private System.Windows.Media.Animation.Storyboard _gatheringStoryboard;
        private System.Windows.Media.Animation.Storyboard _analysisStoryboard;
        private System.Windows.Media.Animation.Storyboard _reportStoryboard;
        private System.Windows.Media.Animation.Storyboard _doneStoryboard;
        /// <summary>
        /// Icon text blocks for steps 1 to 5. Their Text holds a single character and their
        /// Foreground carries the step state.
        /// </summary>
        private TextBlock _step1Image;
        private TextBlock _step2Image;
        private TextBlock _step3Image;
        private TextBlock _step4Image;
        private TextBlock _step5Image;

        /// <summary>
        /// Visible step captions. Their Foreground shows which step is running.
        /// </summary>
        private TextBlock _step1Text;
        private TextBlock _step2Text;
        private TextBlock _step3Text;
        private TextBlock _step4Text;
        private TextBlock _step5Text;

        /// <summary>
        /// Focusable blocks whose automation names are rewritten with the success or failure text
        /// for screen readers.
        /// </summary>
        private TextBlock _step1TextNarrator;
        private TextBlock _step2TextNarrator;
        private TextBlock _step3TextNarrator;
        private TextBlock _step4TextNarrator;
        private TextBlock _step5TextNarrator;

        /// <summary>
        /// Filled from resources in the Loaded handler, so they are null until the control has
        /// loaded.
        /// </summary>
        private SolidColorBrush _highlightColor;
        private SolidColorBrush _textColor;


        public HealthScan()
        {
            InitializeComponent();

            // Below 900 wide, both panels stack at the top. Otherwise they sit side by side on the
            // right.
            if(SharedCommon.WindowWidth < 900)
            {
                DockPanel.SetDock(this.animation, Dock.Top);
                DockPanel.SetDock(this.details, Dock.Top);
            }
            else
            {
                DockPanel.SetDock(this.details, Dock.Right);
                DockPanel.SetDock(this.animation, Dock.Right);
            }


            // Texts, icons and brushes are set in the Loaded handler, not here, so they wait until
            // the control is in the tree.
            this.Loaded += HealthScan_Loaded;
            // FindResource throws if any of these keys is missing, so all six storyboards must
            // exist in the XAML.
            _contactStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("Contact server");
            _donwloadStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("donwload update definition");
            _gatheringStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("gathering data");
            _analysisStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("Analysis");
            _reportStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("Report");
            _doneStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("Done");

            // Cloning gives this instance its own copies, so Begin and Remove act only on these
            // copies and not on the shared resource objects.
            _contactStoryboard = _contactStoryboard.Clone();
            _donwloadStoryboard = _donwloadStoryboard.Clone();
            _gatheringStoryboard = _gatheringStoryboard.Clone();
            _analysisStoryboard = _analysisStoryboard.Clone();
            _reportStoryboard = _reportStoryboard.Clone();
            _doneStoryboard = _doneStoryboard.Clone();

            // Keys are prefixed with the control's Name, so every key in this dictionary is
            // distinct. Adding a key that already exists would throw.
            this.Resources.Add(this.Name + "_contactStoryboard", _contactStoryboard);
            this.Resources.Add(this.Name + "_donwloadStoryboard", _donwloadStoryboard);
            this.Resources.Add(this.Name + "_gatheringStoryboard", _gatheringStoryboard);
            this.Resources.Add(this.Name + "_analysisStoryboard", _analysisStoryboard);
            this.Resources.Add(this.Name + "_doneStoryboard", _doneStoryboard);
            this.Resources.Add(this.Name + "_reportStoryboard", _reportStoryboard);

            // Maps step numbers to the named XAML elements, so the switch code below can work by
            // step index.
            _step1Image = image;
            _step2Image = image1;
            _step3Image = image2;
            _step4Image = image3;
            _step5Image = image4;

            _step1Text = txtConnect;
            _step2Text = txtDownload;
            _step3Text = txtGathering;
            _step4Text = txtSystemAnalysis;
            _step5Text = txtActionList;

            _step1TextNarrator = tbStep1;
            _step2TextNarrator = tbStep2;
            _step3TextNarrator = tbStep3;
            _step4TextNarrator = tbStep4;
            _step5TextNarrator = tbStep5;
        }

        private void HealthScan_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts focus on the first step so that keyboard and narrator reading starts at the top
            // of the list.
            tbStep1.Focus();
            this.txtActionList.Text = Translations.Instance.GetTranslationFromKey("UPD_Prepareing_Action_list");
            this.txtConnect.Text = Translations.Instance.GetTranslationFromKey("UPD_Connect_to_HP_servers");
            // This caption comes from a different translation source than the other four.
            this.txtDownload.Text = Localization.TranslationManager.Instance.GetString("Update_DownloadingUpdatesDefinition");
            this.txtGathering.Text = Translations.Instance.GetTranslationFromKey("UPD_Gathering_infromation");
            this.txtSystemAnalysis.Text = Translations.Instance.GetTranslationFromKey("UPD_Analysis_your_system");

            // Each icon and narrator block is named after its step caption. image4 and tbStep5
            // belong to step 5, image and tbStep1 to step 1.
            AutomationProperties.SetName(this.image4, this.txtActionList.Text);
            AutomationProperties.SetName(this.image, this.txtConnect.Text);
            AutomationProperties.SetName(this.image1, this.txtDownload.Text);
            AutomationProperties.SetName(this.image2, this.txtGathering.Text);
            AutomationProperties.SetName(this.image3, this.txtSystemAnalysis.Text);
            AutomationProperties.SetName(this.tbStep1, this.txtConnect.Text);
            AutomationProperties.SetName(this.tbStep2, this.txtDownload.Text);
            AutomationProperties.SetName(this.tbStep3, this.txtGathering.Text);
            AutomationProperties.SetName(this.tbStep4, this.txtSystemAnalysis.Text);
            AutomationProperties.SetName(this.tbStep5, this.txtActionList.Text);
            
            // Step 1 starts with the same character that SetSuccessImage later uses.
            _step1Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
            _step2Image.Text = HttpUtility.HtmlDecode("&#xe807;");
            _step3Image.Text = HttpUtility.HtmlDecode("&#xe821;");
            _step4Image.Text = HttpUtility.HtmlDecode("&#xe80b;");
            _step5Image.Text = HttpUtility.HtmlDecode("&#xe824;");

            // Step 1 starts highlighted and every other step starts grey, which matches the state
            // before step 2 begins.
            _highlightColor = (SolidColorBrush)this.FindResource("Font_color_Blue");
            _textColor = (SolidColorBrush)this.FindResource("Font_color_grey");
            _step1Image.Foreground = _highlightColor;
            _step2Image.Foreground = _textColor;
            _step3Image.Foreground = _textColor;
            _step4Image.Foreground = _textColor;
            _step5Image.Foreground = _textColor;

            _step1Text.Foreground = _highlightColor;

            // These assignments fire callbacks only if a value was non-zero before loading. Even
            // then, 0 hits no switch case, so the only effect is that a later set to 1 or higher
            // counts as a change.
            this.FailStep = 0;
            this.SuccessStep = 0;
            this.ExcutingStep = 0;
        }

        /// <summary>
        /// Unboxes the new value as int, which holds because the property is registered as int.
        /// </summary>
        private static void OnExcutingStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HealthScan)d).PlayAnimation((int)e.NewValue);
        }
        public int ExcutingStep
        {
            get { return (int)GetValue(ExcutingStepProperty); }
            set { SetValue(ExcutingStepProperty, value); }
        }

        private static void OnSuccessStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HealthScan)d).SetSuccessImage((int)e.NewValue);
        }
        public int SuccessStep
        {
            get { return (int)GetValue(SuccessStepProperty); }
            set { SetValue(SuccessStepProperty, value); }
        }

        private static void OnFailStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((HealthScan)d).SetFailImage((int)e.NewValue);
        }
        public int FailStep
        {
            get { return (int)GetValue(FailStepProperty); }
            set { SetValue(FailStepProperty, value); }
        }

        /// <summary>
        /// Shows one step at a time. Each case stops and removes the other five storyboards before
        /// it begins its own, so only one animation runs.
        /// </summary>
        private void PlayAnimation(int step)
        {
            // The step number is logged in debug mode before the switch, so out-of-range values
            // are logged too.
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Scan step:" + step, LogUtil.IndentType.None);
            }
            // Each case greys only the previous step's caption, so it assumes steps arrive one at
            // a time. Going from 1 to 3, for example, leaves step 1's caption highlighted.
            switch (step)
            {
                // Step 1 changes no brushes because the Loaded handler already highlighted it.
                case 1:
                    _donwloadStoryboard.Remove();
                    _gatheringStoryboard.Remove();
                    _analysisStoryboard.Remove();
                    _reportStoryboard.Remove();
                    _doneStoryboard.Remove();
                    _contactStoryboard.Begin();
                    break;
                // This case paints step 2's icon with the highlight brush. A SuccessStep or
                // FailStep of 2 set before this point would be painted over, so results should
                // follow ExcutingStep. The same holds for steps 3 to 5.
                case 2:
                    _contactStoryboard.Remove();
                    _gatheringStoryboard.Remove();
                    _analysisStoryboard.Remove();
                    _reportStoryboard.Remove();
                    _doneStoryboard.Remove();
                    _donwloadStoryboard.Begin();
                    _step1Text.Foreground = _textColor;
                    _step2Image.Foreground = _highlightColor;
                    _step2Text.Foreground = _highlightColor;
                    break;
                case 3:
                    _contactStoryboard.Remove();
                    _donwloadStoryboard.Remove();
                    _analysisStoryboard.Remove();
                    _reportStoryboard.Remove();
                    _doneStoryboard.Remove();
                    _gatheringStoryboard.Begin();
                    _step2Text.Foreground = _textColor;
                    _step3Image.Foreground = _highlightColor;
                    _step3Text.Foreground = _highlightColor;
                    break;
                case 4:
                    _contactStoryboard.Remove();
                    _donwloadStoryboard.Remove();
                    _gatheringStoryboard.Remove();
                    _reportStoryboard.Remove();
                    _doneStoryboard.Remove();
                    _analysisStoryboard.Begin();
                    _step3Text.Foreground = _textColor;
                    _step4Image.Foreground = _highlightColor;
                    _step4Text.Foreground = _highlightColor;
                    break;
                case 5:
                    _contactStoryboard.Remove();
                    _donwloadStoryboard.Remove();
                    _gatheringStoryboard.Remove();
                    _analysisStoryboard.Remove();
                    _doneStoryboard.Remove();
                    _reportStoryboard.Begin();
                    _step4Text.Foreground = _textColor;
                    _step5Image.Foreground = _highlightColor;
                    _step5Text.Foreground = _highlightColor;
                    break;
                // Step 6 has no icon or caption of its own. It only ends step 5's highlight and
                // plays the done storyboard.
                case 6:
                    _contactStoryboard.Remove();
                    _donwloadStoryboard.Remove();
                    _gatheringStoryboard.Remove();
                    _analysisStoryboard.Remove();
                    _reportStoryboard.Remove();
                    _doneStoryboard.Begin();
                    _step5Text.Foreground = _textColor;
                    break;
            }
        }


        /// <summary>
        /// Marks one step as failed. The failure text is looked up on every call, before the step
        /// is checked.
        /// </summary>
        private void SetFailImage(int step)
        {
            string failStr = Translations.Instance.GetTranslationFromKey("GLB_Failed");
            switch (step)
            {
                case 1:
                    _step1Image.Text = HttpUtility.HtmlDecode("&#xe817;");
                    AutomationProperties.SetName(_step1Image, failStr);
                    // The failure text and the caption are joined with no separator. With the text
                    // "Failed" and the caption "Analysis", for example, the name becomes
                    // "FailedAnalysis".
                    AutomationProperties.SetName(_step1TextNarrator, failStr + _step1Text.Text);
                    // A new red brush replaces the shared highlight or grey brush for this icon
                    // only.
                    _step1Image.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case 2:
                    _step2Image.Text = HttpUtility.HtmlDecode("&#xe817;");
                    AutomationProperties.SetName(_step2Image, failStr);
                    AutomationProperties.SetName(_step2TextNarrator, failStr + _step2Text.Text);
                    _step2Image.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case 3:
                    _step3Image.Text = HttpUtility.HtmlDecode("&#xe817;");
                    AutomationProperties.SetName(_step3Image, failStr);
                    AutomationProperties.SetName(_step3TextNarrator, failStr + _step3Text.Text);
                    _step3Image.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case 4:
                    _step4Image.Text = HttpUtility.HtmlDecode("&#xe817;");
                    AutomationProperties.SetName(_step4Image, failStr);
                    AutomationProperties.SetName(_step4TextNarrator, failStr + _step4Text.Text);
                    _step4Image.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case 5:
                    _step5Image.Text = HttpUtility.HtmlDecode("&#xe817;");
                    AutomationProperties.SetName(_step5Image, failStr);
                    AutomationProperties.SetName(_step5TextNarrator, failStr + _step5Text.Text);
                    _step5Image.Foreground = new SolidColorBrush(Colors.Red);
                    break;
            }
        }

        /// <summary>
        /// Mirrors SetFailImage, with the translated success text and a green brush.
        /// </summary>
        private void SetSuccessImage(int step)
        {
            string successStr = Translations.Instance.GetTranslationFromKey("GLB_Success");
            switch (step)
            {
                case 1:
                    // Restores the character set at load. Without this, a step that had failed
                    // earlier would keep the failure character.
                    _step1Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
                    AutomationProperties.SetName(_step1Image ,successStr);
                    AutomationProperties.SetName(_step1TextNarrator, successStr + _step1Text.Text);
                    _step1Image.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case 2:
                    _step2Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
                    AutomationProperties.SetName(_step2Image, successStr);
                    AutomationProperties.SetName(_step2TextNarrator, successStr + _step2Text.Text);
                    _step2Image.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case 3:
                    _step3Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
                    AutomationProperties.SetName(_step3Image, successStr);
                    AutomationProperties.SetName(_step3TextNarrator, successStr + _step3Text.Text);
                    _step3Image.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case 4:
                    _step4Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
                    AutomationProperties.SetName(_step4Image, successStr);
                    AutomationProperties.SetName(_step4TextNarrator, successStr + _step4Text.Text);
                    _step4Image.Foreground = new SolidColorBrush(Colors.Green);
                    break;
                case 5:
                    _step5Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
                    AutomationProperties.SetName(_step5Image, successStr);
                    AutomationProperties.SetName(_step5TextNarrator, successStr + _step5Text.Text);
                    _step5Image.Foreground = new SolidColorBrush(Colors.Green);
                    break;
            }
        }
     }
}
