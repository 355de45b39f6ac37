using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Agilent.SA.IACUI;
using Agilent.SA.IACUI.SystemControls;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// The main window: the preload configuration of the licensed applications, edited in a
    /// ConfigModesControl. OK and Apply write it to the registry, Cancel leaves it unchanged.
    /// The application lists are read in the constructor, so the compare mode (-c) can use them
    /// without running the window.
    /// </summary>
    public class ConfigAppsForm : Form
    {
        private const string Caption = "Configure Applications";

        private readonly ApplicationPreloadConfig _preloadConfig;
        private readonly ConfigModesControl _configModes;
        private readonly Button _okButton;
        private readonly Button _cancelButton;
        private readonly Button _applyButton;
        private bool _changed;

        /// <param name="modelName">Shown in the title when not empty.</param>
        public ConfigAppsForm(string modelName)
        {
            _preloadConfig = new ApplicationPreloadConfig();
            _configModes = new ConfigModesControl(_preloadConfig);
            _configModes.IntegrateWithXSA = false;
            _configModes.Location = new Point(0, 0);

            _okButton = NewButton("OK", 560);
            _cancelButton = NewButton("Cancel", 660);
            _applyButton = NewButton("Apply", 760);
            _okButton.Click += OnOk;
            _cancelButton.Click += (sender, e) => Close();
            _applyButton.Click += (sender, e) => Apply();
            _applyButton.Enabled = false;

            // Every edit enables Apply; a selection that does not fit in memory cannot be saved.
            _configModes.ConfigChanged += (sender, e) => { _changed = true; UpdateButtons(); };
            _preloadConfig.AppSelectionOverflowValueChanged += (sender, e) => UpdateButtons();

            Text = string.IsNullOrEmpty(modelName) ? Caption : Caption + " - " + modelName;
            ClientSize = new Size(_configModes.Width, _configModes.Height + 50);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            Controls.AddRange(new Control[] { _configModes, _okButton, _cancelButton, _applyButton });
        }

        /// <summary>Every installed built-in application, by SCPI (long) name.</summary>
        public Dictionary<string, IApplicationInfo> InstalledInternalApps
        {
            get { return _preloadConfig.InstalledInternalApps; }
        }

        /// <summary>The installed built-in applications that are licensed, by SCPI (long) name.</summary>
        public Dictionary<string, IApplicationInfo> InstalledAndLicensedInternalApps
        {
            get { return _preloadConfig.InstalledAndLicensedInternalApps; }
        }

        /// <summary>The applications in the registry's application list.</summary>
        public List<string> AppsInRegistry
        {
            get { return _preloadConfig.AppsInRegistry; }
        }

        private Button NewButton(string text, int left)
        {
            Button button = new Button();
            button.Text = text;
            button.Font = new Font("Microsoft Sans Serif", 11.25F);
            button.Size = new Size(90, 32);
            button.Location = new Point(left, _configModes.Height + 9);
            return button;
        }

        private void UpdateButtons()
        {
            _okButton.Enabled = !_preloadConfig.SelectionOverflow;
            _applyButton.Enabled = _changed && !_preloadConfig.SelectionOverflow;
        }

        /// <summary>The control takes the order and checks from its list and writes them.</summary>
        private void Apply()
        {
            ShowEvents.RaiseApplyChanges();
            _changed = false;
            UpdateButtons();
        }

        private void OnOk(object sender, EventArgs e)
        {
            Apply();
            Close();
        }
    }
}
