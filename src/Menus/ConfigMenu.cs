/*
 * Builds and runs an in-game settings console. It uses a tree of RAGENativeUI menus that edit the
 * shared EntryPoint.Config object, plus an in-memory copy of the per-priority ResponseProfiles.xml
 * phrase lists. Menu events write user changes straight into Config and set an unsaved flag;
 * nothing reaches disk until Save writes Config and the phrase lists, and Reload discards both and
 * re-reads them. Whenever a menu opens or a value changes, RefreshMenuValues pushes Config back
 * into the items and RefreshStatusItems rebuilds the right-hand labels. Number entry, phrase entry
 * and hotkey rebinding pause the menus and read raw input. The owner must call Process every tick
 * for hotkey capture to progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rage.Native;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Configuration;
using CalloutResponse.Core.Matching;
using CalloutResponse.Core.Providers;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace CalloutResponse.Core.Menus
{
    /// <summary>
    /// Owns every menu and item it creates. It reads and writes EntryPoint.Config directly, so any
    /// Config change made elsewhere shows up the next time a menu opens.
    /// </summary>
    internal sealed class ConfigMenu
    {
        /// <summary>
        /// AccentColor is the background for category items. AccentDarkColor is the banner colour
        /// for every menu, applied in CreateMenu.
        /// </summary>
        private static readonly Color AccentColor = Color.FromArgb(32, 32, 32);
        private static readonly Color AccentDarkColor = Color.FromArgb(16, 16, 16);
        private static readonly Color SaveColor = Color.FromArgb(34, 139, 34);
        private static readonly Color ReloadColor = Color.FromArgb(212, 175, 55);
        /// <summary>
        /// None means no capture is in progress; Process does nothing until BeginHotkeyCapture sets
        /// a real target.
        /// </summary>
        private enum HotkeyCaptureTarget { None, ManualMenu }
        /// <summary>
        /// Every Keys value a hotkey may use. The mask test drops the modifier flag values and
        /// combined codes. The sided and generic Ctrl/Shift/Alt keys are excluded because they are
        /// read separately as modifiers. Excluding Enter also drops Return, which shares its value.
        /// Distinct removes the repeats that aliased enum names produce. Escape stays in the list
        /// but is checked first in Process, where it cancels instead of binding.
        /// </summary>
        private static readonly System.Windows.Forms.Keys[] BindableKeys = Enum.GetValues(typeof(System.Windows.Forms.Keys)).Cast<System.Windows.Forms.Keys>().Where(key => key != System.Windows.Forms.Keys.None && key != System.Windows.Forms.Keys.Enter && key != System.Windows.Forms.Keys.ShiftKey && key != System.Windows.Forms.Keys.ControlKey && key != System.Windows.Forms.Keys.Menu && key != System.Windows.Forms.Keys.LShiftKey && key != System.Windows.Forms.Keys.RShiftKey && key != System.Windows.Forms.Keys.LControlKey && key != System.Windows.Forms.Keys.RControlKey && key != System.Windows.Forms.Keys.LMenu && key != System.Windows.Forms.Keys.RMenu && (key & System.Windows.Forms.Keys.KeyCode) == key).Distinct().ToArray();

        private readonly UIMenu _rootMenu;
        private readonly UIMenu _keybindsMenu;
        private readonly UIMenu _providersMenu;
        private readonly UIMenu _spawnMenu;
        private readonly UIMenu _autoMenu;
        private readonly UIMenu _pursuitEscalationMenu;
        private readonly UIMenu _stagingMenu;
        private readonly UIMenu _noPriorityMenu;
        private readonly UIMenu _lowPriorityMenu;
        private readonly UIMenu _mediumPriorityMenu;
        private readonly UIMenu _highPriorityMenu;
        private readonly UIMenu _unitsMenu;
        private readonly UIMenu _integrationMenu;
        private readonly UIMenu _generalMenu;
        /// <summary>
        /// Used for pool registration, for IsVisible and for Hide. A menu missing from this list
        /// would stay open when another menu is shown.
        /// </summary>
        private readonly List<UIMenu> _allMenus;
        private readonly UIMenuItem _keybindsCategoryItem;
        private readonly UIMenuItem _providersCategoryItem;
        private readonly UIMenuItem _spawnCategoryItem;
        private readonly UIMenuItem _autoCategoryItem;
        private readonly UIMenuItem _unitsCategoryItem;
        private readonly UIMenuItem _integrationCategoryItem;
        private readonly UIMenuItem _generalCategoryItem;
        private readonly UIMenuItem _saveItem;
        private readonly UIMenuItem _reloadItem;
        private readonly UIMenuItem _pursuitEscalationCategoryItem;
        private readonly UIMenuItem _stagingCategoryItem;
        private readonly UIMenuItem _noPriorityCategoryItem;
        private readonly UIMenuItem _lowPriorityCategoryItem;
        private readonly UIMenuItem _mediumPriorityCategoryItem;
        private readonly UIMenuItem _highPriorityCategoryItem;
        private readonly UIMenuItem _manualHotkeyItem;
        private readonly UIMenuListItem _preferredProviderItem;
        private readonly UIMenuItem _activeProviderItem;
        private readonly UIMenuItem _providerStatusItem;
        private readonly UIMenuItem _availableProvidersItem;
        private readonly UIMenuNumericScrollerItem<int> _respondRadiusMinItem;
        private readonly UIMenuNumericScrollerItem<int> _respondRadiusMaxItem;
        private readonly UIMenuNumericScrollerItem<int> _maxUnitsItem;
        private readonly UIMenuNumericScrollerItem<int> _manualDelayItem;
        private readonly UIMenuCheckboxItem _autoBackupItem;
        private readonly UIMenuCheckboxItem _showNotificationsItem;
        private readonly UIMenuCheckboxItem _phraseXmlItem;
        private readonly UIMenuCheckboxItem _autoPatrolItem;
        private readonly UIMenuCheckboxItem _autoSwatItem;
        private readonly UIMenuCheckboxItem _pursuitEscalationEnabledItem;
        private readonly UIMenuCheckboxItem _ambientPursuitBackupItem;
        private readonly UIMenuCheckboxItem _promptAmbientPursuitBackupItem;
        private readonly UIMenuCheckboxItem _automaticPursuitUpdatesItem;
        private readonly UIMenuCheckboxItem _backupMimicLightsItem;
        private readonly UIMenuCheckboxItem _aiSirenCycleItem;
        private readonly UIMenuNumericScrollerItem<int> _generalPatrolStatePercentItem;
        private readonly UIMenuNumericScrollerItem<int> _pursuitPatrolStatePercentItem;
        private readonly UIMenuNumericScrollerItem<int> _globalResponderScanRadiusItem;
        private readonly UIMenuCheckboxItem _stagedResponseEnabledItem;
        private readonly UIMenuCheckboxItem _showStagingBlipsItem;
        private readonly UIMenuCheckboxItem _stagePatrolSwatItem;
        private readonly UIMenuCheckboxItem _stageEmsArmedItem;
        private readonly UIMenuCheckboxItem _stageFireCallsItem;
        private readonly UIMenuCheckboxItem _stageFacilitiesItem;
        private readonly UIMenuListItem _stagingReleaseModeItem;
        private readonly UIMenuCheckboxItem _useStagedSpawnPositionsItem;
        private readonly UIMenuNumericScrollerItem<int> _stagingBlipRadiusItem;
        private readonly UIMenuNumericScrollerItem<int> _stagingIgnoreRadiusItem;
        private readonly UIMenuNumericScrollerItem<int> _stagingHoldSecondsItem;
        private readonly UIMenuNumericScrollerItem<int> _stagingSafetyReleaseDistanceItem;
        private readonly UIMenuNumericScrollerItem<int> _pursuitEscalationMinItem;
        private readonly UIMenuNumericScrollerItem<int> _pursuitEscalationMaxItem;
        private readonly UIMenuNumericScrollerItem<int> _pursuitMaxEscalationsItem;
        private readonly UIMenuNumericScrollerItem<int> _triggerMinItem;
        private readonly UIMenuNumericScrollerItem<int> _triggerMaxItem;
        private readonly UIMenuNumericScrollerItem<int> _autoDelayItem;
        private readonly UIMenuNumericScrollerItem<int> _noPriorityMinUnitsItem;
        private readonly UIMenuNumericScrollerItem<int> _noPriorityMaxUnitsItem;
        private readonly UIMenuItem _noPriorityPhrasesItem;
        private readonly UIMenuItem _noPriorityAddPhraseItem;
        private readonly UIMenuNumericScrollerItem<int> _lowMinUnitsItem;
        private readonly UIMenuNumericScrollerItem<int> _lowMaxUnitsItem;
        private readonly UIMenuItem _lowPriorityPhrasesItem;
        private readonly UIMenuItem _lowPriorityAddPhraseItem;
        private readonly UIMenuNumericScrollerItem<int> _midMinUnitsItem;
        private readonly UIMenuNumericScrollerItem<int> _midMaxUnitsItem;
        private readonly UIMenuItem _mediumPriorityPhrasesItem;
        private readonly UIMenuItem _mediumPriorityAddPhraseItem;
        private readonly UIMenuNumericScrollerItem<int> _highMinUnitsItem;
        private readonly UIMenuNumericScrollerItem<int> _highMaxUnitsItem;
        private readonly UIMenuItem _highPriorityPhrasesItem;
        private readonly UIMenuItem _highPriorityAddPhraseItem;
        private readonly UIMenuCheckboxItem _showVehicleBlipsItem;
        private readonly UIMenuCheckboxItem _showOfficerBlipsItem;
        private readonly UIMenuCheckboxItem _readOutUnitsItem;
        private readonly UIMenuCheckboxItem _autoDismissItem;
        private readonly UIMenuCheckboxItem _useProviderManualItem;
        private readonly UIMenuCheckboxItem _useProviderAutoItem;
        private readonly UIMenuCheckboxItem _liveReloadEnabledItem;
        private readonly UIMenuNumericScrollerItem<int> _liveReloadIntervalItem;
        private readonly UIMenuCheckboxItem _dispatchDebugItem;
        private readonly UIMenuItem _currentPlanItem;
        /// <summary>
        /// In-memory copy of the phrase lists, keyed by tier. Add XML Phrase edits only this copy.
        /// SaveData writes it, and ReloadData or the constructor replace it with a fresh load from
        /// disk.
        /// </summary>
        private Dictionary<PriorityTier, List<string>> _editedPriorityPhrases;

        /// <summary>
        /// Set only while RefreshMenuValues copies Config into the items. Every change handler
        /// checks it first, so those programmatic assignments are not written back to Config and do
        /// not mark the data dirty.
        /// </summary>
        private bool _suppressEvents;
        /// <summary>
        /// Set by MarkDirty and cleared by SaveData and ReloadData. It only drives the " *" on the
        /// root subtitle.
        /// </summary>
        private bool _hasUnsavedChanges;
        private HotkeyCaptureTarget _hotkeyCaptureTarget;
        /// <summary>
        /// Game time in milliseconds when capture began. Process ignores input for the first 150 ms
        /// after this.
        /// </summary>
        private uint _hotkeyCaptureStartedAt;
        /// <summary>
        /// Latches any Ctrl/Shift/Alt seen during capture. A modifier that was pressed and then
        /// released before the main key still becomes part of the binding.
        /// </summary>
        private System.Windows.Forms.Keys _capturedModifierDuringHotkeyCapture;

        public ConfigMenu(MenuPool menuPool)
        {
            // All menus share one title; the subtitle tells them apart. The root subtitle set here
            // is replaced by "Settings" on the first RefreshStatusItems call.
            _rootMenu = CreateMenu("Callout Response", "Console Settings");
            _keybindsMenu = CreateMenu("Callout Response", "Keybinds");
            _providersMenu = CreateMenu("Callout Response", "Providers & Status");
            _spawnMenu = CreateMenu("Callout Response", "Backup Settings");
            _autoMenu = CreateMenu("Callout Response", "Auto Backup");
            _pursuitEscalationMenu = CreateMenu("Callout Response", "Pursuit Escalation");
            _stagingMenu = CreateMenu("Callout Response", "Staged Response");
            _noPriorityMenu = CreateMenu("Callout Response", "No Priority");
            _lowPriorityMenu = CreateMenu("Callout Response", "Low Priority");
            _mediumPriorityMenu = CreateMenu("Callout Response", "Medium Priority");
            _highPriorityMenu = CreateMenu("Callout Response", "High Priority");
            _unitsMenu = CreateMenu("Callout Response", "Units & Lifecycle");
            _integrationMenu = CreateMenu("Callout Response", "Integration");
            _generalMenu = CreateMenu("Callout Response", "General");
            _allMenus = new List<UIMenu> { _rootMenu, _keybindsMenu, _providersMenu, _spawnMenu, _autoMenu, _pursuitEscalationMenu, _stagingMenu, _noPriorityMenu, _lowPriorityMenu, _mediumPriorityMenu, _highPriorityMenu, _unitsMenu, _integrationMenu, _generalMenu };

            // Registering with the pool lets the pool draw and process the menus. The shared open
            // handler re-syncs every item from Config on each open, so a submenu never shows
            // values that are out of date.
            foreach (UIMenu menu in _allMenus)
            {
                menuPool.Add(menu);
                menu.OnMenuOpen += AnyMenu_OnMenuOpen;
            }

            _keybindsCategoryItem = new UIMenuItem("Keybinds", "Review current in-game Callout Response keybinds.");
            _providersCategoryItem = new UIMenuItem("Providers & Status", "Legacy provider submenu. Provider selection now lives under General.");
            _spawnCategoryItem = new UIMenuItem("Backup Settings", "Adjust shared backup distance, responder limits, manual timing, and automatic backup behavior.");
            _autoCategoryItem = new UIMenuItem("Auto Backup", "Adjust automatic response behavior, ResponseProfiles.xml packages, and pursuit escalation.");
            _unitsCategoryItem = new UIMenuItem("Units & Lifecycle", "Legacy units submenu. Settings now live under General.");
            _integrationCategoryItem = new UIMenuItem("Integration", "Legacy integration submenu. Provider routing now lives under Providers.");
            _generalCategoryItem = new UIMenuItem("General", "Adjust provider selection, notifications, unit readouts, lifecycle cleanup, and debug.");
            _saveItem = new UIMenuItem("Save to Data", "Write the current in-memory config values and ResponseProfiles.xml matches to disk.");
            _reloadItem = new UIMenuItem("Reload from Data", "Discard unsaved menu changes and reload Config.ini plus ResponseProfiles.xml from disk.");

            ApplyAccent(_keybindsCategoryItem, AccentColor, Color.White);
            ApplyAccent(_providersCategoryItem, AccentColor, Color.White);
            ApplyAccent(_spawnCategoryItem, AccentColor, Color.White);
            ApplyAccent(_autoCategoryItem, AccentColor, Color.White);
            ApplyAccent(_unitsCategoryItem, AccentColor, Color.White);
            ApplyAccent(_integrationCategoryItem, AccentColor, Color.White);
            ApplyAccent(_generalCategoryItem, AccentColor, Color.White);
            ApplyAccent(_saveItem, SaveColor, Color.White);
            ApplyAccent(_reloadItem, ReloadColor, Color.Black);

            // Main Callout Response console menu.
            _rootMenu.AddItem(_generalCategoryItem);
            // The root holds only General, Keybinds and Backup Settings as submenus. Save and
            // Reload are plain items handled in RootMenu_OnItemSelect.
            _rootMenu.AddItem(_keybindsCategoryItem);
            _rootMenu.AddItem(_spawnCategoryItem);
            _rootMenu.AddItem(_saveItem);
            _rootMenu.AddItem(_reloadItem);

            _rootMenu.BindMenuToItem(_generalMenu, _generalCategoryItem);
            _rootMenu.BindMenuToItem(_keybindsMenu, _keybindsCategoryItem);
            _rootMenu.BindMenuToItem(_spawnMenu, _spawnCategoryItem);
            // Only the save and reload items are acted on; the bound category items open their
            // submenus through the library.
            _rootMenu.OnItemSelect += RootMenu_OnItemSelect;

            // Keybinds submenu.
            _manualHotkeyItem = new UIMenuItem(
                "Manual Backup Hotkey",
                "Press Enter, then hold Ctrl / Alt / Shift if you want a modifier and press the next key for the manual backup menu.");
            _keybindsMenu.AddItem(_manualHotkeyItem);
            // Selecting the hotkey item only starts capture. The key itself is read later, frame
            // by frame, in Process.
            _keybindsMenu.OnItemSelect += KeybindsMenu_OnItemSelect;

            // General now contains provider selection and availability reporting.
            _preferredProviderItem = new UIMenuListItem("Preferred Provider", "Choose which provider Callout Response should use when it is available.", new object[] { "Auto", "Native", "Policing Redefined", "Ultimate Backup" });
            _activeProviderItem = CreateReadOnly("Active Provider");
            _providerStatusItem = CreateReadOnly("Provider Status");
            _availableProvidersItem = CreateReadOnly("Available Providers");
            // Read-only status items are disabled and take their text from RefreshStatusItems. The
            // preferred-provider list index maps directly onto ProviderKind.
            _preferredProviderItem.OnListChanged += PreferredProviderItem_OnListChanged;

            // Backup Settings submenu.
            _respondRadiusMinItem = new UIMenuNumericScrollerItem<int>("Callout Response Distance Min", "Minimum distance from the callout used for staged spawn rings and response staging.", 50, 1250, 1);
            _respondRadiusMaxItem = new UIMenuNumericScrollerItem<int>("Callout Response Distance Max", "Maximum distance from the callout used for player release checks and staged spawn rings.", 50, 1250, 1);
            // Max Active Units also caps every tier's min/max unit values through
            // NormalizeAutoUnitRanges.
            _maxUnitsItem = new UIMenuNumericScrollerItem<int>("Max Active Units", "Hard cap for Callout Response tracked, queued, and staged responders.", 1, 24, 1);
            _manualDelayItem = new UIMenuNumericScrollerItem<int>("Manual Unit Delay", "Delay between manually dispatched units in milliseconds.", 0, 5000, 10);

            _spawnMenu.AddItem(_respondRadiusMinItem);
            _spawnMenu.AddItem(_respondRadiusMaxItem);
            _spawnMenu.AddItem(_maxUnitsItem);
            _spawnMenu.AddItem(_manualDelayItem);
            _spawnMenu.AddItem(_autoCategoryItem);
            _spawnMenu.BindMenuToItem(_autoMenu, _autoCategoryItem);
            // Scrolling writes through SpawnMenu_OnScrollerChange. Pressing Enter on the same
            // numeric items opens keyboard entry through NumericMenu_OnItemSelect.
            _spawnMenu.OnScrollerChange += SpawnMenu_OnScrollerChange;
            _spawnMenu.OnItemSelect += NumericMenu_OnItemSelect;

            // Auto Backup catch-all submenu. Keeps general auto settings,
            // then separate category items for each priority tier.
            _pursuitEscalationCategoryItem = new UIMenuItem("Pursuit Escalation", "Timed pursuit reinforcement and ambient pursuit backup settings.");
            _stagingCategoryItem = new UIMenuItem("Staged Response", "Built-in staged response settings for patrol preview, EMS safety holds, and station-based fire/EMS staging.");
            ApplyAccent(_pursuitEscalationCategoryItem, AccentColor, Color.White);
            ApplyAccent(_stagingCategoryItem, AccentColor, Color.White);
            _noPriorityCategoryItem = new UIMenuItem("No Priority", "Edit no-priority auto package size and ResponseProfiles.xml matches.");
            _lowPriorityCategoryItem = new UIMenuItem("Low Priority", "Edit low-priority auto package size and ResponseProfiles.xml matches.");
            _mediumPriorityCategoryItem = new UIMenuItem("Medium Priority", "Edit medium-priority auto package size and ResponseProfiles.xml matches.");
            _highPriorityCategoryItem = new UIMenuItem("High Priority", "Edit high-priority auto package size and ResponseProfiles.xml matches.");
            ApplyAccent(_noPriorityCategoryItem, AccentColor, Color.White);
            ApplyAccent(_lowPriorityCategoryItem, AccentColor, Color.White);
            ApplyAccent(_mediumPriorityCategoryItem, AccentColor, Color.White);
            ApplyAccent(_highPriorityCategoryItem, AccentColor, Color.White);

            _autoBackupItem = new UIMenuCheckboxItem("Auto Backup", false, "Enable or disable automatic response packages.");
            _showNotificationsItem = new UIMenuCheckboxItem("Show Notifications", false, "Show on-screen Callout Response notifications.");
            _phraseXmlItem = new UIMenuCheckboxItem("ResponseProfiles.xml", true, "ResponseProfiles.xml is always used internally.");
            _autoPatrolItem = new UIMenuCheckboxItem("Auto Patrol Enabled", false, "Allow automatic patrol units to be included in auto backup packages.");
            _autoSwatItem = new UIMenuCheckboxItem("Auto SWAT Enabled", false, "Allow automatic SWAT units to be included in auto backup packages.");
            _pursuitEscalationEnabledItem = new UIMenuCheckboxItem("Pursuit Escalation", false, "Allow timed pursuit reinforcement waves while an active pursuit continues.");
            _ambientPursuitBackupItem = new UIMenuCheckboxItem("Ambient Pursuit Backup", false, "Allow Callout Response to offer/dispatch pursuit support when any LSPDFR pursuit starts.");
            _promptAmbientPursuitBackupItem = new UIMenuCheckboxItem("Prompt Before Ambient Backup", false, "Ask with Y/N before Callout Response sends ambient pursuit backup.");
            _automaticPursuitUpdatesItem = new UIMenuCheckboxItem("Automatic Pursuit Updates", false, "Show timed pursuit status updates while Callout Response is assisting.");
            _backupMimicLightsItem = new UIMenuCheckboxItem("Global Mimic Lights", false, "Apply player emergency-light state to nearby emergency responder vehicles from CR, Native, PR, UB, and similar backup sources.");
            _aiSirenCycleItem = new UIMenuCheckboxItem("Global AI Siren Cycle", false, "Cycles/mutes siren audio on nearby emergency responder vehicles while their lights are active.");
            _generalPatrolStatePercentItem = new UIMenuNumericScrollerItem<int>("General Patrol State %", "Percent of normal auto patrol units that should request State Patrol instead of Local Patrol. 50 = even mix.", 0, 100, 5);
            _pursuitPatrolStatePercentItem = new UIMenuNumericScrollerItem<int>("Pursuit Patrol State %", "Percent of pursuit auto patrol units that should request State Patrol instead of Local Patrol. 80 = state-heavy pursuits.", 0, 100, 5);
            _globalResponderScanRadiusItem = new UIMenuNumericScrollerItem<int>("Global Responder Radius", "Radius used by global mimic-light and siren-cycle behavior when scanning nearby emergency responder vehicles.", 75, 1000, 25);
            _stagedResponseEnabledItem = new UIMenuCheckboxItem("Staged Response", false, "Enable built-in Callout Response staging and staged roll-in prompts.");
            _showStagingBlipsItem = new UIMenuCheckboxItem("Show Staging Blips", false, "Show temporary staging-preview blips before/release responders.");
            _stagePatrolSwatItem = new UIMenuCheckboxItem("Stage Patrol/SWAT Until Nearby", false, "Preview patrol/SWAT staging until the player reaches the Callout Response Distance.");
            _stageEmsArmedItem = new UIMenuCheckboxItem("Stage EMS For Armed Calls", false, "Hold EMS for armed/hot-zone calls until the scene is treated as safe enough to release.");
            _stageFireCallsItem = new UIMenuCheckboxItem("Stage Fire For Fire Calls", false, "Use fire-station staging for fire responses when enabled.");
            _stageFacilitiesItem = new UIMenuCheckboxItem("EMS/Fire Facility Staging", false, "Stage EMS at the nearest hospital/fire station and fire units at the nearest fire station when possible.");
            _stagingReleaseModeItem = new UIMenuListItem("Release Mode", "Prompt Release asks before staged groups roll in. Safety Release automatically holds EMS/fire/coroner until the scene is treated as safe.", new object[] { "Prompt Release", "Safety Release" });
            _useStagedSpawnPositionsItem = new UIMenuCheckboxItem("Use Staged Spawn Positions", false, "Legacy/internal option. Prompt Release now holds units before dispatch instead of moving spawned provider vehicles.");
            _stagingBlipRadiusItem = new UIMenuNumericScrollerItem<int>("Staging Blip Radius", "Radius size for staging preview circles.", 10, 150, 5);
            _stagingIgnoreRadiusItem = new UIMenuNumericScrollerItem<int>("Nearby Facility Ignore Radius", "Legacy value. Facility staging now always uses the nearest facility when enabled.", 0, 1000, 10);
            _stagingHoldSecondsItem = new UIMenuNumericScrollerItem<int>("Minimum Service Hold Seconds", "Minimum time staged EMS/fire/coroner must hold before safety release checks can pass.", 0, 600, 5);
            _stagingSafetyReleaseDistanceItem = new UIMenuNumericScrollerItem<int>("Safety Release Distance", "How close the player must be to the scene before Safety Release can roll held service units in.", 25, 500, 5);
            _pursuitEscalationMinItem = new UIMenuNumericScrollerItem<int>("Escalation Min Seconds", "Minimum seconds before another pursuit reinforcement wave can dispatch.", 30, 600, 5);
            _pursuitEscalationMaxItem = new UIMenuNumericScrollerItem<int>("Escalation Max Seconds", "Maximum seconds before another pursuit reinforcement wave can dispatch.", 30, 900, 5);
            _pursuitMaxEscalationsItem = new UIMenuNumericScrollerItem<int>("Max Escalations", "Maximum extra pursuit reinforcement waves after the initial pursuit package.", 0, 24, 1);
            _triggerMinItem = new UIMenuNumericScrollerItem<int>("Legacy Trigger Distance Min", "Legacy value. Auto backup now uses Callout Response Distance.", 75, 1000, 10);
            _triggerMaxItem = new UIMenuNumericScrollerItem<int>("Legacy Trigger Distance Max", "Legacy value. Auto backup now uses Callout Response Distance.", 75, 1250, 10);
            _autoDelayItem = new UIMenuNumericScrollerItem<int>("Auto Unit Delay", "Stagger delay between automatic responding units.", 250, 10000, 10);

            // Auto Backup is reached from Backup Settings, not from the root. It holds the shared
            // auto toggles, then category items that open the staging, pursuit and four
            // priority-tier submenus.
            _autoMenu.AddItem(_autoBackupItem);
            _autoMenu.AddItem(_autoPatrolItem);
            _autoMenu.AddItem(_autoSwatItem);
            _autoMenu.AddItem(_autoDelayItem);
            _autoMenu.AddItem(_stagingCategoryItem);
            _autoMenu.AddItem(_pursuitEscalationCategoryItem);
            _autoMenu.AddItem(_noPriorityCategoryItem);
            _autoMenu.AddItem(_lowPriorityCategoryItem);
            _autoMenu.AddItem(_mediumPriorityCategoryItem);
            _autoMenu.AddItem(_highPriorityCategoryItem);
            _autoMenu.BindMenuToItem(_stagingMenu, _stagingCategoryItem);
            _autoMenu.BindMenuToItem(_pursuitEscalationMenu, _pursuitEscalationCategoryItem);
            _autoMenu.BindMenuToItem(_noPriorityMenu, _noPriorityCategoryItem);
            _autoMenu.BindMenuToItem(_lowPriorityMenu, _lowPriorityCategoryItem);
            _autoMenu.BindMenuToItem(_mediumPriorityMenu, _mediumPriorityCategoryItem);
            _autoMenu.BindMenuToItem(_highPriorityMenu, _highPriorityCategoryItem);
            // Auto Backup, Pursuit Escalation and Staged Response all share the same checkbox and
            // scroller handlers, which pick the Config field by comparing item identity.
            _autoMenu.OnCheckboxChange += AutoGeneralMenu_OnCheckboxChange;
            _autoMenu.OnScrollerChange += AutoGeneralMenu_OnScrollerChange;
            _autoMenu.OnItemSelect += NumericMenu_OnItemSelect;

            _pursuitEscalationMenu.AddItem(_pursuitEscalationEnabledItem);
            _pursuitEscalationMenu.AddItem(_ambientPursuitBackupItem);
            _pursuitEscalationMenu.AddItem(_promptAmbientPursuitBackupItem);
            _pursuitEscalationMenu.AddItem(_automaticPursuitUpdatesItem);
            _pursuitEscalationMenu.AddItem(_backupMimicLightsItem);
            _pursuitEscalationMenu.AddItem(_aiSirenCycleItem);
            _pursuitEscalationMenu.AddItem(_globalResponderScanRadiusItem);
            _pursuitEscalationMenu.AddItem(_generalPatrolStatePercentItem);
            _pursuitEscalationMenu.AddItem(_pursuitPatrolStatePercentItem);
            _pursuitEscalationMenu.AddItem(_pursuitEscalationMinItem);
            _pursuitEscalationMenu.AddItem(_pursuitEscalationMaxItem);
            _pursuitEscalationMenu.AddItem(_pursuitMaxEscalationsItem);
            _pursuitEscalationMenu.OnCheckboxChange += AutoGeneralMenu_OnCheckboxChange;
            _pursuitEscalationMenu.OnScrollerChange += AutoGeneralMenu_OnScrollerChange;
            _pursuitEscalationMenu.OnItemSelect += NumericMenu_OnItemSelect;

            _stagingMenu.AddItem(_stagedResponseEnabledItem);
            _stagingMenu.AddItem(_showStagingBlipsItem);
            _stagingMenu.AddItem(_stagePatrolSwatItem);
            _stagingMenu.AddItem(_stageEmsArmedItem);
            _stagingMenu.AddItem(_stageFireCallsItem);
            _stagingMenu.AddItem(_stageFacilitiesItem);
            _stagingMenu.AddItem(_stagingReleaseModeItem);
            _stagingMenu.AddItem(_stagingBlipRadiusItem);
            _stagingMenu.AddItem(_stagingHoldSecondsItem);
            _stagingMenu.AddItem(_stagingSafetyReleaseDistanceItem);
            // The release-mode list raises its own list-change event rather than a menu scroller
            // event, so it needs a separate handler.
            _stagingReleaseModeItem.OnListChanged += StagingReleaseModeItem_OnListChanged;
            _stagingMenu.OnCheckboxChange += AutoGeneralMenu_OnCheckboxChange;
            _stagingMenu.OnScrollerChange += AutoGeneralMenu_OnScrollerChange;
            _stagingMenu.OnItemSelect += NumericMenu_OnItemSelect;

            _noPriorityMinUnitsItem = new UIMenuNumericScrollerItem<int>("Min Units", "Minimum units for no-priority auto packages.", 0, 24, 1);
            _noPriorityMaxUnitsItem = new UIMenuNumericScrollerItem<int>("Max Units", "Maximum units for no-priority auto packages.", 0, 24, 1);
            // Summary items are disabled. RefreshPhraseSummaryItems fills their count and
            // comma-joined phrase list.
            _noPriorityPhrasesItem = new UIMenuItem("Current XML Phrases", "Current No priority ResponseProfiles.xml matches.") { Enabled = false };
            _noPriorityAddPhraseItem = new UIMenuItem("Add XML Phrase", "Type a new match to add to the No priority ResponseProfiles.xml section. Save to Data to write it to disk.");
            _noPriorityMenu.AddItem(_noPriorityMinUnitsItem);
            _noPriorityMenu.AddItem(_noPriorityMaxUnitsItem);
            _noPriorityMenu.AddItem(_noPriorityPhrasesItem);
            _noPriorityMenu.AddItem(_noPriorityAddPhraseItem);
            // The four tier menus share one scroller handler and one select handler. Selecting
            // runs numeric entry first and falls back to Add XML Phrase.
            _noPriorityMenu.OnScrollerChange += PriorityMenu_OnScrollerChange;
            _noPriorityMenu.OnItemSelect += PriorityMenu_OnItemSelect;

            _lowMinUnitsItem = new UIMenuNumericScrollerItem<int>("Min Units", "Minimum units for low-priority auto packages.", 0, 24, 1);
            _lowMaxUnitsItem = new UIMenuNumericScrollerItem<int>("Max Units", "Maximum units for low-priority auto packages.", 0, 24, 1);
            _lowPriorityPhrasesItem = new UIMenuItem("Current XML Phrases", "Current Low priority ResponseProfiles.xml matches.") { Enabled = false };
            _lowPriorityAddPhraseItem = new UIMenuItem("Add XML Phrase", "Type a new match to add to the Low priority ResponseProfiles.xml section. Save to Data to write it to disk.");
            _lowPriorityMenu.AddItem(_lowMinUnitsItem);
            _lowPriorityMenu.AddItem(_lowMaxUnitsItem);
            _lowPriorityMenu.AddItem(_lowPriorityPhrasesItem);
            _lowPriorityMenu.AddItem(_lowPriorityAddPhraseItem);
            _lowPriorityMenu.OnScrollerChange += PriorityMenu_OnScrollerChange;
            _lowPriorityMenu.OnItemSelect += PriorityMenu_OnItemSelect;

            _midMinUnitsItem = new UIMenuNumericScrollerItem<int>("Min Units", "Minimum units for medium-priority auto packages.", 0, 24, 1);
            _midMaxUnitsItem = new UIMenuNumericScrollerItem<int>("Max Units", "Maximum units for medium-priority auto packages.", 0, 24, 1);
            _mediumPriorityPhrasesItem = new UIMenuItem("Current XML Phrases", "Current Medium priority ResponseProfiles.xml matches.") { Enabled = false };
            _mediumPriorityAddPhraseItem = new UIMenuItem("Add XML Phrase", "Type a new match to add to the Medium priority ResponseProfiles.xml section. Save to Data to write it to disk.");
            _mediumPriorityMenu.AddItem(_midMinUnitsItem);
            _mediumPriorityMenu.AddItem(_midMaxUnitsItem);
            _mediumPriorityMenu.AddItem(_mediumPriorityPhrasesItem);
            _mediumPriorityMenu.AddItem(_mediumPriorityAddPhraseItem);
            _mediumPriorityMenu.OnScrollerChange += PriorityMenu_OnScrollerChange;
            _mediumPriorityMenu.OnItemSelect += PriorityMenu_OnItemSelect;

            _highMinUnitsItem = new UIMenuNumericScrollerItem<int>("Min Units", "Minimum units for high-priority auto packages.", 0, 24, 1);
            _highMaxUnitsItem = new UIMenuNumericScrollerItem<int>("Max Units", "Maximum units for high-priority auto packages.", 0, 24, 1);
            _highPriorityPhrasesItem = new UIMenuItem("Current XML Phrases", "Current High priority ResponseProfiles.xml matches.") { Enabled = false };
            _highPriorityAddPhraseItem = new UIMenuItem("Add XML Phrase", "Type a new match to add to the High priority ResponseProfiles.xml section. Save to Data to write it to disk.");
            _highPriorityMenu.AddItem(_highMinUnitsItem);
            _highPriorityMenu.AddItem(_highMaxUnitsItem);
            _highPriorityMenu.AddItem(_highPriorityPhrasesItem);
            _highPriorityMenu.AddItem(_highPriorityAddPhraseItem);
            _highPriorityMenu.OnScrollerChange += PriorityMenu_OnScrollerChange;
            _highPriorityMenu.OnItemSelect += PriorityMenu_OnItemSelect;

            // General contains the old Units & Lifecycle, Integration, and Debug settings.
            _showVehicleBlipsItem = new UIMenuCheckboxItem("Show Vehicle Blips", false, "Show responding unit vehicle blips when supported.");
            _showOfficerBlipsItem = new UIMenuCheckboxItem("Show Officer Blips", false, "Show officer blips when supported.");
            _readOutUnitsItem = new UIMenuCheckboxItem("Read Out Units", false, "Allow Callout Response to read out responding units when supported.");
            _autoDismissItem = new UIMenuCheckboxItem("Auto Dismiss On Callout End", false, "Automatically dismiss tracked responders when a callout ends.");
            _useProviderManualItem = new UIMenuCheckboxItem("Use Provider Units For Manual", true, "Provider routing is now automatic and always enabled.");
            _useProviderAutoItem = new UIMenuCheckboxItem("Use Provider Units For Auto", true, "Provider routing is now automatic and always enabled.");
            _liveReloadEnabledItem = new UIMenuCheckboxItem("Live Reload Enabled", false, "Enable or disable live INI reload behavior.");
            _liveReloadIntervalItem = new UIMenuNumericScrollerItem<int>("Live Reload Interval", "Milliseconds between live reload checks.", 250, 10000, 10);
            _dispatchDebugItem = new UIMenuCheckboxItem("Dispatch Debug", false, "Show developer-facing dispatch details on screen. When inactive, debug details go to the log only.");
            _currentPlanItem = CreateReadOnly("Current Auto Plan");

            // General shows the provider selection, the toggles and the read-only plan summary.
            _generalMenu.AddItem(_preferredProviderItem);
            _generalMenu.AddItem(_activeProviderItem);
            _generalMenu.AddItem(_providerStatusItem);
            _generalMenu.AddItem(_showNotificationsItem);
            _generalMenu.AddItem(_readOutUnitsItem);
            _generalMenu.AddItem(_showVehicleBlipsItem);
            _generalMenu.AddItem(_showOfficerBlipsItem);
            _generalMenu.AddItem(_autoDismissItem);
            _generalMenu.AddItem(_dispatchDebugItem);
            _generalMenu.AddItem(_currentPlanItem);

            // The checkbox handler covers the General toggles. The scroller handler reacts only to
            // the live-reload interval item.
            _generalMenu.OnCheckboxChange += GeneralMenu_OnCheckboxChange;
            _generalMenu.OnScrollerChange += IntegrationMenu_OnScrollerChange;

            // Loads the phrase lists and fills the tier counts before the first open; later
            // refreshes reuse this in-memory copy.
            ReloadEditedPriorityPhrasesFromDisk();
        }

        /// <summary>
        /// True while any menu in the tree is open, not just the root.
        /// </summary>
        public bool IsVisible => _allMenus.Any(menu => menu.Visible);

        /// <summary>
        /// Hiding first means that calling Show while a submenu is open leaves only the root
        /// visible. Values and labels are refreshed before it appears.
        /// </summary>
        public void Show()
        {
            Hide();
            RefreshMenuValues();
            RefreshStatusItems();
            _rootMenu.Visible = true;
        }

        public void Hide()
        {
            foreach (UIMenu menu in _allMenus)
                menu.Visible = false;
        }

        /// <summary>
        /// Menus ignore the mouse and leave game controls and camera movement active while shown.
        /// </summary>
        private static UIMenu CreateMenu(string title, string subtitle)
        {
            var menu = new UIMenu(title, subtitle);
            menu.SetBannerType(AccentDarkColor);
            menu.MouseControlsEnabled = false;
            menu.AllowCameraMovement = true;
            menu.ControlDisablingEnabled = false;
            return menu;
        }

        /// <summary>
        /// Highlighted text keeps the normal foreground, so accented items keep their text colour
        /// when selected.
        /// </summary>
        private static void ApplyAccent(UIMenuItem item, Color backColor, Color foreColor)
        {
            item.BackColor = backColor;
            item.ForeColor = foreColor;
            item.HighlightedForeColor = foreColor;
        }

        /// <summary>
        /// Disabled, with no description; RefreshStatusItems writes its value into RightLabel.
        /// </summary>
        private static UIMenuItem CreateReadOnly(string text)
        {
            return new UIMenuItem(text, string.Empty) { Enabled = false };
        }

        /// <summary>
        /// Friendly names for None and the sided modifiers; any other key uses its enum name, such
        /// as "F7".
        /// </summary>
        private static string GetKeyLabel(System.Windows.Forms.Keys key)
        {
            switch (key)
            {
                case System.Windows.Forms.Keys.None:
                    return "None";
                case System.Windows.Forms.Keys.LControlKey:
                    return "Left Ctrl";
                case System.Windows.Forms.Keys.RControlKey:
                    return "Right Ctrl";
                case System.Windows.Forms.Keys.LShiftKey:
                    return "Left Shift";
                case System.Windows.Forms.Keys.RShiftKey:
                    return "Right Shift";
                case System.Windows.Forms.Keys.LMenu:
                    return "Left Alt";
                case System.Windows.Forms.Keys.RMenu:
                    return "Right Alt";
                default:
                    return key.ToString();
            }
        }

        /// <summary>
        /// Runs for every menu in the tree, so any submenu opened from its parent shows current
        /// Config values.
        /// </summary>
        private void AnyMenu_OnMenuOpen(UIMenu sender)
        {
            RefreshMenuValues();
            RefreshStatusItems();
        }

        /// <summary>
        /// Refreshes the status labels so the unsaved marker appears at once.
        /// </summary>
        private void MarkDirty()
        {
            _hasUnsavedChanges = true;
            RefreshStatusItems();
        }

        /// <summary>
        /// Save and Reload are ordinary items on the root, so their actions are dispatched here by
        /// identity.
        /// </summary>
        private void RootMenu_OnItemSelect(UIMenu sender, UIMenuItem selectedItem, int index)
        {
            if (selectedItem == _saveItem)
                SaveData();
            else if (selectedItem == _reloadItem)
                ReloadData();
        }

        /// <summary>
        /// Order matters. Config and phrases are written first, then ReloadPriorityData makes the
        /// runtime reload the phrase data that was just saved. Only then is the unsaved flag
        /// cleared and the labels redrawn.
        /// </summary>
        private void SaveData()
        {
            EntryPoint.Config.Save();
            PriorityPhraseLoader.Save(_editedPriorityPhrases);
            EntryPoint.ReloadPriorityData();
            _hasUnsavedChanges = false;
            RefreshStatusItems();
            RefreshPhraseSummaryItems();
            EntryPoint.Notify("Callout Response data saved.");
        }

        /// <summary>
        /// Discards every in-memory edit. Config is re-read, then the phrase copy is replaced from
        /// disk, so phrases added but not saved are lost. All items are then re-synced.
        /// </summary>
        private void ReloadData()
        {
            EntryPoint.ReloadConfig();
            ReloadEditedPriorityPhrasesFromDisk();
            _hasUnsavedChanges = false;
            RefreshMenuValues();
            RefreshStatusItems();
            EntryPoint.Notify("Callout Response data reloaded.");
        }

        /// <summary>
        /// Only the manual backup hotkey item starts a capture here.
        /// </summary>
        private void KeybindsMenu_OnItemSelect(UIMenu sender, UIMenuItem selectedItem, int index)
        {
            if (selectedItem == _manualHotkeyItem)
                BeginHotkeyCapture(HotkeyCaptureTarget.ManualMenu);
        }

        /// <summary>
        /// Called every tick by the owner; it returns at once unless a capture is running. Each
        /// call reads the current key state, and the first bindable key found down ends the
        /// capture.
        /// </summary>
        public void Process()
        {
            if (_hotkeyCaptureTarget == HotkeyCaptureTarget.None)
                return;

            // GameTime is in milliseconds. Keys pressed within 150 ms of the capture starting are
            // not read.
            if (Rage.Game.GameTime - _hotkeyCaptureStartedAt < 150)
                return;

            // Escape is tested before the key scan, so it always cancels and can never be bound
            // even though BindableKeys contains it.
            if (Rage.Game.IsKeyDown(System.Windows.Forms.Keys.Escape))
            {
                CancelHotkeyCapture();
                return;
            }

            // A modifier seen on this tick is latched. With Ctrl tapped and released, then F7
            // pressed, the binding is still Ctrl+F7.
            System.Windows.Forms.Keys heldModifier = GetHeldModifierKey();
            if (heldModifier != System.Windows.Forms.Keys.None)
                _capturedModifierDuringHotkeyCapture = heldModifier;

            // BindableKeys is in ascending enum value order. If several keys are down on the same
            // tick, the lowest-valued one is bound.
            foreach (System.Windows.Forms.Keys key in BindableKeys)
            {
                if (!Rage.Game.IsKeyDown(key))
                    continue;

                // The latched modifier wins. The held value is only a fallback, used when nothing
                // has been latched.
                System.Windows.Forms.Keys chosenModifier = _capturedModifierDuringHotkeyCapture != System.Windows.Forms.Keys.None
                    ? _capturedModifierDuringHotkeyCapture
                    : heldModifier;

                // Only the manual menu hotkey can be captured. The new key and modifier go
                // straight into Config and are saved only with Save to Data.
                switch (_hotkeyCaptureTarget)
                {
                    case HotkeyCaptureTarget.ManualMenu:
                        EntryPoint.Config.MenuKey = key;
                        EntryPoint.Config.MenuModifierKey = chosenModifier;
                        EntryPoint.Notify("Manual menu hotkey re-bound to " + GetHotkeyLabel(EntryPoint.Config.MenuKey, EntryPoint.Config.MenuModifierKey) + ".");
                        break;
                }

                // Clears all capture state before marking dirty. The next Process call returns
                // early, and the hotkey item description goes back to its idle text.
                _hotkeyCaptureTarget = HotkeyCaptureTarget.None;
                _hotkeyCaptureStartedAt = 0;
                _capturedModifierDuringHotkeyCapture = System.Windows.Forms.Keys.None;
                MarkDirty();
                RefreshStatusItems();
                break;
            }
        }

        /// <summary>
        /// Starts the timer and clears any latched modifier. The description is refreshed so the
        /// item tells the player to press a key.
        /// </summary>
        private void BeginHotkeyCapture(HotkeyCaptureTarget target)
        {
            _hotkeyCaptureTarget = target;
            _hotkeyCaptureStartedAt = Rage.Game.GameTime;
            _capturedModifierDuringHotkeyCapture = System.Windows.Forms.Keys.None;
            RefreshStatusItems();
        }

        /// <summary>
        /// Does nothing when no capture is running, so it never shows the cancel notification
        /// twice.
        /// </summary>
        private void CancelHotkeyCapture()
        {
            if (_hotkeyCaptureTarget == HotkeyCaptureTarget.None)
                return;

            _hotkeyCaptureTarget = HotkeyCaptureTarget.None;
            _hotkeyCaptureStartedAt = 0;
            _capturedModifierDuringHotkeyCapture = System.Windows.Forms.Keys.None;
            RefreshStatusItems();
            EntryPoint.Notify("Hotkey capture cancelled.");
        }

        /// <summary>
        /// Checks Ctrl, then Shift, then Alt, returning the first one held. The right-side key is
        /// chosen only when right is down and left is not; any other case, including both down,
        /// returns the left key. Example: both Shift keys held returns LShiftKey.
        /// </summary>
        private static System.Windows.Forms.Keys GetHeldModifierKey()
        {
            if (EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.ControlKey))
                return EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.RControlKey) && !EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.LControlKey)
                    ? System.Windows.Forms.Keys.RControlKey
                    : System.Windows.Forms.Keys.LControlKey;
            if (EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.ShiftKey))
                return EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.RShiftKey) && !EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.LShiftKey)
                    ? System.Windows.Forms.Keys.RShiftKey
                    : System.Windows.Forms.Keys.LShiftKey;
            if (EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.Menu))
                return EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.RMenu) && !EntryPoint.IsModifierKeyDown(System.Windows.Forms.Keys.LMenu)
                    ? System.Windows.Forms.Keys.RMenu
                    : System.Windows.Forms.Keys.LMenu;
            return System.Windows.Forms.Keys.None;
        }

        /// <summary>
        /// Formats a binding as "modifier+key". With LControlKey and F7 this gives "Left Ctrl+F7";
        /// with no modifier it gives just "F7".
        /// </summary>
        private static string GetHotkeyLabel(System.Windows.Forms.Keys key, System.Windows.Forms.Keys modifier)
        {
            string keyLabel = GetKeyLabel(key);
            return modifier == System.Windows.Forms.Keys.None ? keyLabel : GetKeyLabel(modifier) + "+" + keyLabel;
        }

        /// <summary>
        /// The cast needs the list order Auto, Native, Policing Redefined, Ultimate Backup to match
        /// the ProviderKind values 0 to 3. Providers are reloaded at once, so the change takes
        /// effect before saving.
        /// </summary>
        private void PreferredProviderItem_OnListChanged(UIMenuItem sender, int newIndex)
        {
            if (_suppressEvents)
                return;

            EntryPoint.Config.PreferredProvider = (ProviderKind)newIndex;
            EntryPoint.ReloadProviders();
            MarkDirty();
        }

        /// <summary>
        /// Index 1 maps to SafetyRelease and any other index maps to PromptRelease. This mirrors
        /// the mapping in RefreshMenuValues.
        /// </summary>
        private void StagingReleaseModeItem_OnListChanged(UIMenuItem sender, int newIndex)
        {
            if (_suppressEvents)
                return;

            EntryPoint.Config.StagingReleaseMode = newIndex == 1 ? StagingReleaseMode.SafetyRelease : StagingReleaseMode.PromptRelease;
            MarkDirty();
        }


        /// <summary>
        /// Each range pair stays ordered by moving the other end. Example: with min 200 and max
        /// 300, scrolling min to 400 sets max to 400 as well, and RespondRadius follows max, giving
        /// 400.
        /// </summary>
        private void SpawnMenu_OnScrollerChange(UIMenu sender, UIMenuScrollerItem item, int oldIndex, int newIndex)
        {
            if (_suppressEvents)
                return;

            if (item == _respondRadiusMinItem)
            {
                EntryPoint.Config.RespondRadiusMin = _respondRadiusMinItem.Value;
                if (EntryPoint.Config.RespondRadiusMin > EntryPoint.Config.RespondRadiusMax)
                {
                    EntryPoint.Config.RespondRadiusMax = EntryPoint.Config.RespondRadiusMin;
                    _respondRadiusMaxItem.Value = EntryPoint.Config.RespondRadiusMax;
                }
                // RespondRadius always mirrors the max end, whichever end was edited.
                EntryPoint.Config.RespondRadius = EntryPoint.Config.RespondRadiusMax;
            }
            else if (item == _respondRadiusMaxItem)
            {
                EntryPoint.Config.RespondRadiusMax = _respondRadiusMaxItem.Value;
                if (EntryPoint.Config.RespondRadiusMax < EntryPoint.Config.RespondRadiusMin)
                {
                    EntryPoint.Config.RespondRadiusMin = EntryPoint.Config.RespondRadiusMax;
                    _respondRadiusMinItem.Value = EntryPoint.Config.RespondRadiusMin;
                }
                EntryPoint.Config.RespondRadius = EntryPoint.Config.RespondRadiusMax;
            }
            else if (item == _maxUnitsItem)
            {
                // Lowering the cap can shrink tier unit ranges. After normalizing, all items are
                // re-synced so the tier scrollers show the clamped values.
                EntryPoint.Config.MaxActiveResponders = _maxUnitsItem.Value;
                NormalizeAutoUnitRanges();
                RefreshMenuValues();
            }
            else if (item == _manualDelayItem)
                EntryPoint.Config.ManualDelayBetweenUnitsMs = _manualDelayItem.Value;
            else
                return;

            MarkDirty();
        }

        /// <summary>
        /// Shared by the Auto Backup, Pursuit Escalation and Staged Response menus. Items that do
        /// not match leave through the else branch without marking the data dirty.
        /// </summary>
        private void AutoGeneralMenu_OnCheckboxChange(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool isChecked)
        {
            if (_suppressEvents)
                return;

            if (checkboxItem == _autoBackupItem)
                EntryPoint.Config.AutoBackupEnabled = isChecked;
            else if (checkboxItem == _showNotificationsItem)
                EntryPoint.Config.ShowNotifications = isChecked;
            else if (checkboxItem == _autoPatrolItem)
                EntryPoint.Config.AutoAllowPatrol = isChecked;
            else if (checkboxItem == _autoSwatItem)
                EntryPoint.Config.AutoAllowSwat = isChecked;
            else if (checkboxItem == _pursuitEscalationEnabledItem)
                EntryPoint.Config.PursuitEscalationEnabled = isChecked;
            else if (checkboxItem == _ambientPursuitBackupItem)
                EntryPoint.Config.AmbientPursuitBackupEnabled = isChecked;
            else if (checkboxItem == _promptAmbientPursuitBackupItem)
                EntryPoint.Config.PromptForAmbientPursuitBackup = isChecked;
            else if (checkboxItem == _automaticPursuitUpdatesItem)
                EntryPoint.Config.AutomaticPursuitUpdatesEnabled = isChecked;
            else if (checkboxItem == _backupMimicLightsItem)
                EntryPoint.Config.BackupMimicLightsEnabled = isChecked;
            else if (checkboxItem == _aiSirenCycleItem)
                EntryPoint.Config.AISirenCycleEnabled = isChecked;
            else if (checkboxItem == _stagedResponseEnabledItem)
                EntryPoint.Config.StagedResponseEnabled = isChecked;
            else if (checkboxItem == _showStagingBlipsItem)
                EntryPoint.Config.ShowStagingBlips = isChecked;
            else if (checkboxItem == _stagePatrolSwatItem)
                EntryPoint.Config.StagePatrolAndSwatUntilPlayerNear = isChecked;
            else if (checkboxItem == _stageEmsArmedItem)
                EntryPoint.Config.StageEmsForArmedCalls = isChecked;
            else if (checkboxItem == _stageFireCallsItem)
                EntryPoint.Config.StageFireForFireCalls = isChecked;
            else if (checkboxItem == _stageFacilitiesItem)
                EntryPoint.Config.StageEmsFireAtNearestFacility = isChecked;
            else if (checkboxItem == _useStagedSpawnPositionsItem)
                EntryPoint.Config.UseStagedSpawnPositions = isChecked;
            else
                return;

            // Reached only when a checkbox matched.
            MarkDirty();
        }

        /// <summary>
        /// Shared by the same three menus. Min/max pairs are kept ordered the same way as the
        /// response distances. Example: escalation min 120 and max 90 raises max to 120.
        /// </summary>
        private void AutoGeneralMenu_OnScrollerChange(UIMenu sender, UIMenuScrollerItem item, int oldIndex, int newIndex)
        {
            if (_suppressEvents)
                return;

            if (item == _triggerMinItem)
            {
                EntryPoint.Config.AutoTriggerDistanceMin = _triggerMinItem.Value;
                if (EntryPoint.Config.AutoTriggerDistanceMin > EntryPoint.Config.AutoTriggerDistanceMax)
                {
                    EntryPoint.Config.AutoTriggerDistanceMax = EntryPoint.Config.AutoTriggerDistanceMin;
                    _triggerMaxItem.Value = EntryPoint.Config.AutoTriggerDistanceMax;
                }
            }
            else if (item == _triggerMaxItem)
            {
                EntryPoint.Config.AutoTriggerDistanceMax = _triggerMaxItem.Value;
                if (EntryPoint.Config.AutoTriggerDistanceMax < EntryPoint.Config.AutoTriggerDistanceMin)
                {
                    EntryPoint.Config.AutoTriggerDistanceMin = EntryPoint.Config.AutoTriggerDistanceMax;
                    _triggerMinItem.Value = EntryPoint.Config.AutoTriggerDistanceMin;
                }
            }
            else if (item == _pursuitEscalationMinItem)
            {
                EntryPoint.Config.PursuitEscalationMinSeconds = _pursuitEscalationMinItem.Value;
                if (EntryPoint.Config.PursuitEscalationMinSeconds > EntryPoint.Config.PursuitEscalationMaxSeconds)
                {
                    EntryPoint.Config.PursuitEscalationMaxSeconds = EntryPoint.Config.PursuitEscalationMinSeconds;
                    _pursuitEscalationMaxItem.Value = EntryPoint.Config.PursuitEscalationMaxSeconds;
                }
            }
            else if (item == _pursuitEscalationMaxItem)
            {
                EntryPoint.Config.PursuitEscalationMaxSeconds = _pursuitEscalationMaxItem.Value;
                if (EntryPoint.Config.PursuitEscalationMaxSeconds < EntryPoint.Config.PursuitEscalationMinSeconds)
                {
                    EntryPoint.Config.PursuitEscalationMinSeconds = EntryPoint.Config.PursuitEscalationMaxSeconds;
                    _pursuitEscalationMinItem.Value = EntryPoint.Config.PursuitEscalationMinSeconds;
                }
            }
            else if (item == _pursuitMaxEscalationsItem)
                EntryPoint.Config.PursuitMaxEscalations = _pursuitMaxEscalationsItem.Value;
            else if (item == _generalPatrolStatePercentItem)
                EntryPoint.Config.GeneralPatrolStatePercent = _generalPatrolStatePercentItem.Value;
            else if (item == _pursuitPatrolStatePercentItem)
                EntryPoint.Config.PursuitPatrolStatePercent = _pursuitPatrolStatePercentItem.Value;
            else if (item == _globalResponderScanRadiusItem)
            {
                EntryPoint.Config.GlobalResponderBehaviorScanRadius = _globalResponderScanRadiusItem.Value;
            }
            else if (item == _stagingBlipRadiusItem)
                EntryPoint.Config.StagingBlipRadius = _stagingBlipRadiusItem.Value;
            else if (item == _stagingIgnoreRadiusItem)
                EntryPoint.Config.StagingNearbyFacilityIgnoreRadius = _stagingIgnoreRadiusItem.Value;
            else if (item == _stagingHoldSecondsItem)
                EntryPoint.Config.StagingMinimumHoldSeconds = _stagingHoldSecondsItem.Value;
            else if (item == _stagingSafetyReleaseDistanceItem)
                EntryPoint.Config.StagingSafetyReleaseDistance = _stagingSafetyReleaseDistanceItem.Value;
            else if (item == _autoDelayItem)
                EntryPoint.Config.AutoDelayBetweenUnitsMs = _autoDelayItem.Value;
            else
                return;

            // Reached only for a matched scroller. Unmatched scrollers leave through the else
            // branch above.
            MarkDirty();
        }

        /// <summary>
        /// Keeps each tier's min &lt;= max from the side being edited, then clamps all tiers to Max
        /// Active Units and reloads the scrollers. MarkDirty is reached only for the eight unit
        /// scrollers.
        /// </summary>
        private void PriorityMenu_OnScrollerChange(UIMenu sender, UIMenuScrollerItem item, int oldIndex, int newIndex)
        {
            if (_suppressEvents)
                return;

            // Example: Low min 2 and max 3; scrolling min to 5 raises max to 5 before the cap is
            // applied below.
            if (item == _noPriorityMinUnitsItem)
            {
                EntryPoint.Config.NoPriorityMinUnits = _noPriorityMinUnitsItem.Value;
                if (EntryPoint.Config.NoPriorityMinUnits > EntryPoint.Config.NoPriorityMaxUnits)
                {
                    EntryPoint.Config.NoPriorityMaxUnits = EntryPoint.Config.NoPriorityMinUnits;
                    _noPriorityMaxUnitsItem.Value = EntryPoint.Config.NoPriorityMaxUnits;
                }
            }
            else if (item == _noPriorityMaxUnitsItem)
            {
                EntryPoint.Config.NoPriorityMaxUnits = _noPriorityMaxUnitsItem.Value;
                if (EntryPoint.Config.NoPriorityMaxUnits < EntryPoint.Config.NoPriorityMinUnits)
                {
                    EntryPoint.Config.NoPriorityMinUnits = EntryPoint.Config.NoPriorityMaxUnits;
                    _noPriorityMinUnitsItem.Value = EntryPoint.Config.NoPriorityMinUnits;
                }
            }
            else if (item == _lowMinUnitsItem)
            {
                EntryPoint.Config.LowMinUnits = _lowMinUnitsItem.Value;
                if (EntryPoint.Config.LowMinUnits > EntryPoint.Config.LowMaxUnits)
                {
                    EntryPoint.Config.LowMaxUnits = EntryPoint.Config.LowMinUnits;
                    _lowMaxUnitsItem.Value = EntryPoint.Config.LowMaxUnits;
                }
            }
            else if (item == _lowMaxUnitsItem)
            {
                EntryPoint.Config.LowMaxUnits = _lowMaxUnitsItem.Value;
                if (EntryPoint.Config.LowMaxUnits < EntryPoint.Config.LowMinUnits)
                {
                    EntryPoint.Config.LowMinUnits = EntryPoint.Config.LowMaxUnits;
                    _lowMinUnitsItem.Value = EntryPoint.Config.LowMinUnits;
                }
            }
            else if (item == _midMinUnitsItem)
            {
                EntryPoint.Config.MediumMinUnits = _midMinUnitsItem.Value;
                if (EntryPoint.Config.MediumMinUnits > EntryPoint.Config.MediumMaxUnits)
                {
                    EntryPoint.Config.MediumMaxUnits = EntryPoint.Config.MediumMinUnits;
                    _midMaxUnitsItem.Value = EntryPoint.Config.MediumMaxUnits;
                }
            }
            else if (item == _midMaxUnitsItem)
            {
                EntryPoint.Config.MediumMaxUnits = _midMaxUnitsItem.Value;
                if (EntryPoint.Config.MediumMaxUnits < EntryPoint.Config.MediumMinUnits)
                {
                    EntryPoint.Config.MediumMinUnits = EntryPoint.Config.MediumMaxUnits;
                    _midMinUnitsItem.Value = EntryPoint.Config.MediumMinUnits;
                }
            }
            else if (item == _highMinUnitsItem)
            {
                EntryPoint.Config.HighMinUnits = _highMinUnitsItem.Value;
                if (EntryPoint.Config.HighMinUnits > EntryPoint.Config.HighMaxUnits)
                {
                    EntryPoint.Config.HighMaxUnits = EntryPoint.Config.HighMinUnits;
                    _highMaxUnitsItem.Value = EntryPoint.Config.HighMaxUnits;
                }
            }
            else if (item == _highMaxUnitsItem)
            {
                EntryPoint.Config.HighMaxUnits = _highMaxUnitsItem.Value;
                if (EntryPoint.Config.HighMaxUnits < EntryPoint.Config.HighMinUnits)
                {
                    EntryPoint.Config.HighMinUnits = EntryPoint.Config.HighMaxUnits;
                    _highMinUnitsItem.Value = EntryPoint.Config.HighMinUnits;
                }
            }
            else
                return;

            // Normalizing after the pair fix means a value above Max Active Units is pulled back
            // down. Example: with a cap of 4, a High max of 6 becomes 4.
            NormalizeAutoUnitRanges();
            RefreshMenuValues();
            MarkDirty();
        }

        /// <summary>
        /// Enter on a numeric item opens keyboard entry. The true/false result is not needed here
        /// because these menus have nothing else to select.
        /// </summary>
        private void NumericMenu_OnItemSelect(UIMenu sender, UIMenuItem selectedItem, int index)
        {
            TryHandleNumericDirectEdit(selectedItem);
        }

        /// <summary>
        /// Returns true when the item is one of the numeric items, even if the player cancels.
        /// PriorityMenu_OnItemSelect relies on a false result to try the add-phrase items. Each
        /// lambda repeats the ordering rules of the matching scroller handler.
        /// </summary>
        private bool TryHandleNumericDirectEdit(UIMenuItem selectedItem)
        {
            if (selectedItem == null)
                return false;

            // The range passed here matches the scroller's own bounds, so a typed value can always
            // be shown by the item.
            if (selectedItem == _respondRadiusMinItem)
                return PromptAndApplyNumericValue(_respondRadiusMinItem, "Callout Response Distance Min", 50, 1250, value =>
                {
                    EntryPoint.Config.RespondRadiusMin = value;
                    if (EntryPoint.Config.RespondRadiusMin > EntryPoint.Config.RespondRadiusMax)
                    {
                        EntryPoint.Config.RespondRadiusMax = EntryPoint.Config.RespondRadiusMin;
                        _respondRadiusMaxItem.Value = EntryPoint.Config.RespondRadiusMax;
                    }
                    EntryPoint.Config.RespondRadius = EntryPoint.Config.RespondRadiusMax;
                });
            if (selectedItem == _respondRadiusMaxItem)
                return PromptAndApplyNumericValue(_respondRadiusMaxItem, "Callout Response Distance Max", 50, 1250, value =>
                {
                    EntryPoint.Config.RespondRadiusMax = value;
                    if (EntryPoint.Config.RespondRadiusMax < EntryPoint.Config.RespondRadiusMin)
                    {
                        EntryPoint.Config.RespondRadiusMin = EntryPoint.Config.RespondRadiusMax;
                        _respondRadiusMinItem.Value = EntryPoint.Config.RespondRadiusMin;
                    }
                    EntryPoint.Config.RespondRadius = EntryPoint.Config.RespondRadiusMax;
                });
            // Applying a new cap re-clamps every tier, just as the scroller path does.
            if (selectedItem == _maxUnitsItem)
                return PromptAndApplyNumericValue(_maxUnitsItem, "Max Active Units", 1, 24, value =>
                {
                    EntryPoint.Config.MaxActiveResponders = value;
                    NormalizeAutoUnitRanges();
                    RefreshMenuValues();
                });
            if (selectedItem == _manualDelayItem)
                return PromptAndApplyNumericValue(_manualDelayItem, "Manual Unit Delay", 0, 5000, value =>
                {
                    EntryPoint.Config.ManualDelayBetweenUnitsMs = value;
                });
            if (selectedItem == _autoDelayItem)
                return PromptAndApplyNumericValue(_autoDelayItem, "Auto Unit Delay", 250, 10000, value =>
                {
                    EntryPoint.Config.AutoDelayBetweenUnitsMs = value;
                });
            if (selectedItem == _pursuitEscalationMinItem)
                return PromptAndApplyNumericValue(_pursuitEscalationMinItem, "Escalation Min Seconds", 30, 600, value =>
                {
                    EntryPoint.Config.PursuitEscalationMinSeconds = value;
                    if (EntryPoint.Config.PursuitEscalationMinSeconds > EntryPoint.Config.PursuitEscalationMaxSeconds)
                    {
                        EntryPoint.Config.PursuitEscalationMaxSeconds = EntryPoint.Config.PursuitEscalationMinSeconds;
                        _pursuitEscalationMaxItem.Value = EntryPoint.Config.PursuitEscalationMaxSeconds;
                    }
                });
            if (selectedItem == _pursuitEscalationMaxItem)
                return PromptAndApplyNumericValue(_pursuitEscalationMaxItem, "Escalation Max Seconds", 30, 900, value =>
                {
                    EntryPoint.Config.PursuitEscalationMaxSeconds = value;
                    if (EntryPoint.Config.PursuitEscalationMaxSeconds < EntryPoint.Config.PursuitEscalationMinSeconds)
                    {
                        EntryPoint.Config.PursuitEscalationMinSeconds = EntryPoint.Config.PursuitEscalationMaxSeconds;
                        _pursuitEscalationMinItem.Value = EntryPoint.Config.PursuitEscalationMinSeconds;
                    }
                });
            if (selectedItem == _pursuitMaxEscalationsItem)
                return PromptAndApplyNumericValue(_pursuitMaxEscalationsItem, "Max Escalations", 0, 24, value =>
                {
                    EntryPoint.Config.PursuitMaxEscalations = value;
                });
            if (selectedItem == _generalPatrolStatePercentItem)
                return PromptAndApplyNumericValue(_generalPatrolStatePercentItem, "General Patrol State %", 0, 100, value =>
                {
                    EntryPoint.Config.GeneralPatrolStatePercent = value;
                });
            if (selectedItem == _pursuitPatrolStatePercentItem)
                return PromptAndApplyNumericValue(_pursuitPatrolStatePercentItem, "Pursuit Patrol State %", 0, 100, value =>
                {
                    EntryPoint.Config.PursuitPatrolStatePercent = value;
                });
            if (selectedItem == _globalResponderScanRadiusItem)
                return PromptAndApplyNumericValue(_globalResponderScanRadiusItem, "Global Responder Radius", 75, 1000, value =>
                {
                    EntryPoint.Config.GlobalResponderBehaviorScanRadius = value;
                });
            if (selectedItem == _stagingBlipRadiusItem)
                return PromptAndApplyNumericValue(_stagingBlipRadiusItem, "Staging Blip Radius", 10, 150, value =>
                {
                    EntryPoint.Config.StagingBlipRadius = value;
                });
            if (selectedItem == _stagingHoldSecondsItem)
                return PromptAndApplyNumericValue(_stagingHoldSecondsItem, "Minimum Service Hold Seconds", 0, 600, value =>
                {
                    EntryPoint.Config.StagingMinimumHoldSeconds = value;
                });
            if (selectedItem == _stagingSafetyReleaseDistanceItem)
                return PromptAndApplyNumericValue(_stagingSafetyReleaseDistanceItem, "Safety Release Distance", 25, 500, value =>
                {
                    EntryPoint.Config.StagingSafetyReleaseDistance = value;
                });
            // Tier unit entries only set one field. Ordering and the cap are left to
            // NormalizeAutoUnitRanges, which raises max to min instead of lowering min. Example:
            // min 5 and a typed max of 2 ends with max 5.
            if (selectedItem == _noPriorityMinUnitsItem)
                return PromptAndApplyPriorityNumeric(_noPriorityMinUnitsItem, "No Priority Min Units", 0, 24, value =>
                {
                    EntryPoint.Config.NoPriorityMinUnits = value;
                });
            if (selectedItem == _noPriorityMaxUnitsItem)
                return PromptAndApplyPriorityNumeric(_noPriorityMaxUnitsItem, "No Priority Max Units", 0, 24, value =>
                {
                    EntryPoint.Config.NoPriorityMaxUnits = value;
                });
            if (selectedItem == _lowMinUnitsItem)
                return PromptAndApplyPriorityNumeric(_lowMinUnitsItem, "Low Priority Min Units", 0, 24, value =>
                {
                    EntryPoint.Config.LowMinUnits = value;
                });
            if (selectedItem == _lowMaxUnitsItem)
                return PromptAndApplyPriorityNumeric(_lowMaxUnitsItem, "Low Priority Max Units", 0, 24, value =>
                {
                    EntryPoint.Config.LowMaxUnits = value;
                });
            if (selectedItem == _midMinUnitsItem)
                return PromptAndApplyPriorityNumeric(_midMinUnitsItem, "Medium Priority Min Units", 0, 24, value =>
                {
                    EntryPoint.Config.MediumMinUnits = value;
                });
            if (selectedItem == _midMaxUnitsItem)
                return PromptAndApplyPriorityNumeric(_midMaxUnitsItem, "Medium Priority Max Units", 0, 24, value =>
                {
                    EntryPoint.Config.MediumMaxUnits = value;
                });
            if (selectedItem == _highMinUnitsItem)
                return PromptAndApplyPriorityNumeric(_highMinUnitsItem, "High Priority Min Units", 0, 24, value =>
                {
                    EntryPoint.Config.HighMinUnits = value;
                });
            if (selectedItem == _highMaxUnitsItem)
                return PromptAndApplyPriorityNumeric(_highMaxUnitsItem, "High Priority Max Units", 0, 24, value =>
                {
                    EntryPoint.Config.HighMaxUnits = value;
                });

            // Not a numeric item, so the caller may handle the selection another way.
            return false;
        }

        /// <summary>
        /// Wraps the setter so every tier edit also re-clamps all tiers and re-syncs the scrollers.
        /// </summary>
        private bool PromptAndApplyPriorityNumeric(UIMenuNumericScrollerItem<int> item, string label, int min, int max, Action<int> apply)
        {
            return PromptAndApplyNumericValue(item, label, min, max, value =>
            {
                apply(value);
                NormalizeAutoUnitRanges();
                RefreshMenuValues();
            });
        }

        /// <summary>
        /// Hides every menu and blocks the calling fiber in a prompt loop. Blank input or a
        /// cancelled keyboard ends with a notice. Bad text or an out-of-range number shows a notice
        /// and prompts again. A valid value is written to the item, applied, and marked dirty.
        /// </summary>
        private bool PromptAndApplyNumericValue(UIMenuNumericScrollerItem<int> item, string label, int min, int max, Action<int> apply)
        {
            if (item == null || apply == null)
                return false;

            // Menus are hidden so the on-screen keyboard is not drawn under an open menu.
            Hide();
            try
            {
                while (true)
                {
                    // Input is limited to 8 characters, which is enough for the largest range of
                    // 10000 and a sign.
                    string input = PromptForKeyboardInput("Callout Response", "Enter " + label + " (" + min + "-" + max + ").", 8);

                    // PromptForKeyboardInput returns null on cancel or error, so both of those
                    // land here as a cancellation.
                    if (string.IsNullOrWhiteSpace(input))
                    {
                        RestoreMenuAfterNumericEdit();
                        EntryPoint.Notify("Number entry cancelled.");
                        return true;
                    }

                    int newValue;
                    // Surrounding spaces are ignored. Anything else that is not a whole number,
                    // such as "12.5", loops back to the prompt.
                    if (!int.TryParse(input.Trim(), out newValue))
                    {
                        EntryPoint.Notify("Invalid number. Enter a whole number between " + min + " and " + max + ".");
                        continue;
                    }

                    // Example: for Staging Blip Radius (10-150), entering 200 shows the range
                    // notice and prompts again.
                    if (newValue < min || newValue > max)
                    {
                        EntryPoint.Notify("Value must be between " + min + " and " + max + ".");
                        continue;
                    }

                    // The item is set before apply runs, because apply may call RefreshMenuValues,
                    // which reads Config rather than the item.
                    item.Value = newValue;
                    apply(newValue);
                    MarkDirty();
                    RestoreMenuAfterNumericEdit();
                    EntryPoint.Notify(label + " set to " + newValue + ".");
                    return true;
                }
            }
            finally
            {
                // Runs on every exit, including an exception from the prompt or from apply, so the
                // root menu is shown again in every case.
                RestoreMenuAfterNumericEdit();
            }
        }

        /// <summary>
        /// Always returns to the root menu, not to the submenu the edit started from.
        /// </summary>
        private void RestoreMenuAfterNumericEdit()
        {
            RefreshMenuValues();
            RefreshStatusItems();
            _rootMenu.Visible = true;
        }

        /// <summary>
        /// Numeric entry is tried first; only a false result lets the add-phrase items run.
        /// </summary>
        private void PriorityMenu_OnItemSelect(UIMenu sender, UIMenuItem selectedItem, int index)
        {
            if (TryHandleNumericDirectEdit(selectedItem))
            {
                return;
            }
            else if (selectedItem == _noPriorityAddPhraseItem)
                AddPhraseForTier(PriorityTier.NoPriority);
            else if (selectedItem == _lowPriorityAddPhraseItem)
                AddPhraseForTier(PriorityTier.Low);
            else if (selectedItem == _mediumPriorityAddPhraseItem)
                AddPhraseForTier(PriorityTier.Medium);
            else if (selectedItem == _highPriorityAddPhraseItem)
                AddPhraseForTier(PriorityTier.High);
        }

        /// <summary>
        /// Hides the menus, reads a phrase of up to 64 characters, and restores the tier's own
        /// menu. The phrase is checked only after that. Trimmed, blank or case-insensitive
        /// duplicate input is rejected; anything else is added to the in-memory list only.
        /// </summary>
        private void AddPhraseForTier(PriorityTier tier)
        {
            Hide();
            string input = null;
            // The finally block restores the tier menu even if reading input throws, so the player
            // is never left with no menu.
            try
            {
                input = PromptForKeyboardInput("Callout Response", "Type a new XML phrase and press Enter to confirm.", 64);
            }
            finally
            {
                RestorePhraseMenuForTier(tier);
            }

            // A cancelled prompt gives null, which becomes an empty string here and is reported as
            // cancelled.
            string phrase = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(phrase))
            {
                EntryPoint.Notify("Phrase entry cancelled.");
                return;
            }

            List<string> phrases = GetEditablePhrases(tier);
            // Example: with "Shots Fired" present, typing "shots fired" is rejected as a
            // duplicate.
            if (phrases.Any(existing => string.Equals(existing, phrase, StringComparison.OrdinalIgnoreCase)))
            {
                EntryPoint.Notify("That phrase already exists in the selected XML section.");
                return;
            }

            // GetEditablePhrases returns the list stored in the dictionary, so this add is what
            // SaveData later writes.
            phrases.Add(phrase);
            RefreshPhraseSummaryItems();
            MarkDirty();

            EntryPoint.Notify(tier + " XML phrase added in memory: " + phrase + ". Save to Data to write it to disk.");
        }

        /// <summary>
        /// Writes the four unit and lifecycle toggles to Config and marks dirty only when one of
        /// them matched.
        /// </summary>
        private void UnitsMenu_OnCheckboxChange(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool isChecked)
        {
            if (_suppressEvents)
                return;

            if (checkboxItem == _showVehicleBlipsItem)
                EntryPoint.Config.ShowVehicleBlips = isChecked;
            else if (checkboxItem == _showOfficerBlipsItem)
                EntryPoint.Config.ShowOfficerBlips = isChecked;
            else if (checkboxItem == _readOutUnitsItem)
                EntryPoint.Config.ReadOutUnits = isChecked;
            else if (checkboxItem == _autoDismissItem)
                EntryPoint.Config.AutoDismissUnitsOnCalloutEnd = isChecked;
            else
                return;

            MarkDirty();
        }

        /// <summary>
        /// Writes only the live-reload toggle; any other checkbox returns without marking dirty.
        /// </summary>
        private void IntegrationMenu_OnCheckboxChange(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool isChecked)
        {
            if (_suppressEvents)
                return;

            if (checkboxItem == _liveReloadEnabledItem)
                EntryPoint.Config.LiveReloadEnabled = isChecked;
            else
                return;

            MarkDirty();
        }

        /// <summary>
        /// Only the live-reload interval scroller is handled; MarkDirty is called inside the branch
        /// rather than after an else.
        /// </summary>
        private void IntegrationMenu_OnScrollerChange(UIMenu sender, UIMenuScrollerItem item, int oldIndex, int newIndex)
        {
            if (_suppressEvents)
                return;

            if (item == _liveReloadIntervalItem)
            {
                EntryPoint.Config.LiveReloadCheckIntervalMs = _liveReloadIntervalItem.Value;
                MarkDirty();
            }
        }

        /// <summary>
        /// Handles the General toggles. Show Notifications also appears in the Auto Backup handler,
        /// so both menus write the same field.
        /// </summary>
        private void GeneralMenu_OnCheckboxChange(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool isChecked)
        {
            if (_suppressEvents)
                return;

            if (checkboxItem == _showNotificationsItem)
                EntryPoint.Config.ShowNotifications = isChecked;
            else if (checkboxItem == _readOutUnitsItem)
                EntryPoint.Config.ReadOutUnits = isChecked;
            else if (checkboxItem == _showVehicleBlipsItem)
                EntryPoint.Config.ShowVehicleBlips = isChecked;
            else if (checkboxItem == _showOfficerBlipsItem)
                EntryPoint.Config.ShowOfficerBlips = isChecked;
            else if (checkboxItem == _autoDismissItem)
                EntryPoint.Config.AutoDismissUnitsOnCalloutEnd = isChecked;
            else if (checkboxItem == _liveReloadEnabledItem)
                EntryPoint.Config.LiveReloadEnabled = isChecked;
            else if (checkboxItem == _dispatchDebugItem)
                EntryPoint.Config.DispatchDebug = isChecked;
            else
                return;

            MarkDirty();
        }

        /// <summary>
        /// Clamps each tier's min into 0..cap, then its max into min..cap, so min &lt;= max &lt;=
        /// cap holds after every call. Example: a cap of 4 with High at 6/8 gives 4/4; with Low at
        /// 1/9 it gives 1/4.
        /// </summary>
        private void NormalizeAutoUnitRanges()
        {
            int max = EntryPoint.Config.MaxActiveResponders;

            // The min is clamped first because its result is the lower bound for the max on the
            // next line.
            EntryPoint.Config.NoPriorityMinUnits = Clamp(EntryPoint.Config.NoPriorityMinUnits, 0, max);
            EntryPoint.Config.NoPriorityMaxUnits = Clamp(EntryPoint.Config.NoPriorityMaxUnits, EntryPoint.Config.NoPriorityMinUnits, max);

            EntryPoint.Config.LowMinUnits = Clamp(EntryPoint.Config.LowMinUnits, 0, max);
            EntryPoint.Config.LowMaxUnits = Clamp(EntryPoint.Config.LowMaxUnits, EntryPoint.Config.LowMinUnits, max);

            EntryPoint.Config.MediumMinUnits = Clamp(EntryPoint.Config.MediumMinUnits, 0, max);
            EntryPoint.Config.MediumMaxUnits = Clamp(EntryPoint.Config.MediumMaxUnits, EntryPoint.Config.MediumMinUnits, max);

            EntryPoint.Config.HighMinUnits = Clamp(EntryPoint.Config.HighMinUnits, 0, max);
            EntryPoint.Config.HighMaxUnits = Clamp(EntryPoint.Config.HighMaxUnits, EntryPoint.Config.HighMinUnits, max);
        }

        /// <summary>
        /// The lower bound is checked first, so if min were above max the result would be min.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Replaces the whole in-memory copy, dropping any unsaved phrase additions.
        /// </summary>
        private void ReloadEditedPriorityPhrasesFromDisk()
        {
            _editedPriorityPhrases = PriorityPhraseLoader.LoadEditable();
            RefreshPhraseSummaryItems();
        }

        /// <summary>
        /// Loads lazily if the copy is missing. A tier with no list or a null list gets a new empty
        /// list stored in the dictionary, so additions to it are kept and saved.
        /// </summary>
        private List<string> GetEditablePhrases(PriorityTier tier)
        {
            if (_editedPriorityPhrases == null)
                _editedPriorityPhrases = PriorityPhraseLoader.LoadEditable();

            List<string> phrases;
            if (!_editedPriorityPhrases.TryGetValue(tier, out phrases) || phrases == null)
            {
                phrases = new List<string>();
                _editedPriorityPhrases[tier] = phrases;
            }

            return phrases;
        }

        /// <summary>
        /// Each tier's count appears twice: on its summary item inside the tier menu and on its
        /// category item in Auto Backup.
        /// </summary>
        private void RefreshPhraseSummaryItems()
        {
            UpdatePhraseItem(_noPriorityPhrasesItem, PriorityTier.NoPriority, "No Priority XML Section");
            UpdatePhraseItem(_lowPriorityPhrasesItem, PriorityTier.Low, "Low Priority XML Section");
            UpdatePhraseItem(_mediumPriorityPhrasesItem, PriorityTier.Medium, "Medium Priority XML Section");
            UpdatePhraseItem(_highPriorityPhrasesItem, PriorityTier.High, "High Priority XML Section");

            _noPriorityCategoryItem.RightLabel = GetEditablePhrases(PriorityTier.NoPriority).Count.ToString();
            _lowPriorityCategoryItem.RightLabel = GetEditablePhrases(PriorityTier.Low).Count.ToString();
            _mediumPriorityCategoryItem.RightLabel = GetEditablePhrases(PriorityTier.Medium).Count.ToString();
            _highPriorityCategoryItem.RightLabel = GetEditablePhrases(PriorityTier.High).Count.ToString();
        }

        /// <summary>
        /// Example: phrases "Robbery" and "Assault" give RightLabel "2" and the description "Low
        /// Priority XML Section: Robbery, Assault".
        /// </summary>
        private void UpdatePhraseItem(UIMenuItem item, PriorityTier tier, string sectionLabel)
        {
            List<string> phrases = GetEditablePhrases(tier);
            item.RightLabel = phrases.Count.ToString();
            item.Description = sectionLabel + ": " + (phrases.Count > 0 ? string.Join(", ", phrases) : "No phrases configured.");
        }

        /// <summary>
        /// Pushes every Config value into its item. Events are suppressed so these assignments do
        /// not run the change handlers. Phrase summaries are refreshed after the flag is cleared,
        /// since they do not raise change events.
        /// </summary>
        private void RefreshMenuValues()
        {
            _suppressEvents = true;
            try
            {
                // The same index mapping as PreferredProviderItem_OnListChanged, read in reverse.
                _preferredProviderItem.Index = (int)EntryPoint.Config.PreferredProvider;
                _respondRadiusMinItem.Value = EntryPoint.Config.RespondRadiusMin;
                _respondRadiusMaxItem.Value = EntryPoint.Config.RespondRadiusMax;
                _maxUnitsItem.Value = EntryPoint.Config.MaxActiveResponders;
                _manualDelayItem.Value = EntryPoint.Config.ManualDelayBetweenUnitsMs;
                _autoBackupItem.Checked = EntryPoint.Config.AutoBackupEnabled;
                _showNotificationsItem.Checked = EntryPoint.Config.ShowNotifications;
                _autoPatrolItem.Checked = EntryPoint.Config.AutoAllowPatrol;
                _autoSwatItem.Checked = EntryPoint.Config.AutoAllowSwat;
                _pursuitEscalationEnabledItem.Checked = EntryPoint.Config.PursuitEscalationEnabled;
                _ambientPursuitBackupItem.Checked = EntryPoint.Config.AmbientPursuitBackupEnabled;
                _promptAmbientPursuitBackupItem.Checked = EntryPoint.Config.PromptForAmbientPursuitBackup;
                _automaticPursuitUpdatesItem.Checked = EntryPoint.Config.AutomaticPursuitUpdatesEnabled;
                _backupMimicLightsItem.Checked = EntryPoint.Config.BackupMimicLightsEnabled;
                _aiSirenCycleItem.Checked = EntryPoint.Config.AISirenCycleEnabled;
                _generalPatrolStatePercentItem.Value = EntryPoint.Config.GeneralPatrolStatePercent;
                _pursuitPatrolStatePercentItem.Value = EntryPoint.Config.PursuitPatrolStatePercent;
                _globalResponderScanRadiusItem.Value = EntryPoint.Config.GlobalResponderBehaviorScanRadius;
                _stagedResponseEnabledItem.Checked = EntryPoint.Config.StagedResponseEnabled;
                _showStagingBlipsItem.Checked = EntryPoint.Config.ShowStagingBlips;
                _stagePatrolSwatItem.Checked = EntryPoint.Config.StagePatrolAndSwatUntilPlayerNear;
                _stageEmsArmedItem.Checked = EntryPoint.Config.StageEmsForArmedCalls;
                _stageFireCallsItem.Checked = EntryPoint.Config.StageFireForFireCalls;
                _stageFacilitiesItem.Checked = EntryPoint.Config.StageEmsFireAtNearestFacility;
                // SafetyRelease shows as index 1 and every other mode as index 0, matching the
                // list order "Prompt Release", "Safety Release".
                _stagingReleaseModeItem.Index = EntryPoint.Config.StagingReleaseMode == StagingReleaseMode.SafetyRelease ? 1 : 0;
                _useStagedSpawnPositionsItem.Checked = EntryPoint.Config.UseStagedSpawnPositions;
                _stagingBlipRadiusItem.Value = EntryPoint.Config.StagingBlipRadius;
                _stagingIgnoreRadiusItem.Value = EntryPoint.Config.StagingNearbyFacilityIgnoreRadius;
                _stagingHoldSecondsItem.Value = EntryPoint.Config.StagingMinimumHoldSeconds;
                _stagingSafetyReleaseDistanceItem.Value = EntryPoint.Config.StagingSafetyReleaseDistance;
                _pursuitEscalationMinItem.Value = EntryPoint.Config.PursuitEscalationMinSeconds;
                _pursuitEscalationMaxItem.Value = EntryPoint.Config.PursuitEscalationMaxSeconds;
                _pursuitMaxEscalationsItem.Value = EntryPoint.Config.PursuitMaxEscalations;
                _triggerMinItem.Value = EntryPoint.Config.AutoTriggerDistanceMin;
                _triggerMaxItem.Value = EntryPoint.Config.AutoTriggerDistanceMax;
                _autoDelayItem.Value = EntryPoint.Config.AutoDelayBetweenUnitsMs;
                _noPriorityMinUnitsItem.Value = EntryPoint.Config.NoPriorityMinUnits;
                _noPriorityMaxUnitsItem.Value = EntryPoint.Config.NoPriorityMaxUnits;
                _lowMinUnitsItem.Value = EntryPoint.Config.LowMinUnits;
                _lowMaxUnitsItem.Value = EntryPoint.Config.LowMaxUnits;
                _midMinUnitsItem.Value = EntryPoint.Config.MediumMinUnits;
                _midMaxUnitsItem.Value = EntryPoint.Config.MediumMaxUnits;
                _highMinUnitsItem.Value = EntryPoint.Config.HighMinUnits;
                _highMaxUnitsItem.Value = EntryPoint.Config.HighMaxUnits;
                _showVehicleBlipsItem.Checked = EntryPoint.Config.ShowVehicleBlips;
                _showOfficerBlipsItem.Checked = EntryPoint.Config.ShowOfficerBlips;
                _readOutUnitsItem.Checked = EntryPoint.Config.ReadOutUnits;
                _autoDismissItem.Checked = EntryPoint.Config.AutoDismissUnitsOnCalloutEnd;
                _liveReloadEnabledItem.Checked = EntryPoint.Config.LiveReloadEnabled;
                _liveReloadIntervalItem.Value = EntryPoint.Config.LiveReloadCheckIntervalMs;
                _dispatchDebugItem.Checked = EntryPoint.Config.DispatchDebug;
            }
            finally
            {
                _suppressEvents = false;
            }

            // Phrase counts come from the in-memory copy, not from Config.
            RefreshPhraseSummaryItems();
        }

        /// <summary>
        /// Re-syncs the items, then reopens the menu that matches the tier, so the player returns
        /// to where the phrase was added. Any tier not listed falls back to the Auto Backup menu.
        /// </summary>
        private void RestorePhraseMenuForTier(PriorityTier tier)
        {
            RefreshMenuValues();
            RefreshStatusItems();

            UIMenu menuToShow;
            switch (tier)
            {
                case PriorityTier.NoPriority:
                    menuToShow = _noPriorityMenu;
                    break;
                case PriorityTier.Low:
                    menuToShow = _lowPriorityMenu;
                    break;
                case PriorityTier.Medium:
                    menuToShow = _mediumPriorityMenu;
                    break;
                case PriorityTier.High:
                    menuToShow = _highPriorityMenu;
                    break;
                default:
                    menuToShow = _autoMenu;
                    break;
            }

            menuToShow.Visible = true;
        }

        /// <summary>
        /// Opens the game's on-screen keyboard and polls it once per frame, yielding the fiber
        /// between polls, until it finishes. The caller's fiber is blocked the whole time. Returns
        /// the typed text on success, and null on cancel or on any exception, which is logged.
        /// </summary>
        private static string PromptForKeyboardInput(string title, string prompt, int maxLength)
        {
            try
            {
                Rage.Game.DisplayHelp(prompt);
                // maxLength caps how many characters the keyboard accepts; the other text
                // arguments are left empty.
                NativeFunction.Natives.DISPLAY_ONSCREEN_KEYBOARD(0, "FMMC_KEY_TIP8", "", "", "", "", "", maxLength);

                while (true)
                {
                    // The code treats 0 as still editing, 1 as confirmed, and any other status as
                    // ended without input.
                    int status = NativeFunction.Natives.UPDATE_ONSCREEN_KEYBOARD<int>();
                    if (status == 0)
                    {
                        Rage.GameFiber.Yield();
                        continue;
                    }

                    Rage.Game.HideHelp();

                    if (status == 1)
                        return NativeFunction.Natives.GET_ONSCREEN_KEYBOARD_RESULT<string>();

                    return null;
                }
            }
            catch (Exception ex)
            {
                // The help text is hidden here too, so an error does not leave the prompt on
                // screen.
                Rage.Game.HideHelp();
                Logging.PrLog.Error("Phrase input failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds every status label and description from Config, provider state and the unsaved
        /// flag. It is called after each change, so labels stay current while a menu is open.
        /// </summary>
        private void RefreshStatusItems()
        {
            string activeProvider = EntryPoint.ActiveProvider != null ? EntryPoint.ActiveProvider.DisplayName : "None";
            string auto = EntryPoint.Config.AutoBackupEnabled ? "Enabled" : "Off";
            // V and O mark vehicle and officer blips; for example, vehicle blips on and officer
            // blips off gives "V/-".
            string blips = (EntryPoint.Config.ShowVehicleBlips ? "V" : "-") + "/" + (EntryPoint.Config.ShowOfficerBlips ? "O" : "-");
            string reload = EntryPoint.Config.LiveReloadEnabled ? "On" : "Off";
            string debug = EntryPoint.Config.DispatchDebug ? "On" : "Off";
            string unsaved = _hasUnsavedChanges ? " *" : string.Empty;

            // The trailing " *" is the only sign of unsaved changes and clears after Save or
            // Reload.
            _rootMenu.SubtitleText = "Settings" + unsaved;

            _manualHotkeyItem.RightLabel = GetHotkeyLabel(EntryPoint.Config.MenuKey, EntryPoint.Config.MenuModifierKey);
            // The description switches while a capture is running to tell the player to press a
            // key or Escape.
            _manualHotkeyItem.Description = _hotkeyCaptureTarget == HotkeyCaptureTarget.ManualMenu
                ? "Press the next key now. Hold Ctrl, Shift, or Alt if you want a modifier. Press Escape to cancel."
                : "Press Enter to re-bind the manual backup menu hotkey.";

            _activeProviderItem.RightLabel = activeProvider;
            _providerStatusItem.RightLabel = EntryPoint.GetActiveProviderStatus();
            _availableProvidersItem.RightLabel = EntryPoint.AvailableProviderSummary;
            _currentPlanItem.Description = EntryPoint.CurrentPlanSummary;
            _currentPlanItem.RightLabel = auto;

            _keybindsCategoryItem.RightLabel = GetHotkeyLabel(EntryPoint.Config.MenuKey, EntryPoint.Config.MenuModifierKey);
            // Example: min 150 and max 400 gives "150-400m".
            _spawnCategoryItem.RightLabel = EntryPoint.Config.RespondRadiusMin + "-" + EntryPoint.Config.RespondRadiusMax + "m";
            _autoCategoryItem.RightLabel = auto;
            // Shows "Off" when staging is disabled; otherwise it shows the release mode, "Safety"
            // or "Prompt".
            _stagingCategoryItem.RightLabel = EntryPoint.Config.StagedResponseEnabled
                ? (EntryPoint.Config.StagingReleaseMode == StagingReleaseMode.SafetyRelease ? "Safety" : "Prompt")
                : "Off";
            _pursuitEscalationCategoryItem.RightLabel = EntryPoint.Config.PursuitEscalationEnabled
                ? (EntryPoint.Config.AmbientPursuitBackupEnabled ? "On / Ambient" : "On")
                : "Off";
            _unitsCategoryItem.RightLabel = blips;
            _integrationCategoryItem.RightLabel = reload;
            _generalCategoryItem.RightLabel = debug;
        }
    }
}
