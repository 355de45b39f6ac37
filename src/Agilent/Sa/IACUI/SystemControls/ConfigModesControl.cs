/*
 * Presents the licensed applications as a checked, orderable list so the user can choose which
 * ones are preloaded at startup, and shows their estimated virtual memory against a limit in a bar
 * chart. OnLoad reads the licensed-app dictionary, the ordered name list and the preload list from
 * an IApplicationPreloadConfig. PopulateListView builds one row per ordered name from them. Check
 * changes, button clicks and ShowEvents notifications edit the rows and recompute memory usage.
 * OnApplyChanges or UpdateAppPreloadConfig then copy row order and check states back into the two
 * lists. Event subscriptions follow the parent: added when a parent is set, removed when it is
 * cleared or the control is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;

using Agilent.SA.InstInterfaces;
using Agilent.SA.Utils;
using Agilent.SA.WindowsAPI;
using Agilent.SA.Forms;
using ListViewInUserControlTest;


namespace Agilent.SA.IACUI.SystemControls
{
	/// <summary>
	/// Summary description for ConfigApplicationsControl.
	/// </summary>
	public class ConfigModesControl : UserControl,IMessageFilter, ISystemView
	{
		/// <summary>
		/// Fires when ConfigChanged, used for notifying ConfigApplicationsPresenter
		/// </summary>
		public event EventHandler ConfigChanged;
 
        /// <summary>
        /// Selects which instruction texts are shown and hides the four list buttons when true.
        /// </summary>
        Boolean _integratedWithXSA = false;
		#region Helper constants
		/// <summary>
		/// Name given to subitem 0 so the title can be looked up by key when the power-on marker is
		/// added or removed.
		/// </summary>
		private const string	APP_TITLE		= "TITLE";
		/// <summary>
		/// Name of the subitem that holds the SCPI name; every handler uses it as the row's key to
		/// compare against PowerOnMode and to build the saved lists.
		/// </summary>
		private const string	SCPI_NAME		= "SCPI_NAME";
		/// <summary>
		/// Stored in a row's Tag to mark the power-on row, so OnPowerOnModeChanged can find the old
		/// one without comparing names.
		/// </summary>
		private const string	POWER_ON_MODE	= "PowerOnMode";
		/// <summary>
		/// Windows keydown message sent when Alt is held; handled alongside WM_KEYDOWN in
		/// PreFilterMessage.
		/// </summary>
		private const int		WM_SYSKEYDOWN	= 0x0104;

		#endregion

		#region fields

		private System.ComponentModel.IContainer	components				= null;

		#region Preload
		/// <summary>
		/// Source of the app data, memory estimates and PowerOnMode; methods below call it without
		/// a null check.
		/// </summary>
		private IApplicationPreloadConfig			_iAppPreloadConfig		= null;
		/// <summary>
		/// Keyed by SCPI name; PopulateListView and SelectDependentApps index it directly, so every
		/// name in the ordered list must be a key.
		/// </summary>
		private	Dictionary<string,IApplicationInfo>	_licensedInternalApps	= null;
		/// <summary>
		/// Display order of all licensed apps; cleared and refilled from the row order when changes
		/// are applied.
		/// </summary>
		private List<string>						_orderedAllAppsList		= null;
		/// <summary>
		/// SCPI names whose rows are checked; drives the initial check marks.
		/// </summary>
		private List<string>						_preloadAppsList		= null;
		#endregion Preload
		/// <summary>
		/// Stays null when no resource manager factory is available, which IntegrateWithXSA checks
		/// before reading messages.
		/// </summary>
		private ISAResourceManager	_irm;

		#region UI
		/// <summary>
		/// Set while rows are built or re-marked in code so that the ItemCheck and ItemChecked
		/// handlers skip their power-on and dependency logic.
		/// </summary>
		private Boolean _isPopulatingListView = false;
		#endregion

		#region UI Controls
		private Label _item1Lbl;
		private Label _item2Lbl;
		private Label _item3Lbl;
		private Label _item4Lbl;
		private Label _item5Lbl;
		private System.Windows.Forms.Label _instruction1_lbl;
		private Label _instruction2_lbl;
		private Label _instruction3_lbl;
		private Label _instruction4_lbl;
		private Label _instruction5_lbl;
		private GroupBox appsGroup;
		private Button _moveDown_btn;
		private Button _deselectAll_btn;
		private Button _moveUp_btn;
		private Button _selectAll_btn;
		private ListViewEx _appListViewEx;
		private ColumnHeader ModeName;
		private ColumnHeader VmSize;
		private SimpleBarChart _vmBarChart;
		private Label label5;
		private Label _vmUsage_lbl;
		private Label _vmUpperLimit_lbl;
		private Label label6;
		private ColumnHeader ScpiName;
		private ColumnHeader ScpiId;
		private Label label1;
		private Label _vmAvailable_lbl;
		private Label label2;
		#endregion UI Controls

		#endregion fields

		#region constructors and initialization

		/// <summary>
		/// Constructor. If not given a object, this will ask the Service Provider to give
		/// an object that supports IApplicationPreloadConfig.
		/// </summary>
		/// <param name="appPreloadConfig">The object that supports configuration
		/// for application preload, power on activity, estimated memory use, calculations etc.
		/// Supplying this by hand is optional and typically used early during initialization
		/// prior to instantiating the Service Provider plumbing</param>
		public ConfigModesControl(IApplicationPreloadConfig appPreloadConfig = null)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// UI fields. Debug tools can easily switch them to something more appropriate
			// for debugging.
			ISAResourceManagerFactory saManagerFactory = InstrumentServiceProvider.GetService<ISAResourceManagerFactory>();
			// Without a factory the instruction labels keep their designer placeholder text.
			if (saManagerFactory != null)
			{
				_irm = saManagerFactory.GetResourceManager("BaseInstrument");

				_instruction1_lbl.Text = _irm.GetMessage("SystemApp.ConfigApp_Msg1");
				_instruction2_lbl.Text = _irm.GetMessage("SystemApp.ConfigApp_Msg2");
				_instruction3_lbl.Text = _irm.GetMessage("SystemApp.ConfigApp_Msg3_Embedded");
				_instruction4_lbl.Text = _irm.GetMessage("SystemApp.ConfigApp_Msg4");
				_instruction5_lbl.Text = _irm.GetMessage("SystemApp.ConfigApp_Msg5_Embedded");
			}

			// If no object supplied, ask the Service Provider for one.
			// In all usual operations, this should now go through the Service Provider mechanism
			if (appPreloadConfig == null)
				_iAppPreloadConfig = InstrumentServiceProvider.GetService<IApplicationPreloadConfig>();
			else
				_iAppPreloadConfig = appPreloadConfig;

			// it should not be null.
			AssertUtil.DebugAssert("ConfigModesControl.OnLoad()", _iAppPreloadConfig != null,
				"_iAppPreloadConfig is null", "cannot get IApplicationPreloadConfig", null);
		}

        /// <summary>
        /// Setting this swaps instruction texts 3 and 5 between embedded and stand-alone messages
        /// and shows the list buttons only when false; the designer starts them hidden, so they
        /// appear only after this is set to false.
        /// </summary>
        public bool IntegrateWithXSA
        {
            get 
            {
                return _integratedWithXSA; 
            }
            set 
            {
                _integratedWithXSA = value;
                if (_irm != null)
                {
                    _instruction3_lbl.Text = _irm.GetMessage(value?"SystemApp.ConfigApp_Msg3_Embedded":"SystemApp.ConfigApp_Msg3_StandAlone");
                    _instruction5_lbl.Text = _irm.GetMessage(value ? "SystemApp.ConfigApp_Msg5_Embedded" : "SystemApp.ConfigApp_Msg5_StandAlone");
                }

                _selectAll_btn.Visible = _integratedWithXSA?false:true;
                _deselectAll_btn.Visible =  _integratedWithXSA ? false : true;
                _moveUp_btn.Visible =  _integratedWithXSA ? false : true;
                _moveDown_btn.Visible =  _integratedWithXSA ? false : true;
             }
        }

        /// <summary>
        /// Called from OnParentChanged when a parent is set; hooks button-equivalent ShowEvents
        /// commands plus config changes so the view reacts while it is in a container.
        /// </summary>
        public void Subsribe()
        {
			ShowEvents.SelectAll += OnSelectAll;
			ShowEvents.DeselectAll += OnDeselectAll;
			ShowEvents.SelectDeslect += OnSelectDeslect;
			ShowEvents.MoveUp += OnMoveUp;
			ShowEvents.MoveDown += OnMoveDown;
			ShowEvents.ApplyChanges += OnApplyChanges;
			ShowEvents.RestartXSA += OnRestartXSA;
			_iAppPreloadConfig.PowerOnModeChanged += OnPowerOnModeChanged;
            ShowEvents.ShowConfigModesView += OnShowConfigModesView;
        }

        /// <summary>
        /// Mirrors Subsribe; the config is checked for null because this also runs from Dispose.
        /// </summary>
        public void Unsubscribe()
        {
            ShowEvents.SelectAll -= OnSelectAll;
            ShowEvents.DeselectAll -= OnDeselectAll;
            ShowEvents.SelectDeslect -= OnSelectDeslect;
            ShowEvents.MoveUp -= OnMoveUp;
            ShowEvents.MoveDown -= OnMoveDown;
            ShowEvents.ApplyChanges -= OnApplyChanges;
            ShowEvents.RestartXSA -= OnRestartXSA;
            if (_iAppPreloadConfig != null)

            {
                _iAppPreloadConfig.PowerOnModeChanged -= OnPowerOnModeChanged;
            }

            ShowEvents.ShowConfigModesView -= OnShowConfigModesView;
        }

        /// <summary>
		/// Handler for the Load() handler, being loaded in the user control's container.
		/// This runs only once.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnLoad(EventArgs e)
		{
			// Runs the base load first; the rest needs the config lists and is skipped in the
			// designer.
			base.OnLoad(e);

			if (this.DesignMode) return;

            // These three must be read before PopulateListView, which indexes all of them.
            _licensedInternalApps = _iAppPreloadConfig.InstalledAndLicensedInternalApps;
            _orderedAllAppsList = _iAppPreloadConfig.OrderedLicensedApps;
            _preloadAppsList = _iAppPreloadConfig.PreloadApps;

            // Populate the list
            PopulateListView();

            // VM use metrics.
            UpdateVMUsage();
        }


		/// <summary>
		/// These handlers are shared by the ShowEvents commands and the designer-wired button Click
		/// events, and only forward to the helpers.
		/// </summary>
		private void OnSelectAll(object sender, EventArgs e)
		{
			SelectAll();
		}

		private void OnDeselectAll(object sender, EventArgs e)
		{
			DeselectAll();
		}

		private void OnSelectDeslect(object sender, EventArgs e)
		{
			SelectDeselect();
		}

		private void OnMoveUp(object sender, EventArgs e)
		{
            MoveUp();
		}

		private void OnMoveDown(object sender, EventArgs e)
		{
            MoveDown();
		}

		/// <summary>
		/// Rebuilds both lists from the current rows, then persists. Example: rows A (checked), B,
		/// C (checked) give ordered [A, B, C] and preload [A, C].
		/// </summary>
		private void OnApplyChanges(object sender, EventArgs e)
		{
			_orderedAllAppsList.Clear();
			_preloadAppsList.Clear();

			for (int i=0; i<_appListViewEx.Items.Count; i++)
			{
				string scpiName	= _appListViewEx.Items[i].SubItems[SCPI_NAME].Text;
				bool isChecked	= _appListViewEx.Items[i].Checked;

				_orderedAllAppsList.Add(scpiName);
				if (isChecked)
					_preloadAppsList.Add(scpiName);
			}

			// Write the app preload info to registry
			_iAppPreloadConfig.WriteToRegistry();
		}

		/// <summary>
		/// Forwards the ShowEvents restart command to RestartXSA.
		/// </summary>
		private void OnRestartXSA(object sender, EventArgs e)
		{
            RestartXSA();
		}

        /// <summary>
        /// Removal from a container drops all subscriptions so a detached control stops reacting to
        /// global events.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (this.Parent == null)
            {
                Unsubscribe();
            }
            else
            {
                Subsribe();
            }
        }

        /// <summary>
        /// The null checks skip the rebuild until OnLoad has filled the lists, so a show before
        /// load does nothing.
        /// </summary>
        private void OnShowConfigModesView(object sender, EventArgs e)
        {
            // load if not already loaded, skip populating again if already loaded
            if ((_iAppPreloadConfig != null)
                && (_licensedInternalApps != null)
                && (_orderedAllAppsList != null)
                && (_preloadAppsList != null))
            {
                PopulateListView();
                UpdateVMUsage();
            }
        }

		/// <summary>
		/// The flag stops the check handlers from reacting while SetListViewItemToPowerOnMode sets
		/// Checked in code. The old marker is removed first so that only one row shows the star and
		/// gray style.
		/// </summary>
		private void OnPowerOnModeChanged(object sender, EventArgs e)
		{
            _isPopulatingListView = true;
            _appListViewEx.BeginUpdate();

			// First clear the old power-on mode if any
			foreach (ListViewItem lvi in _appListViewEx.Items)
			{
				// Every row gets a Tag in PopulateListView, either this constant or an empty
				// string, so ToString has a value here.
				if (lvi.Tag.ToString() == POWER_ON_MODE)
				{
					SetListViewItemToPowerOnMode(lvi, false);	// turn off power on
					break;
				}
			}
			
			// Set the new power-on mode
			foreach (ListViewItem lvi in _appListViewEx.Items)
			{
				// Only the first row whose SCPI name matches the new PowerOnMode is marked.
				if (lvi.SubItems[SCPI_NAME].Text == _iAppPreloadConfig.PowerOnMode)
				{
					SetListViewItemToPowerOnMode(lvi, true);	// turn on power on for this app
					break;
				}
			}

            // GUI update
            UpdateVMUsage();
            // Listeners are notified before EndUpdate, while the flag is still set.
            RaiseConfigChangedEvent();
            _appListViewEx.EndUpdate();

            _isPopulatingListView = false;
		}

		/// <summary>
		/// Same guard as OnShowConfigModesView, wrapped in its own BeginUpdate and EndUpdate around
		/// PopulateListView's nested pair.
		/// </summary>
		private void OnInstrumentTypeChanged(object sender, EventArgs e)
		{
            // load if not already loaded, skip populating again if already loaded
            if ((_iAppPreloadConfig != null)
                && (_licensedInternalApps != null)
                && (_orderedAllAppsList != null)
                && (_preloadAppsList != null))
            {
                _appListViewEx.BeginUpdate();
                PopulateListView();
                UpdateVMUsage();
                _appListViewEx.EndUpdate();
            }
        }

        #endregion

        #region Private helper functions

        /// <summary>
        /// Clears and rebuilds all rows in _orderedAllAppsList order. Each row holds the title, the
        /// SCPI name, the application ID and the memory estimate in whole MB. Check marks come from
        /// _preloadAppsList, and the PowerOnMode row is forced checked and grayed.
        /// </summary>
        private void PopulateListView()
		{
            _isPopulatingListView = true;
            _appListViewEx.BeginUpdate();
            _appListViewEx.Items.Clear();

			for (int i = 0; i < _orderedAllAppsList.Count; i++)
			{
				string scpiName = _orderedAllAppsList[i];
				IApplicationInfo appInfo = _licensedInternalApps[scpiName];
				// Semicolons in the title become spaces, so a title of "A;B" shows as "A B".
				string title = appInfo.Title.Replace(';', ' ').Trim();
                int appId = appInfo.ApplicationID;
				long memoryEstimate = appInfo.EstimatedMemoryGrowth;

				// Put in the application titleM, the scpi name, and the estimated virtual memory
				ListViewItem lvi = new ListViewItem(title);
				// Naming subitem 0 lets SubItems[APP_TITLE] find the title later.
				lvi.SubItems[0].Name = APP_TITLE;
				lvi.UseItemStyleForSubItems = true;
					
				// Save scpi name as a subitem, and make it invisible
				ListViewItem.ListViewSubItem scpiNameSubItem = new ListViewItem.ListViewSubItem();
				scpiNameSubItem.Name = SCPI_NAME;
				scpiNameSubItem.Text = scpiName;
				lvi.SubItems.Add(scpiNameSubItem);

				ListViewItem.ListViewSubItem appIdSubItem = new ListViewItem.ListViewSubItem();
                appIdSubItem.Text = appId.ToString();
				lvi.SubItems.Add(appIdSubItem);

				// Integer division truncates: 1572864 bytes shows as 1 MB, while UpdateVMUsage
				// rounds the same value to 2.
				lvi.SubItems.Add(string.Format("{0}",memoryEstimate/(1024L*1024L)));

				lvi.Checked = _preloadAppsList.Contains(scpiName);

				SetListViewItemToPowerOnMode(lvi, scpiName == _iAppPreloadConfig.PowerOnMode);

				_appListViewEx.Items.Add(lvi);
			}

			// Selecting the first row gives the arrow keys and move buttons a starting point.
			if (_appListViewEx.Items.Count > 0)
			{
				_appListViewEx.Items[0].Selected =true;
				_appListViewEx.Focus();
			}

			// We are done

          
			_appListViewEx.EndUpdate();
            _isPopulatingListView = false;
        }

		/// <summary>
		/// Gets the total estimate for the checked rows' SCPI names, converts limit, total and
		/// remainder to MB, and picks the bar color and banner from usage = total / limit. The
		/// branches run from most to least severe, and only usage above 1.0 sets SelectionOverflow.
		/// </summary>
		private void UpdateVMUsage()
		{
			long vmLimit = _iAppPreloadConfig.GetVirtualMemoryUpperLimit();
			long vmLimitForSpeed = _iAppPreloadConfig.GetVirtualMemoryUpperLimitForSpeed();
			// Fraction of the limit above which measurement slowdown is warned, clamped to 0..1; a
			// speed limit of 2400 MB against 3000 MB gives 0.8.
			float speedlimit = (float)vmLimitForSpeed / (float)vmLimit;
			speedlimit = Math.Max(0, Math.Min(speedlimit, 1));
            
			List<string> checkedApps = new List<string>();
			foreach (ListViewItem lvi in _appListViewEx.CheckedItems)
			{
				string scpiName = lvi.SubItems[SCPI_NAME].Text;
				checkedApps.Add(scpiName);		// scpi name is needed
			}
			long total = _iAppPreloadConfig.GetTotalVirtualMemoryEstimate(checkedApps);
			// Remaining memory never goes below zero, so an overfull selection shows 0 MB
			// available.
			long remain = Math.Max(vmLimit - total, (long) 0);

            // Rounds half away from zero: 1572864 bytes is 1.5 MB and shows as 2.
            long vmLimit1024 = (long)Math.Round((vmLimit / (float)(1024 * 1024)), MidpointRounding.AwayFromZero);
            long vmTotal1024 = (long)Math.Round((total / (float)(1024 * 1024)), MidpointRounding.AwayFromZero);
            long vmRemain1024 = (long)Math.Round((remain / (float)(1024 * 1024)), MidpointRounding.AwayFromZero);

            _vmUpperLimit_lbl.Text = string.Format("{0} MBytes", vmLimit1024);
			_vmUsage_lbl.Text = string.Format("{0} MBytes", vmTotal1024);
            _vmAvailable_lbl.Text = string.Format("{0} MBytes", vmRemain1024);

            _vmBarChart.UpperLimitValue = vmLimit1024; 
            // pad max scale with 10% so that lower limit label not be hidden at graph end
            _vmBarChart.MaxScale = (float)(Math.Truncate(vmLimit1024 * 1.1/6) * 6);
            _vmBarChart.CurrentValue = vmTotal1024;
			float usage = (float) total / (float) vmLimit;

			// Over 100% of the limit is the only case flagged as overflow in the config.
			if (usage > 1.0f)
			{
				_iAppPreloadConfig.SelectionOverflow = true;
				_vmBarChart.BarColor = Color.Red;
				_vmBarChart.Banner ="Out Of Memory";
            }
			else if (usage > PreloadConfigConsts.MEMORY_THRESHOLD_WARNING_RATE)
			{
				_iAppPreloadConfig.SelectionOverflow = false;
				_vmBarChart.BarColor = Color.FromArgb(255, 255, 0);
				_vmBarChart.Banner = "Risk of Out of Memory";
			}
			else if (usage > speedlimit)
			{
				_iAppPreloadConfig.SelectionOverflow = false;
				_vmBarChart.BarColor = Color.FromArgb(255, 255, 0);
				_vmBarChart.Banner = "Risk of Measurement Slowdown";
			}
			else
			{
				_iAppPreloadConfig.SelectionOverflow = false;
				_vmBarChart.BarColor = Color.FromArgb(102, 255, 102);
				_vmBarChart.Banner = String.Empty;
			}
		}

		/// <summary>
		/// Checks every row except the power-on row. Each newly checked row raises ItemChecked,
		/// which also checks its dependents.
		/// </summary>
		private void SelectAll()
		{
			_appListViewEx.BeginUpdate();
			foreach (ListViewItem lvi in _appListViewEx.Items)
			{
				if (lvi.SubItems[SCPI_NAME].Text != _iAppPreloadConfig.PowerOnMode)		// don't touch manditory start up application
					lvi.Checked = true;
			}
			_appListViewEx.Focus();
			_appListViewEx.EndUpdate();

			UpdateVMUsage();
			RaiseConfigChangedEvent();
		}

		/// <summary>
		/// Unchecks every row except the power-on row; dependents are not cascaded on uncheck.
		/// </summary>
		private void DeselectAll()
		{
			_appListViewEx.BeginUpdate();
			foreach (ListViewItem lvi in _appListViewEx.Items)
			{
				if (lvi.SubItems[SCPI_NAME].Text != _iAppPreloadConfig.PowerOnMode)		// don't touch manditory start up application
					lvi.Checked = false;
			}
			_appListViewEx.Focus();
			_appListViewEx.EndUpdate();

			UpdateVMUsage();
			RaiseConfigChangedEvent();
		}

		/// <summary>
		/// Only the ctrl key version works on a group of selected
		/// </summary>
		private void SelectDeselect()
		{
			// Toggles each selected non-power-on row, and if the toggles leave a mix of checked
			// and unchecked rows, checks them all. Example: A checked and B unchecked become A
			// unchecked and B checked, a mix, so both end checked.
			const bool selected = true;

			_appListViewEx.BeginUpdate();
			bool selectedFound = false;
			bool deselectedFound = false;

			foreach (ListViewItem lvi in _appListViewEx.SelectedItems)
			{
				if (lvi.SubItems[SCPI_NAME].Text != _iAppPreloadConfig.PowerOnMode)			// don't touch manditory start up application
				{
					lvi.Checked = !lvi.Checked;
					if (lvi.Checked)
						selectedFound |= selected;
					else 
						deselectedFound |= selected;
				}
			}

			// Fix inconsistency: iIf in a multi selected application group,
			// items in the group have mixed checks,
			// make all selected items checked, except never touch the boot app (TRACE)
			if (selectedFound && deselectedFound)
			{
				foreach (ListViewItem lvi in _appListViewEx.SelectedItems)
				{
					if (lvi.SubItems[SCPI_NAME].Text != _iAppPreloadConfig.PowerOnMode)
					{
						lvi.Checked = true;
					}
				}
			}

			_appListViewEx.Focus();
			_appListViewEx.EndUpdate();
			UpdateVMUsage();
			RaiseConfigChangedEvent();
		}


		/// <summary>
		/// Moves the selected items up by one position
		/// </summary>
		public void MoveUp()
		{
			// Move up
			ListView.SelectedIndexCollection indices = _appListViewEx.SelectedIndices;
			// The code treats indices[0] as the topmost selected row; if it is already at row 0,
			// nothing moves, which keeps index - 1 from going negative.
			if (indices.Count == 0)
			{
				_appListViewEx.Focus();
				return;
			}

			if (indices[0] <= 0)
			{
				EnsureSelectedItemsAreVisible();
				_appListViewEx.Focus();
				return;
			}

			_appListViewEx.BeginUpdate();
			// Moving top-down fills each vacated slot in turn: selected rows 2 and 3 go to 1, then
			// 2. Order does not change memory, so only ConfigChanged is raised.
			for (int i = 0; i < indices.Count; i++)
			{
				int index = indices[i];
				ListViewItem lvi = _appListViewEx.Items[index];
				_appListViewEx.Items.RemoveAt(index);
				_appListViewEx.Items.Insert(index-1, lvi);
			}

			EnsureSelectedItemsAreVisible();
			_appListViewEx.Focus();
			_appListViewEx.EndUpdate();
			RaiseConfigChangedEvent();
		}

		/// <summary>
		/// If the last selected index is already the bottom row, nothing moves.
		/// </summary>
		public void MoveDown()
		{
			// Move Down
			ListView.SelectedIndexCollection indices = _appListViewEx.SelectedIndices;
			if (indices.Count == 0)
			{
				_appListViewEx.Focus();
				return;
			}

			if (indices[indices.Count - 1] >= _appListViewEx.Items.Count-1)
			{
				EnsureSelectedItemsAreVisible();
				_appListViewEx.Focus();
				return;
			}

			_appListViewEx.BeginUpdate();
			// Moving bottom-up keeps rows from overtaking each other: selected 2 and 3 of 5 rows
			// go 3 to 4, then 2 to 3.
			for (int i = indices.Count - 1; i >= 0; i--)
			{
				int index = indices[i];
				ListViewItem lvi = _appListViewEx.Items[index];
				_appListViewEx.Items.RemoveAt(index);
				_appListViewEx.Items.Insert(index+1, lvi);
			}

			EnsureSelectedItemsAreVisible();
			_appListViewEx.Focus();
			_appListViewEx.EndUpdate();
			RaiseConfigChangedEvent();
		}

		/// <summary>
		/// The first selected row is scrolled to last, so it stays in view when the selection is
		/// taller than the list.
		/// </summary>
		private void EnsureSelectedItemsAreVisible()
		{
			ListView.SelectedIndexCollection indices = _appListViewEx.SelectedIndices;
			if (indices.Count == 0) return;

			_appListViewEx.SelectedItems[indices.Count-1].EnsureVisible();
			_appListViewEx.SelectedItems[0].EnsureVisible();
		}
		
		/// <summary>
		/// Sends WM_VSCROLL with SB_PAGEDOWN straight to the list's window handle to scroll one
		/// page.
		/// </summary>
		public void PageDown()
		{
			// This directly sends the scroll message to the listview child HWND.
			WinUser32.SendMessageA(_appListViewEx.Handle, WinUser32.WM_VSCROLL, 
				(IntPtr) WinUser32.SB_PAGEDOWN, IntPtr.Zero);
		}

		/// <summary>
		/// Same as PageDown with SB_PAGEUP.
		/// </summary>
		public void PageUp()
		{
			// This directly sends the scroll message to the listview child HWND.
			WinUser32.SendMessageA(_appListViewEx.Handle, WinUser32.WM_VSCROLL, 
				(IntPtr) WinUser32.SB_PAGEUP, IntPtr.Zero);
		}
        /// <summary>
        /// Restart XSA
        /// </summary>
        private void RestartXSA()
        {
            // If no host life cycle service is registered, nothing happens; otherwise it requests
            // a restart without a confirmation message and exits.
            IHostLifeCycle hostLifeCycle = InstrumentServiceProvider.GetService<IHostLifeCycle>();
            if (hostLifeCycle != null)
            {
                hostLifeCycle.XSARestart = true;
                hostLifeCycle.IsConfirmationMessageNeeded = false;
                hostLifeCycle.Exit();
            }
        }

		#region UI EventHandlers
		/// <summary>
		/// ItemCheck runs before the state changes, so forcing NewValue to Checked keeps the
		/// power-on row from being unchecked.
		/// </summary>
		private void _appListViewEx_ItemCheck(object sender, ItemCheckEventArgs e)
		{
            if (_isPopulatingListView)
                return;
            
            else if (_appListViewEx.Items[e.Index].SubItems[SCPI_NAME].Text == _iAppPreloadConfig.PowerOnMode)
			{
				// Don't uncheck this
				if (e.NewValue != CheckState.Checked)
					e.NewValue = CheckState.Checked;
			}
		}

		/// <summary>
		/// Runs after the change. Checking a row checks its dependents; each of those that was
		/// unchecked raises this handler again, so dependencies cascade transitively and stop at
		/// rows already checked.
		/// </summary>
		private void _appListViewEx_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
            if (_isPopulatingListView)
                return;

            if (e.Item.Checked)
			{
				// user can't deselect these
				SelectDependentApps(e.Item.SubItems[SCPI_NAME].Text);
			}

            UpdateVMUsage();
            RaiseConfigChangedEvent();
        }

		/// <summary>
		/// True tags the row, forces its check mark, appends '*' only if the title does not already
		/// end with one, and grays it. False clears the tag, strips one trailing '*' and restores
		/// default colors. Example: "Spectrum" becomes "Spectrum*" and back.
		/// </summary>
		private void SetListViewItemToPowerOnMode(ListViewItem lvi, bool powerOnMode)
		{
			if(powerOnMode)
			{
				// grayed out
				lvi.Tag = POWER_ON_MODE;
				lvi.Checked = true;	// enforce check mark
				
				int index = lvi.SubItems[APP_TITLE].Text.LastIndexOf('*');
				if (index != lvi.SubItems[APP_TITLE].Text.Length - 1)
					lvi.SubItems[APP_TITLE].Text += '*';	// suffix new power on mode with "*"
				
				lvi.ForeColor= SystemColors.ControlDarkDark;
				lvi.BackColor = SystemColors.ControlLight;
			}
			else
			{
				// default color
				lvi.Tag = String.Empty;
				
				int index = lvi.SubItems[APP_TITLE].Text.LastIndexOf('*');
				if (index == lvi.SubItems[APP_TITLE].Text.Length - 1)
					lvi.SubItems[APP_TITLE].Text = lvi.SubItems[APP_TITLE].Text.Remove(index);		// strip it off

				lvi.ForeColor = SystemColors.WindowText;
				lvi.BackColor = SystemColors.Window;
			}
		}

		#endregion UI EventHandlers

		#region IMessageFilter

		/// <summary>
		/// Dependents are listed by application name and converted to SCPI long names so they can
		/// be matched against the SCPI_NAME subitem. A null or empty list returns at once.
		/// </summary>
		private void SelectDependentApps(string scpiName)
		{
			// For features like phase noise user control, triggerwith noise and limit checking
			// depend on the phase noise user control, they must be selected together.
			StringCollection dependentAppNames = _licensedInternalApps[scpiName].DependentApps;
			if (dependentAppNames == null || dependentAppNames.Count == 0)
				return;

			// Get the scpinames
			List<string> dependentAppScpiNames = new List<string>();
			foreach (string appName in dependentAppNames)
			{
				dependentAppScpiNames.Add(SystemUtils.GetScpiLongNameByAppName(appName));
			}

			// Select the ones found that are not selected
			foreach (ListViewItem lviCandidate in _appListViewEx.Items)
			{
				if (dependentAppScpiNames.Contains(lviCandidate.SubItems[SCPI_NAME].Text))
				{
					lviCandidate.Checked = true;
				}
			}
		}

		/// <summary>
		/// Always returns false, so the message continues to normal handling. The key code is
		/// masked and the current modifiers are ORed in, so Shift+Up does not equal Keys.Up and
		/// only unmodified arrows reach ProcessKeys' cases.
		/// </summary>
		public bool PreFilterMessage(ref System.Windows.Forms.Message m)
		{
			bool eaten = false;

			// This is Foms hack to get app level access to keyborad events since listviewex does not support it
			// This can all only be used only by the SystemControls.
			switch (m.Msg) 
			{
				case WinUser32.WM_KEYDOWN:
				case WM_SYSKEYDOWN:
					Keys k = (Keys)(int)m.WParam & Keys.KeyCode;
					k |= ModifierKeys;
					ProcessKeys(k);
					break;
			}
			return eaten;
		}

		/// <summary>
		/// An up or down arrow unchecks every non-power-on row and checks the row next to the
		/// selection. Example: with row 3 first selected, Up leaves only row 2 and the power-on row
		/// checked. The selection itself is not moved here.
		/// </summary>
		private void ProcessKeys(Keys key)
		{
			_appListViewEx.Focus();

			switch (key)
			{
				case Keys.Up:	
				{
					if (_appListViewEx.SelectedIndices.Count > 0)
					{
						int curr = _appListViewEx.SelectedIndices[0];
						if (curr > 0 )
						{
							curr--;
							DeselectAll();
							_appListViewEx.Items[curr].Checked = true;
							UpdateVMUsage();
							RaiseConfigChangedEvent();
						}
					}
				}
					break;	

				case Keys.Down:	
				{
					if (_appListViewEx.SelectedIndices.Count > 0)
					{
						int curr = _appListViewEx.SelectedIndices[_appListViewEx.SelectedIndices.Count-1];
						if (curr < _appListViewEx.Items.Count-1)
						{
							curr++;
							DeselectAll();
							_appListViewEx.Items[curr].Checked = true;
							UpdateVMUsage();
							RaiseConfigChangedEvent();
						}
					}
				}
					break;	
			}
		}
		#endregion IMessageFilter

		#endregion

		#region Public helper functions

		/// <summary>
		/// Exposes the config passed to or resolved by the constructor.
		/// </summary>
		public IApplicationPreloadConfig AppPreloadConfig
		{
			get { return _iAppPreloadConfig; }
		}

		/// <summary>
		/// Call this before attempting to write the IAppPreloadConfig to registry.
		/// </summary>
		public void UpdateAppPreloadConfig()
		{
			// Same rebuild as OnApplyChanges without the registry write, so the caller decides
			// when to persist.
			_orderedAllAppsList.Clear();
			_preloadAppsList.Clear();

			for (int i=0; i<_appListViewEx.Items.Count; i++)
			{
				string scpiName	= _appListViewEx.Items[i].SubItems[SCPI_NAME].Text;
				bool isChecked	= _appListViewEx.Items[i].Checked;

				_orderedAllAppsList.Add(scpiName);
				if (isChecked)
					_preloadAppsList.Add(scpiName);
			}
		}
		#endregion Helpers

		/// <summary>
		/// The null check avoids invoking an event with no subscribers.
		/// </summary>
		private void RaiseConfigChangedEvent()
		{
			if (ConfigChanged != null)
				ConfigChanged(this, EventArgs.Empty);
		}
		 

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposing components and dropping the event subscriptions happen only on an explicit
			// dispose.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
                this.Unsubscribe();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Initialize Component before Load. Only OnLoad gives the first opportunity
		/// to perform loading on a usercontrol that is a part of a Container.
		/// The Designer has to load before that, so general design settings  go here.
		/// </summary>
		private void InitializeComponent()
		{
            this._instruction1_lbl = new System.Windows.Forms.Label();
            this._instruction2_lbl = new System.Windows.Forms.Label();
            this._instruction3_lbl = new System.Windows.Forms.Label();
            this._instruction4_lbl = new System.Windows.Forms.Label();
            this.appsGroup = new System.Windows.Forms.GroupBox();
            this._vmAvailable_lbl = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this._vmUpperLimit_lbl = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this._vmUsage_lbl = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this._appListViewEx = new Agilent.SA.Forms.ListViewEx();
            this.ModeName = new System.Windows.Forms.ColumnHeader();
            this.ScpiName = new System.Windows.Forms.ColumnHeader();
            this.ScpiId = new System.Windows.Forms.ColumnHeader();
            this.VmSize = new System.Windows.Forms.ColumnHeader();
            this._moveDown_btn = new System.Windows.Forms.Button();
            this._deselectAll_btn = new System.Windows.Forms.Button();
            this._moveUp_btn = new System.Windows.Forms.Button();
            this._selectAll_btn = new System.Windows.Forms.Button();
            this._instruction5_lbl = new System.Windows.Forms.Label();
            this._item1Lbl = new System.Windows.Forms.Label();
            this._item2Lbl = new System.Windows.Forms.Label();
            this._item3Lbl = new System.Windows.Forms.Label();
            this._item4Lbl = new System.Windows.Forms.Label();
            this._item5Lbl = new System.Windows.Forms.Label();
            this._vmBarChart = new ListViewInUserControlTest.SimpleBarChart();
            this.appsGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // _instruction1_lbl
            // 
            this._instruction1_lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._instruction1_lbl.Location = new System.Drawing.Point(32, 4);
            this._instruction1_lbl.Name = "_instruction1_lbl";
            this._instruction1_lbl.Size = new System.Drawing.Size(833, 34);
            this._instruction1_lbl.TabIndex = 15;
            this._instruction1_lbl.Text = "instruction 1";
            // 
            // _instruction2_lbl
            // 
            this._instruction2_lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._instruction2_lbl.Location = new System.Drawing.Point(32, 38);
            this._instruction2_lbl.Name = "_instruction2_lbl";
            this._instruction2_lbl.Size = new System.Drawing.Size(833, 51);
            this._instruction2_lbl.TabIndex = 16;
            this._instruction2_lbl.Text = "instruction 2";
            // 
            // _instruction3_lbl
            // 
            this._instruction3_lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._instruction3_lbl.Location = new System.Drawing.Point(32, 86);
            this._instruction3_lbl.Name = "_instruction3_lbl";
            this._instruction3_lbl.Size = new System.Drawing.Size(833, 34);
            this._instruction3_lbl.TabIndex = 19;
            this._instruction3_lbl.Text = "instruction 3";
            // 
            // _instruction4_lbl
            // 
            this._instruction4_lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._instruction4_lbl.Location = new System.Drawing.Point(32, 120);
            this._instruction4_lbl.Name = "_instruction4_lbl";
            this._instruction4_lbl.Size = new System.Drawing.Size(833, 34);
            this._instruction4_lbl.TabIndex = 17;
            this._instruction4_lbl.Text = "instruction 4";
            // 
            // appsGroup
            // 
            this.appsGroup.Controls.Add(this._vmAvailable_lbl);
            this.appsGroup.Controls.Add(this.label2);
            this.appsGroup.Controls.Add(this.label1);
            this.appsGroup.Controls.Add(this._vmUpperLimit_lbl);
            this.appsGroup.Controls.Add(this.label6);
            this.appsGroup.Controls.Add(this._vmUsage_lbl);
            this.appsGroup.Controls.Add(this.label5);
            this.appsGroup.Controls.Add(this._appListViewEx);
            this.appsGroup.Controls.Add(this._moveDown_btn);
            this.appsGroup.Controls.Add(this._deselectAll_btn);
            this.appsGroup.Controls.Add(this._moveUp_btn);
            this.appsGroup.Controls.Add(this._selectAll_btn);
            this.appsGroup.Controls.Add(this._vmBarChart);
            this.appsGroup.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.appsGroup.Location = new System.Drawing.Point(18, 178);
            this.appsGroup.Name = "appsGroup";
            this.appsGroup.Size = new System.Drawing.Size(833, 392);
            this.appsGroup.TabIndex = 18;
            this.appsGroup.TabStop = false;
            this.appsGroup.Text = "Select Applications to preload at analyzer startup";
            this.appsGroup.UseCompatibleTextRendering = true;
            // 
            // _vmAvailable_lbl
            // 
            this._vmAvailable_lbl.AutoSize = true;
            this._vmAvailable_lbl.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._vmAvailable_lbl.Location = new System.Drawing.Point(401, 292);
            this._vmAvailable_lbl.Name = "_vmAvailable_lbl";
            this._vmAvailable_lbl.Size = new System.Drawing.Size(94, 18);
            this._vmAvailable_lbl.TabIndex = 13;
            this._vmAvailable_lbl.Text = "2700 MBytes";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(336, 292);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(68, 18);
            this.label2.TabIndex = 12;
            this.label2.Text = "Available:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Tahoma", 11.25F);
            this.label1.Location = new System.Drawing.Point(666, 292);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(156, 18);
            this.label1.TabIndex = 11;
            this.label1.Text = "* Power On Application";
            // 
            // _vmUpperLimit_lbl
            // 
            this._vmUpperLimit_lbl.AutoSize = true;
            this._vmUpperLimit_lbl.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._vmUpperLimit_lbl.Location = new System.Drawing.Point(560, 292);
            this._vmUpperLimit_lbl.Name = "_vmUpperLimit_lbl";
            this._vmUpperLimit_lbl.Size = new System.Drawing.Size(94, 18);
            this._vmUpperLimit_lbl.TabIndex = 10;
            this._vmUpperLimit_lbl.Text = "2700 MBytes";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(521, 292);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(42, 18);
            this.label6.TabIndex = 9;
            this.label6.Text = "Limit:";
            // 
            // _vmUsage_lbl
            // 
            this._vmUsage_lbl.AutoSize = true;
            this._vmUsage_lbl.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._vmUsage_lbl.Location = new System.Drawing.Point(226, 292);
            this._vmUsage_lbl.Name = "_vmUsage_lbl";
            this._vmUsage_lbl.Size = new System.Drawing.Size(82, 18);
            this._vmUsage_lbl.TabIndex = 8;
            this._vmUsage_lbl.Text = "1024 Bytes";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(11, 292);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(218, 18);
            this.label5.TabIndex = 7;
            this.label5.Text = "Estimated Virtual Memory Used:";
            // 
            // _appListViewEx
            // 
            this._appListViewEx.CheckBoxes = true;
            this._appListViewEx.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ModeName,
            this.ScpiName,
            this.ScpiId,
            this.VmSize});
            this._appListViewEx.FitToPage = false;
            this._appListViewEx.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._appListViewEx.FullRowSelect = true;
            this._appListViewEx.GridLines = true;
            this._appListViewEx.Header = "";
            this._appListViewEx.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this._appListViewEx.Location = new System.Drawing.Point(14, 20);
            this._appListViewEx.Name = "_appListViewEx";
            this._appListViewEx.Size = new System.Drawing.Size(652, 269);
            this._appListViewEx.TabIndex = 1;
            this._appListViewEx.Title = "";
            this._appListViewEx.UseCompatibleStateImageBehavior = false;
            this._appListViewEx.View = System.Windows.Forms.View.Details;
            this._appListViewEx.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this._appListViewEx_ItemCheck);
            this._appListViewEx.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this._appListViewEx_ItemChecked);
            // 
            // ModeName
            // 
            this.ModeName.Text = "Mode";
            this.ModeName.Width = 322;
            // 
            // ScpiName
            // 
            this.ScpiName.Text = ":INST:SEL";
            this.ScpiName.Width = 146;
            // 
            // ScpiId
            // 
            this.ScpiId.Text = ":INST:NSEL";
            this.ScpiId.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.ScpiId.Width = 93;
            // 
            // VmSize
            // 
            this.VmSize.Text = "MBytes";
            this.VmSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.VmSize.Width = 70;
            // 
            // _moveDown_btn
            // 
            this._moveDown_btn.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._moveDown_btn.Location = new System.Drawing.Point(723, 198);
            this._moveDown_btn.Name = "_moveDown_btn";
            this._moveDown_btn.Size = new System.Drawing.Size(96, 36);
            this._moveDown_btn.TabIndex = 5;
            this._moveDown_btn.Text = "Move Down";
            this._moveDown_btn.UseVisualStyleBackColor = true;
            this._moveDown_btn.Visible = false;
            this._moveDown_btn.Click += new System.EventHandler(this.OnMoveDown);
            // 
            // _deselectAll_btn
            // 
            this._deselectAll_btn.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._deselectAll_btn.Location = new System.Drawing.Point(723, 70);
            this._deselectAll_btn.Name = "_deselectAll_btn";
            this._deselectAll_btn.Size = new System.Drawing.Size(96, 36);
            this._deselectAll_btn.TabIndex = 3;
            this._deselectAll_btn.Text = "Deselect All";
            this._deselectAll_btn.UseVisualStyleBackColor = true;
            this._deselectAll_btn.Visible = false;
            this._deselectAll_btn.Click += new System.EventHandler(this.OnDeselectAll);
            // 
            // _moveUp_btn
            // 
            this._moveUp_btn.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._moveUp_btn.Location = new System.Drawing.Point(723, 148);
            this._moveUp_btn.Name = "_moveUp_btn";
            this._moveUp_btn.Size = new System.Drawing.Size(96, 36);
            this._moveUp_btn.TabIndex = 4;
            this._moveUp_btn.Text = "Move Up";
            this._moveUp_btn.UseVisualStyleBackColor = true;
            this._moveUp_btn.Visible = false;
            this._moveUp_btn.Click += new System.EventHandler(this.OnMoveUp);
            // 
            // _selectAll_btn
            // 
            this._selectAll_btn.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._selectAll_btn.Location = new System.Drawing.Point(723, 20);
            this._selectAll_btn.Name = "_selectAll_btn";
            this._selectAll_btn.Size = new System.Drawing.Size(96, 36);
            this._selectAll_btn.TabIndex = 2;
            this._selectAll_btn.Text = "Select All";
            this._selectAll_btn.UseVisualStyleBackColor = true;
            this._selectAll_btn.Visible = false;
            this._selectAll_btn.Click += new System.EventHandler(this.OnSelectAll);
            // 
            // _instruction5_lbl
            // 
            this._instruction5_lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._instruction5_lbl.Location = new System.Drawing.Point(32, 154);
            this._instruction5_lbl.Name = "_instruction5_lbl";
            this._instruction5_lbl.Size = new System.Drawing.Size(833, 20);
            this._instruction5_lbl.TabIndex = 20;
            this._instruction5_lbl.Text = "instruction 5";
            // 
            // _item1Lbl
            // 
            this._item1Lbl.AutoSize = true;
            this._item1Lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._item1Lbl.Location = new System.Drawing.Point(8, 4);
            this._item1Lbl.Name = "_item1Lbl";
            this._item1Lbl.Size = new System.Drawing.Size(19, 14);
            this._item1Lbl.TabIndex = 21;
            this._item1Lbl.Text = "1.";
            // 
            // _item2Lbl
            // 
            this._item2Lbl.AutoSize = true;
            this._item2Lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._item2Lbl.Location = new System.Drawing.Point(8, 38);
            this._item2Lbl.Name = "_item2Lbl";
            this._item2Lbl.Size = new System.Drawing.Size(19, 14);
            this._item2Lbl.TabIndex = 22;
            this._item2Lbl.Text = "2.";
            // 
            // _item3Lbl
            // 
            this._item3Lbl.AutoSize = true;
            this._item3Lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._item3Lbl.Location = new System.Drawing.Point(8, 86);
            this._item3Lbl.Name = "_item3Lbl";
            this._item3Lbl.Size = new System.Drawing.Size(19, 14);
            this._item3Lbl.TabIndex = 23;
            this._item3Lbl.Text = "3.";
            // 
            // _item4Lbl
            // 
            this._item4Lbl.AutoSize = true;
            this._item4Lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._item4Lbl.Location = new System.Drawing.Point(8, 122);
            this._item4Lbl.Name = "_item4Lbl";
            this._item4Lbl.Size = new System.Drawing.Size(19, 14);
            this._item4Lbl.TabIndex = 24;
            this._item4Lbl.Text = "4.";
            // 
            // _item5Lbl
            // 
            this._item5Lbl.AutoSize = true;
            this._item5Lbl.Font = new System.Drawing.Font("Verdana", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._item5Lbl.Location = new System.Drawing.Point(8, 154);
            this._item5Lbl.Name = "_item5Lbl";
            this._item5Lbl.Size = new System.Drawing.Size(19, 14);
            this._item5Lbl.TabIndex = 25;
            this._item5Lbl.Text = "5.";
            // 
            // _vmBarChart
            // 
            this._vmBarChart.Banner = "";
            this._vmBarChart.BarColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(255)))), ((int)(((byte)(102)))));
            this._vmBarChart.CurrentValue = 1024F;
            this._vmBarChart.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._vmBarChart.Location = new System.Drawing.Point(14, 318);
            this._vmBarChart.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this._vmBarChart.MaxScale = 3072F;
            this._vmBarChart.MinScale = 0F;
            this._vmBarChart.Name = "_vmBarChart";
            this._vmBarChart.Size = new System.Drawing.Size(805, 69);
            this._vmBarChart.Steps = 6;
            this._vmBarChart.TabIndex = 6;
            this._vmBarChart.TabStop = false;
            this._vmBarChart.Unit = " (MBytes)";
            this._vmBarChart.UpperLimitValue = 80F;
            // 
            // ConfigModesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._item5Lbl);
            this.Controls.Add(this._item4Lbl);
            this.Controls.Add(this._item3Lbl);
            this.Controls.Add(this._item2Lbl);
            this.Controls.Add(this._item1Lbl);
            this.Controls.Add(this._instruction1_lbl);
            this.Controls.Add(this._instruction2_lbl);
            this.Controls.Add(this._instruction3_lbl);
            this.Controls.Add(this._instruction4_lbl);
            this.Controls.Add(this._instruction5_lbl);
            this.Controls.Add(this.appsGroup);
            this.Name = "ConfigModesControl";
            this.Size = new System.Drawing.Size(867, 570);
            this.appsGroup.ResumeLayout(false);
            this.appsGroup.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion Component Designer generated code
	}
}
