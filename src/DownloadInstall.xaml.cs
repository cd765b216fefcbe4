/*
 * Shows the progress of an update run: three fixed preparation steps, then one row for each update
 * item, then a done state. Callers drive it through the ExcutingStep, SuccessStep and FailStep
 * dependency properties. Their static change callbacks recolour step glyphs, swap glyph text and
 * screen-reader names, and start one storyboard while removing the rest. The number of update rows
 * is unknown until the items panel loads during the connect step; its item count then sizes static
 * arrays, and each row element's Loaded event fills them in load order. All of this state is
 * static, so the callbacks act on the controls that the most recently constructed instance
 * captured.
 */
using HP.SupportFramework.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MitaLia
{
	/// <summary>
	/// Interaction logic for DownloadInstall.xaml
	/// </summary>
	public partial class DownloadInstall : UserControl
	{
		#region Private Members

		/// <summary>
		/// Step number of the final update row, set to item count plus 3 in UpdatesPanel_Loaded so
		/// that rows take steps 4 to _laststep and _laststep + 1 means done; with 3 updates it is 6
		/// and step 7 plays the done animation.
		/// </summary>
		static int _laststep;

		/// <summary>
		/// Per-instance fill positions used by Item_Loaded outside the connect step, where rows are
		/// captured again into the existing static arrays starting from 0.
		/// </summary>
		private int imageIndex;
		private int textIndex;
		private int panelIndex;

		/// <summary>
		/// Storyboards for each phase; the constructor replaces each with a clone, and
		/// PlayAnimation begins one and removes the others so only the current phase animates.
		/// </summary>
		static Storyboard _restorepointStoryboard;
		static Storyboard _checkingSpaceStoryboard;
		static Storyboard _connectingStoryboard;
		static Storyboard _downloadingStoryboard;
		static Storyboard _installingStoryboard;
		static Storyboard _doneStoryboard;


		static SolidColorBrush _blueColor;
		static Color _defaultcolor;
		static SolidColorBrush _greyColor;

		/// <summary>
		/// The three step glyphs are assigned in reverse of their control names: step 1 is image3,
		/// step 3 is image1.
		/// </summary>
		private static TextBlock _step1Image;
		private static TextBlock _step2Image;
		private static TextBlock _step3Image;

		private static TextBlock _step1Text;
		private static TextBlock _step2Text;
		private static TextBlock _step3Text;

		/// <summary>
		/// Separate TextBlocks whose automation names carry the status read out by screen readers,
		/// kept apart from the visible step texts.
		/// </summary>
		private static TextBlock _step1TextNarrator;
		private static TextBlock _step2TextNarrator;
		private static TextBlock _step3TextNarrator;

		/// <summary>
		/// Per-row controls indexed by update position (step - 4); entries stay null until the
		/// matching element raises Loaded, which is why IsRowBuilt is checked before use.
		/// </summary>
		static TextBlock[] _updateImages;
		static TextBlock[] _updateTexts;
		static DockPanel[] _updatePanels;
		static TextBlock[] _updateTextsNarrator;
		static Grid[] _progressBars;

		/// <summary>
		/// Fill positions for the connect-step pass in Item_Loaded; each array has its own counter
		/// because icons, texts, panels and grids load as separate events.
		/// </summary>
		static int _totalupdates = 0;
		static int _updateimageIndex = 0;
		static int _updateTextIndex = 0;
		static int _updateTextNarratorIndex = 0;
		static int _updatepanelIndex = 0;
		/// <summary>
		/// Index of the row currently highlighted, -1 while none is, so PlayAnimation skips
		/// un-highlighting on the first row.
		/// </summary>
		static int _lastupdateIndex = -1;
		static int _progressBarIndex = 0;
		#endregion

		#region Constructor

		public DownloadInstall()
		{
			// Static state outlives earlier instances, so counters are reset here and the image
			// array is cleared, which makes IsRowBuilt report false until the new items panel
			// loads.
			_totalupdates = 0;
			_updateimageIndex = 0;
			_updateTextIndex = 0;
			_updateTextNarratorIndex = 0;
			_updatepanelIndex = 0;
			_lastupdateIndex = -1;
			_updateImages = null;
			InitializeComponent();
			// Below 900 wide, the animation and details are docked to the top so they stack
			// vertically; otherwise they are docked to the right.
			if (SharedCommon.WindowWidth < 900)
			{
				DockPanel.SetDock(animation, Dock.Top);
				DockPanel.SetDock(details, Dock.Top);
			}
			else
			{
				DockPanel.SetDock(animation, Dock.Right);
				DockPanel.SetDock(details, Dock.Right);
			}
			txtRestorePoint.Text = Translations.Instance.GetTranslationFromKey("UPD_CreateRestorePoint");
			txtCheckDisk.Text = Translations.Instance.GetTranslationFromKey("UPD_Checking_Disk_Space");
			txtConnecting.Text = Translations.Instance.GetTranslationFromKey("UPD_Connect_to_HP_servers");
			// Screen-reader names follow the visual order of the steps, so image1 and tbStep3 both
			// get the restore-point text.
			AutomationProperties.SetName(image1, txtRestorePoint.Text);
			AutomationProperties.SetName(image2, txtCheckDisk.Text);
			AutomationProperties.SetName(image3, txtConnecting.Text);
			AutomationProperties.SetName(tbStep1, txtConnecting.Text);
			AutomationProperties.SetName(tbStep2, txtCheckDisk.Text);
			AutomationProperties.SetName(tbStep3, txtRestorePoint.Text);
			// The lookups cast directly, so a missing or mistyped resource key fails construction
			// with an exception.
			_restorepointStoryboard = ((Storyboard)FindResource("Restore_point"));
			_checkingSpaceStoryboard = ((Storyboard)FindResource("gathering data"));
			_connectingStoryboard = ((Storyboard)FindResource("Contact server"));
			_downloadingStoryboard = ((Storyboard)FindResource("donwload update definition"));
			_installingStoryboard = ((Storyboard)FindResource("Analysis"));
			_doneStoryboard = ((Storyboard)FindResource("Done"));

			_blueColor = (SolidColorBrush)FindResource("Font_color_Blue");
			_defaultcolor = (Color)FindResource("default panel color");
			_greyColor = (SolidColorBrush)FindResource("Font_color_grey");

			// Each cloned storyboard is stored under a key prefixed with this control's Name.
			// Adding the same key twice to one dictionary throws.
			_restorepointStoryboard = _restorepointStoryboard.Clone();
			_checkingSpaceStoryboard = _checkingSpaceStoryboard.Clone();
			_connectingStoryboard = _connectingStoryboard.Clone();
			_downloadingStoryboard = _downloadingStoryboard.Clone();
			_installingStoryboard = _installingStoryboard.Clone();
			_doneStoryboard = _doneStoryboard.Clone();


			Resources.Add(Name + "_restorepointStoryboard", _restorepointStoryboard);
			Resources.Add(Name + "_checkingSpaceStoryboard", _checkingSpaceStoryboard);
			Resources.Add(Name + "_connectingStoryboard", _connectingStoryboard);
			Resources.Add(Name + "_downloadingStoryboard", _downloadingStoryboard);
			Resources.Add(Name + "_installingStoryboard", _installingStoryboard);
			Resources.Add(Name + "_doneStoryboard", _doneStoryboard);

			// Maps logical steps onto controls: step 1 is connecting, step 2 is disk check, step 3
			// is restore point.
			_step1Image = image3;
			_step2Image = image2;
			_step3Image = image1;

			_step1Text = txtConnecting;
			_step2Text = txtCheckDisk;
			_step3Text = txtRestorePoint;

			_step1TextNarrator = tbStep1;
			_step2TextNarrator = tbStep2;
			_step3TextNarrator = tbStep3;

			// Step 1 starts highlighted before any step value arrives; UserControl_Loaded sets it
			// blue again together with the other defaults.
			_step1Image.Foreground = _blueColor;
			_step1Text.Foreground = _blueColor;
		}

		#endregion

		#region Public Properties

		public string UpdateTitle
		{
			get { return (string)GetValue(UpdateTitleProperty); }
			set { SetValue(UpdateTitleProperty, value); }
		}

		// Using a DependencyProperty as the backing store for UpdateTitle.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty UpdateTitleProperty =
			DependencyProperty.Register("UpdateTitle", typeof(string), typeof(DownloadInstall), new PropertyMetadata(OnUpdateTitleChanged));

		/// <summary>
		/// Registered as the UpdateTitle change callback but takes no action, so changes affect
		/// only bindings.
		/// </summary>
		private static void OnUpdateTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}

		/// <summary>
		/// Looked up on every read, so it always returns the current translation of the key.
		/// </summary>
		public string DownloadingTitle
		{
			get
			{
				return Translations.Instance.GetTranslationFromKey("UPD_Downloading");
			}
		}

		public string InstallingTitle
		{
			get
			{
				return Translations.Instance.GetTranslationFromKey("UPD_Installing");
			}
		}

		/// <summary>
		/// Compared in UserControl_Loaded against the restore-point step; when equal, that panel is
		/// collapsed.
		/// </summary>
		public int HideStep
		{
			get { return (int)GetValue(HideStepProperty); }
			set { SetValue(HideStepProperty, value); }
		}

		// Using a DependencyProperty as the backing store for HideStep.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty HideStepProperty =
			DependencyProperty.Register("HideStep", typeof(int), typeof(DownloadInstall));

		public List<object> UpdateList
		{
			get { return (List<object>)GetValue(UpdateListProperty); }
			set { SetValue(UpdateListProperty, value); }
		}

		// Using a DependencyProperty as the backing store for UpdateList.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty UpdateListProperty =
			DependencyProperty.Register("UpdateList", typeof(List<object>), typeof(DownloadInstall));

		/// <summary>
		/// Opacity is set before the animation changes, so earlier steps are fully shown when the
		/// next phase begins.
		/// </summary>
		private static void OnExcutingStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			int status = (int)e.NewValue;
			SetStepsOpacity(status);
			PlayAnimation(status);
		}

		/// <summary>
		/// Step 2 brings step 1 to full opacity and step 3 brings steps 1 and 2; update, done and
		/// other values leave opacity as it is.
		/// </summary>
		private static void SetStepsOpacity(int step)
		{
			if (step == (int)Global.StepStatus.STEP_2_CHECKING_DISK_SPACE)
			{
				_step1Image.Opacity = 1;
			}
			else if (step == (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT)
			{
				_step1Image.Opacity = 1;
				_step2Image.Opacity = 1;
			}
			else
			{
				return;
			}
		}

		public int ExcutingStep
		{
			get { return (int)GetValue(ExcutingStepProperty); }
			set { SetValue(ExcutingStepProperty, value); }
		}

		// Using a DependencyProperty as the backing store for ExcutingStep.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ExcutingStepProperty =
			DependencyProperty.Register("ExcutingStep", typeof(int), typeof(DownloadInstall), new PropertyMetadata(OnExcutingStepChanged));

		private static void OnSuccessStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			int status = (int)e.NewValue;
			SetSuccessImage(status);
		}

		public int SuccessStep
		{
			get { return (int)GetValue(SuccessStepProperty); }
			set { SetValue(SuccessStepProperty, value); }
		}

		// Using a DependencyProperty as the backing store for SuccessStep.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty SuccessStepProperty =
			DependencyProperty.Register("SuccessStep", typeof(int), typeof(DownloadInstall), new PropertyMetadata(OnSuccessStepChanged));

		private static void OnFailStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			int status = (int)e.NewValue;
			SetFailImage(status);
		}

		public int FailStep
		{
			get { return (int)GetValue(FailStepProperty); }
			set { SetValue(FailStepProperty, value); }
		}

		// Using a DependencyProperty as the backing store for FailStep.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty FailStepProperty =
			DependencyProperty.Register("FailStep", typeof(int), typeof(DownloadInstall), new PropertyMetadata(OnFailStepChanged));

		#endregion

		
		/// <summary>
		/// The fixed steps are matched first. The done check (_laststep + 1) comes before the
		/// general step &gt;= 4 branch, because the done step number is also at least 4.
		/// </summary>
		private static void PlayAnimation(int step)
		{
			//do animation base on the update step
			if (step > (int)Global.StepStatus.STEP_0_DEFAULT)
			{
				if (step == (int)Global.StepStatus.STEP_1_CONNECT_SERVER)
				{
					_restorepointStoryboard.Remove();
					_checkingSpaceStoryboard.Remove();
					_connectingStoryboard.Begin();
					_installingStoryboard.Remove();
					_downloadingStoryboard.Remove();
					_doneStoryboard.Remove();
				}
				else if (step == (int)Global.StepStatus.STEP_2_CHECKING_DISK_SPACE)
				{
					_restorepointStoryboard.Remove();
					_checkingSpaceStoryboard.Begin();
					_connectingStoryboard.Remove();
					_installingStoryboard.Remove();
					_downloadingStoryboard.Remove();
					_doneStoryboard.Remove();
					_step1Text.Foreground = _greyColor;
					_step2Image.Foreground = _blueColor;
					_step2Text.Foreground = _blueColor;
				}
				else if (step == (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT)
				{
					_restorepointStoryboard.Begin();
					_checkingSpaceStoryboard.Remove();
					_connectingStoryboard.Remove();
					_installingStoryboard.Remove();
					_downloadingStoryboard.Remove();
					_doneStoryboard.Remove();
					_step2Text.Foreground = _greyColor;
					_step3Image.Foreground = _blueColor;
					_step3Text.Foreground = _blueColor;
				}
				else if (step == _laststep + 1)
				{
					// Clears the last row's highlight (panel background, progress grid, text
					// colour) before the done animation starts.
					if (_lastupdateIndex >= 0)
					{
						_updatePanels[_lastupdateIndex].Background = new SolidColorBrush(_defaultcolor);
						_progressBars[_lastupdateIndex].Visibility = Visibility.Hidden;
						_updateTexts[_lastupdateIndex].Foreground = _greyColor;
					}
					_doneStoryboard.Begin();
					_restorepointStoryboard.Remove();
					_checkingSpaceStoryboard.Remove();
					_connectingStoryboard.Remove();
					_installingStoryboard.Remove();
					_downloadingStoryboard.Remove();
				}
				else if (step >= 4)
				{
					// Row index from the step: step 5 gives index 1, the second update. If that
					// row is not built yet, the previous highlight is still cleared and the
					// installing storyboard still plays, but no row is lit and _lastupdateIndex
					// keeps its old value.
					int index = (step - 4);
					if (_lastupdateIndex >= 0)
					{
						_progressBars[_lastupdateIndex].Visibility = Visibility.Hidden;
						_updateTexts[_lastupdateIndex].Foreground = _greyColor;
					}
					if (IsRowBuilt(index))
					{
						_updateImages[index].Foreground = _blueColor;
						_updateTexts[index].Foreground = _blueColor;
						_lastupdateIndex = index;
						_progressBars[index].Visibility = Visibility.Visible;
					}
					_doneStoryboard.Remove();
					_restorepointStoryboard.Remove();
					_checkingSpaceStoryboard.Remove();
					_connectingStoryboard.Remove();
					_installingStoryboard.Begin();
					_downloadingStoryboard.Remove();
					// Preparation texts 2 and 3 are greyed on every update step, not only on the
					// first one.
					_step2Text.Foreground = _greyColor;
					_step3Text.Foreground = _greyColor;
				}
			}
			else
			{
				return;
			}
		}

		/// <summary>
		/// Turns the given step's glyph red with the glyph string shared by every failure branch.
		/// Its screen-reader names are prefixed with the translated failure word, so the narrator
		/// reads the failure before the step text.
		/// </summary>
		private static void SetFailImage(int step)
		{
			//set attention / failed image
			if (step > (int)Global.StepStatus.STEP_0_DEFAULT)
			{
				string failed = Translations.Instance.GetTranslationFromKey("GLB_Failed");
				if (step == (int)Global.StepStatus.STEP_1_CONNECT_SERVER)
				{
					_step1Image.Text = HttpUtility.HtmlDecode("&#xe817;");
					AutomationProperties.SetName(_step1Image, failed);
					AutomationProperties.SetName(_step1TextNarrator, failed + _step1Text.Text);
					_step1Image.Foreground = new SolidColorBrush(Colors.Red);
				}
				else if (step == (int)Global.StepStatus.STEP_2_CHECKING_DISK_SPACE)
				{
					_step2Image.Text = HttpUtility.HtmlDecode("&#xe817;");
					AutomationProperties.SetName(_step2Image, failed);
					AutomationProperties.SetName(_step2TextNarrator, failed + _step2Text.Text);
					_step2Image.Foreground = new SolidColorBrush(Colors.Red);

				}
				else if (step == (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT)
				{
					_step3Image.Text = HttpUtility.HtmlDecode("&#xe817;");
					AutomationProperties.SetName(_step3Image, failed);
					AutomationProperties.SetName(_step3TextNarrator, failed + _step3Text.Text);
					_step3Image.Foreground = new SolidColorBrush(Colors.Red);
				}
				else if (step < _laststep)
				{
					int index = (step - 4);
					if (IsRowBuilt(index))
					{
						_updateImages[index].Text = HttpUtility.HtmlDecode("&#xe817;");
						AutomationProperties.SetName(_updateImages[index], failed);
						AutomationProperties.SetName(_updateTextsNarrator[index], failed + Translations.Instance.GetTranslationFromKey("GLB_Download_install") + _updateTexts[index].Text);
						_updateImages[index].Foreground = new SolidColorBrush(Colors.Red);

					}
				}
				else if (step == _laststep && IsRowBuilt(_laststep - 4))
				{
					_updateImages[_laststep - 4].Text = HttpUtility.HtmlDecode("&#xe817;");
					AutomationProperties.SetName(_updateImages[_laststep - 4], failed);
					AutomationProperties.SetName(_updateTextsNarrator[_laststep - 4], failed + Translations.Instance.GetTranslationFromKey("GLB_Download_install") + _updateTexts[_laststep - 4].Text);
					_updateImages[_laststep - 4].Foreground = new SolidColorBrush(Colors.Red);
				}
			}
			else
			{
				return;
			}
		}

		/// <summary>
		/// Mirrors SetFailImage with the success glyph, green colour and translated success prefix,
		/// and uses the same step-to-row mapping.
		/// </summary>
		private static void SetSuccessImage(int step)
		{
			//set done / success image
			if (step > (int)Global.StepStatus.STEP_0_DEFAULT)
			{
				string success = Translations.Instance.GetTranslationFromKey("GLB_Success");
				if (step == (int)Global.StepStatus.STEP_1_CONNECT_SERVER)
				{
					_step1Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
					AutomationProperties.SetName(_step1Image, success);
					AutomationProperties.SetName(_step1TextNarrator, success + _step1Text.Text);
					_step1Image.Foreground = new SolidColorBrush(Colors.Green);
				}
				else if (step == (int)Global.StepStatus.STEP_2_CHECKING_DISK_SPACE)
				{
					_step2Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
					AutomationProperties.SetName(_step2Image, success);
					AutomationProperties.SetName(_step2TextNarrator, success + _step2Text.Text);
					_step2Image.Foreground = new SolidColorBrush(Colors.Green);
				}
				else if (step == (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT)
				{
					_step3Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
					AutomationProperties.SetName(_step3Image, success);
					AutomationProperties.SetName(_step3TextNarrator, success + _step3Text.Text);
					_step3Image.Foreground = new SolidColorBrush(Colors.Green);
				}
				else if (step < _laststep)
				{
					int index = step - 4;
					if (IsRowBuilt(index))
					{
						_updateImages[index].Text = HttpUtility.HtmlDecode("&#xe81f;");
						AutomationProperties.SetName(_updateImages[index], success);
						AutomationProperties.SetName(_updateTextsNarrator[index], success + Translations.Instance.GetTranslationFromKey("GLB_Download_install") + _updateTexts[index].Text);
						_updateImages[index].Foreground = new SolidColorBrush(Colors.Green);
					}
				}
				else if (step == _laststep && IsRowBuilt(_laststep - 4))
				{
					_updateImages[_laststep - 4].Text = HttpUtility.HtmlDecode("&#xe81f;");
					AutomationProperties.SetName(_updateImages[_laststep - 4], success);
					AutomationProperties.SetName(_updateTextsNarrator[_laststep - 4], success + Translations.Instance.GetTranslationFromKey("GLB_Download_install") + _updateTexts[_laststep - 4].Text);
					_updateImages[_laststep - 4].Foreground = new SolidColorBrush(Colors.Green);
				}
			}
			else
			{
				return;
			}
		}

		/// <summary>
		/// The update rows are built only as their items load; a window that is never shown, as
		/// in the automatic runs, or steps that arrive before the rows load leave them unbuilt.
		/// </summary>
		private static bool IsRowBuilt(int index)
		{
			// All five arrays are checked because each is filled by its own Loaded event; only
			// _updateImages is tested for null, since UpdatesPanel_Loaded allocates all five
			// together.
			return _updateImages != null && index >= 0 && index < _updateImages.Length && _updateImages[index] != null && _updateTexts[index] != null
				&& _updateTextsNarrator[index] != null && _updatePanels[index] != null && _progressBars[index] != null;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			//set default step icon image state and text
			_step1TextNarrator.Focus();
			_step1Image.Foreground = _blueColor;
			_step2Image.Foreground = _greyColor;
			_step3Image.Foreground = _greyColor;

			_step1Image.Text = HttpUtility.HtmlDecode("&#xe81f;");
			_step2Image.Text = HttpUtility.HtmlDecode("&#xe821;");
			_step3Image.Text = HttpUtility.HtmlDecode("&#xe812;");

			// When the caller hides the restore-point step, its panel is both collapsed and given
			// zero height.
			if (HideStep == (int)Global.StepStatus.STEP_3_CREATE_RESTORE_POINT)
			{
				restore_panel.Visibility = Visibility.Collapsed;
				restore_panel.Height = 0;
			}
		}

		private void UpdatesPanel_Loaded(object sender, RoutedEventArgs e)
		{
			//for update step only
			//Because don't know how many updates might be installing and it is different from various system
			//so get the updates items count and then create status image,panel,texts dynamically during [loaded panel]
			if (ExcutingStep == (int)Global.StepStatus.STEP_1_CONNECT_SERVER)
			{
				// Runs only during the connect step, so rows are sized once per run; with zero
				// items _laststep becomes 3 and step 4 is the done step.
				_totalupdates = UpdatePanelItems.Items.Count;
				_laststep = _totalupdates + 3;
				_updateImages = new TextBlock[_totalupdates];
				_updateTexts = new TextBlock[_totalupdates];
				_updateTextsNarrator = new TextBlock[_totalupdates];
				_updatePanels = new DockPanel[_totalupdates];
				_progressBars = new Grid[_totalupdates];
				// Counters restart at 0 because the arrays were just replaced and Item_Loaded
				// fills them from the start.
				_updatepanelIndex = 0;
				_updateimageIndex = 0;
				_updateTextIndex = 0;
				_updateTextNarratorIndex = 0;
				_progressBarIndex = 0;
			}
		}

		private void Item_Loaded(object sender, RoutedEventArgs e)
		{
			// Elements are told apart by type and by their Name: TextBlocks by name, then
			// DockPanel and Grid by type.
			if (ExcutingStep == (int)Global.StepStatus.STEP_1_CONNECT_SERVER)
			{

				TextBlock item = sender as TextBlock;
				//during panel loaded,add step icons/panels/texts based on update count and in order
				if (item != null)
				{
					if (item.Name == "downloadIcon")
					{
						item.Text = HttpUtility.HtmlDecode("&#xe807;");
						item.Foreground = _greyColor;
						AutomationProperties.SetName(item, Translations.Instance.GetTranslationFromKey("GLB_Download_install"));
						// Counters advance even when the array is full, so extra Loaded events for
						// more elements than counted items are dropped instead of overflowing.
						if (_updateImages.Length > _updateimageIndex)
						{
							_updateImages[_updateimageIndex] = item;
						}
						_updateimageIndex++;

					}

					if (item.Name == "downloadText")
					{
						if (_updateTexts.Length > _updateTextIndex)
						{
							_updateTexts[_updateTextIndex] = item;
						}
						_updateTextIndex++;
					}
					if (item.Name == "tbInstall")
					{
						AutomationProperties.SetName(item, Translations.Instance.GetTranslationFromKey("GLB_Download_install") + item.Text);
						if (_updateTextsNarrator.Length > _updateTextNarratorIndex)
						{
							_updateTextsNarrator[_updateTextNarratorIndex] = item;
						}
						_updateTextNarratorIndex++;
					}

				}

				if (sender is DockPanel) //update panel elements
				{
					if (_updatePanels.Length > _updatepanelIndex)
					{
						_updatePanels[_updatepanelIndex] = (DockPanel)sender;
					}
					_updatepanelIndex++;
					// Makes the second row's panel visible as soon as it is captured.
					if (_updatePanels.Length > 1 && _updatePanels[1] != null)
					{
						_updatePanels[1].Visibility = Visibility.Visible;
					}
				}
				
				if (sender is Grid) // progress bar mask
				{
					if (_progressBars.Length > _progressBarIndex)
					{
						_progressBars[_progressBarIndex] = (Grid)sender;
						// Each progress grid starts hidden; only the first is then shown, so the
						// first row shows its bar before any update step highlights it.
						_progressBars[_progressBarIndex].Visibility = Visibility.Hidden;
					}
					_progressBarIndex++;
					if (_progressBars[0] != null)
					{
						_progressBars[0].Visibility = Visibility.Visible;
					}
				}
			}
			else //other steps
			{
				TextBlock item = sender as TextBlock;
				//during panel loaded,add step icons and texts
				if (_updateImages != null && item != null && imageIndex < _updateImages.Count())
				{
					if (item.Name == "downloadIcon")
					{

						item.Text = HttpUtility.HtmlDecode("&#xe807;");
						item.Foreground = _greyColor;

						_updateImages[imageIndex] = item;
						imageIndex++;

					}

					if (item.Name == "downloadText")
					{
						_updateTexts[textIndex] = item;
						textIndex++;
					}
				}
				if (sender is DockPanel)
				{
					panelIndex++;
				}
			}
		}
	}
}
