/*
 * Loads, validates and saves the plugin's settings in one INI file. Load first makes sure the
 * plugin folder exists and moves any older files across. If no INI exists yet, it writes the
 * defaults and returns them. Otherwise it reads each key, trying the current section first and
 * then older sections or key names, and runs Validate last. Save runs Validate before writing, so
 * the file and the in-memory object end up with the same clamped values. Some values are never
 * read from the file: they are copied from other settings or fixed in code.
 */
using System;
using Rage;
using CalloutResponse.Core.Providers;
using System.Windows.Forms;

namespace CalloutResponse.Core.Configuration
{
    /// <summary>
    /// Each property starts at the default shown, and Load keeps that default for any key missing
    /// from every section it checks.
    /// </summary>
    internal sealed class PrConfig
    {
        public Keys MenuKey { get; set; } = Keys.N;
        public Keys MenuModifierKey { get; set; } = Keys.None;
        public Keys ConfigMenuKey { get; set; } = Keys.None;
        public Keys ConfigMenuModifierKey { get; set; } = Keys.None;

        public ProviderKind PreferredProvider { get; set; } = ProviderKind.Auto;

        // General
        public bool ShowNotifications { get; set; } = true;
        public bool AutoBackupEnabled { get; set; } = true;
        public bool AutoAllowPatrol { get; set; } = true;
        public bool AutoAllowSwat { get; set; } = true;
        public bool ReadOutUnits { get; set; } = true;
        public bool ShowVehicleBlips { get; set; } = true;
        public bool ShowOfficerBlips { get; set; } = true;
        public bool LiveReloadEnabled { get; set; } = true;
        /// <summary>
        /// The file never sets these two values: Load and Validate both force live reload on at a
        /// 1000 ms interval, and Save does not write them.
        /// </summary>
        public int LiveReloadCheckIntervalMs { get; set; } = 1000;

        //Manual response

        public int RespondRadius { get; set; } = 350;
        public int RespondRadiusMin { get; set; } = 250;
        public int RespondRadiusMax { get; set; } = 450;
        public int ManualDelayBetweenUnitsMs { get; set; } = 150;

        //Auto triggers

        public int AutoTriggerDistanceMin { get; set; } = 250;
        /// <summary>
        /// Load and Validate copy these from RespondRadiusMin and RespondRadiusMax, so any value
        /// set here is replaced.
        /// </summary>
        public int AutoTriggerDistanceMax { get; set; } = 250;
        public int AutoDelayBetweenUnitsMs { get; set; } = 2000;
        public int NoPriorityMinUnits { get; set; } = 0;
        public int NoPriorityMaxUnits { get; set; } = 0;
        public int LowMinUnits { get; set; } = 2;
        public int LowMaxUnits { get; set; } = 4;
        public int MediumMinUnits { get; set; } = 4;
        public int MediumMaxUnits { get; set; } = 6;
        public int HighMinUnits { get; set; } = 4;
        public int HighMaxUnits { get; set; } = 6;
        /// <summary>
        /// Validate keeps this between 1 and 52, and it also caps every per-priority unit count
        /// below.
        /// </summary>
        public int MaxActiveResponders { get; set; } = 10;

        // Pursuit escalation
        public bool PursuitEscalationEnabled { get; set; } = true;
        public bool AmbientPursuitBackupEnabled { get; set; } = true;
        public bool PromptForAmbientPursuitBackup { get; set; } = true;
        public bool AutomaticPursuitUpdatesEnabled { get; set; } = true;
        public bool BackupMimicLightsEnabled { get; set; } = false;
        public bool AISirenCycleEnabled { get; set; } = false;
        /// <summary>
        /// Both percentages are clamped to 0–100 when read and when written, but Validate does not
        /// clamp them.
        /// </summary>
        public int GeneralPatrolStatePercent { get; set; } = 50;
        public int PursuitPatrolStatePercent { get; set; } = 80;
        public int GlobalResponderBehaviorScanRadius { get; set; } = 300;
        public int PursuitEscalationMinSeconds { get; set; } = 90;
        public int PursuitEscalationMaxSeconds { get; set; } = 180;
        public int PursuitMaxEscalations { get; set; } = 3;

        // Callout staging
        public bool StagedResponseEnabled { get; set; } = true;
        public bool ShowStagingBlips { get; set; } = true;
        public bool StagePatrolAndSwatUntilPlayerNear { get; set; } = true;
        public bool StageEmsForArmedCalls { get; set; } = true;
        public bool StageFireForFireCalls { get; set; } = true;
        public bool StageEmsFireAtNearestFacility { get; set; } = true;
        /// <summary>
        /// Read with ReadEnum, so an unknown name in the file falls back to PromptRelease.
        /// </summary>
        public StagingReleaseMode StagingReleaseMode { get; set; } = StagingReleaseMode.PromptRelease;
        public bool UseStagedSpawnPositions { get; set; } = true;
        public int StagingBlipRadius { get; set; } = 35;
        public int StagingNearbyFacilityIgnoreRadius { get; set; } = 0;
        public int StagingMinimumHoldSeconds { get; set; } = 20;
        public int StagingSafetyReleaseDistance { get; set; } = 125;

        public bool DispatchDebug { get; set; } = false;
        public bool AutoDismissUnitsOnCalloutEnd { get; set; } = false;

        /// <summary>
        /// Builds the config from defaults and the INI file, creating the file from defaults if it
        /// does not exist, and always returns a validated instance.
        /// </summary>
        public static PrConfig Load()
        {
            // Must run before the existence check below, because it may copy an older INI into
            // IniPath, and that copy should be read rather than replaced with defaults.
            PrPaths.EnsurePluginDirectory();

            var cfg = new PrConfig();
            var ini = new InitializationFile(PrPaths.IniPath, true);

            if (!ini.Exists())
            {
                // On first run Save validates the defaults and writes every saved key, so the user
                // gets a complete file to edit.
                cfg.Save();
                return cfg;
            }

            cfg.MenuKey = ini.ReadEnum<Keys>("Keybinds", "MenuKey", cfg.MenuKey);
            cfg.MenuModifierKey = ini.ReadEnum<Keys>("Keybinds", "MenuModifierKey", cfg.MenuModifierKey);
            cfg.ConfigMenuKey = ini.ReadEnum<Keys>("Keybinds", "ConfigMenuKey", cfg.ConfigMenuKey);
            cfg.ConfigMenuModifierKey = ini.ReadEnum<Keys>("Keybinds", "ConfigMenuModifierKey", cfg.ConfigMenuModifierKey);
            // The config menu binding N with LControl is reset to no binding. Any other
            // combination, including N with no modifier, is kept.
            if (cfg.ConfigMenuKey == Keys.N && cfg.ConfigMenuModifierKey == Keys.LControlKey)
            {
                cfg.ConfigMenuKey = Keys.None;
                cfg.ConfigMenuModifierKey = Keys.None;
            }
            // [Manual] is the active manual-response settings.
            // Legacy [Auto] and [Staging] reads are kept as fallback.
            int legacyManualRadius = ini.ReadInt32("Manual", "RespondRadius", ini.ReadInt32("Auto", "TriggerDistanceMax", cfg.RespondRadius));
            // Nested reads act as fallbacks: the inner value is used only when the outer key is
            // absent. With nothing in the file, legacyManualRadius is 350, so Min falls back to
            // Max(50, 250) = 250 and Max to 350.
            cfg.RespondRadiusMin = ini.ReadInt32("Manual", "RespondRadiusMin", ini.ReadInt32("Staging", "DistanceMin", Math.Max(50, legacyManualRadius - 100)));
            cfg.RespondRadiusMax = ini.ReadInt32("Manual", "RespondRadiusMax", ini.ReadInt32("Staging", "DistanceMax", legacyManualRadius));
            // RespondRadius always ends equal to RespondRadiusMax; the Manual RespondRadius key
            // matters only as a fallback for the Min and Max values above.
            cfg.RespondRadius = cfg.RespondRadiusMax;
            cfg.ManualDelayBetweenUnitsMs = ini.ReadInt32("Manual", "DelayBetweenUnitsMs", cfg.ManualDelayBetweenUnitsMs);
            // MaxUnits wins over MaxActiveResponders, and Save writes only MaxUnits.
            cfg.MaxActiveResponders = ini.ReadInt32("Manual", "MaxUnits", ini.ReadInt32("Manual", "MaxActiveResponders", cfg.MaxActiveResponders));

            cfg.ShowNotifications = ini.ReadBoolean("General", "ShowNotifications", ini.ReadBoolean("Auto", "ShowNotifications", cfg.ShowNotifications));
            cfg.ReadOutUnits = ini.ReadBoolean("General", "ReadOutUnits", ini.ReadBoolean("Integration", "ReadOutUnits", cfg.ReadOutUnits));
            cfg.ShowVehicleBlips = ini.ReadBoolean("General", "ShowVehicleBlips", ini.ReadBoolean("Units", "ShowVehicleBlips", cfg.ShowVehicleBlips));
            cfg.ShowOfficerBlips = ini.ReadBoolean("General", "ShowOfficerBlips", ini.ReadBoolean("Units", "ShowOfficerBlips", cfg.ShowOfficerBlips));
            cfg.AutoDismissUnitsOnCalloutEnd = ini.ReadBoolean("General", "AutoDismissUnitsOnCalloutEnd", ini.ReadBoolean("Integration", "AutoDismissUnitsOnCalloutEnd", cfg.AutoDismissUnitsOnCalloutEnd));
            cfg.LiveReloadEnabled = true;
            cfg.LiveReloadCheckIntervalMs = 1000;
            cfg.DispatchDebug = ini.ReadBoolean("General", "DispatchDebug", ini.ReadBoolean("Debug", "DispatchDebug", cfg.DispatchDebug));

            cfg.AutoBackupEnabled = ini.ReadBoolean("Auto", "Enabled", cfg.AutoBackupEnabled);
            cfg.AutoAllowPatrol = ini.ReadBoolean("Auto", "AllowPatrol", cfg.AutoAllowPatrol);
            cfg.AutoAllowSwat = ini.ReadBoolean("Auto", "AllowSwat", cfg.AutoAllowSwat);
            // The auto trigger range is not read from the file; it comes from the manual radius
            // values above.
            cfg.AutoTriggerDistanceMin = cfg.RespondRadiusMin;
            cfg.AutoTriggerDistanceMax = cfg.RespondRadiusMax;
            cfg.AutoDelayBetweenUnitsMs = ini.ReadInt32("Auto", "DelayBetweenUnitsMs", cfg.AutoDelayBetweenUnitsMs);
            cfg.NoPriorityMinUnits = ini.ReadInt32("Auto", "NoPriorityMinUnits", cfg.NoPriorityMinUnits);
            cfg.NoPriorityMaxUnits = ini.ReadInt32("Auto", "NoPriorityMaxUnits", cfg.NoPriorityMaxUnits);
            cfg.LowMinUnits = ini.ReadInt32("Auto", "LowMinUnits", cfg.LowMinUnits);
            cfg.LowMaxUnits = ini.ReadInt32("Auto", "LowMaxUnits", cfg.LowMaxUnits);
            // The Mid key names win over the Medium ones, and Save writes the Mid names.
            cfg.MediumMinUnits = ini.ReadInt32("Auto", "MidMinUnits", ini.ReadInt32("Auto", "MediumMinUnits", cfg.MediumMinUnits));
            cfg.MediumMaxUnits = ini.ReadInt32("Auto", "MidMaxUnits", ini.ReadInt32("Auto", "MediumMaxUnits", cfg.MediumMaxUnits));
            cfg.HighMinUnits = ini.ReadInt32("Auto", "HighMinUnits", cfg.HighMinUnits);
            cfg.HighMaxUnits = ini.ReadInt32("Auto", "HighMaxUnits", cfg.HighMaxUnits);

            cfg.PursuitEscalationEnabled = ini.ReadBoolean("PursuitEscalation", "Enabled", ini.ReadBoolean("Auto", "PursuitEscalationEnabled", cfg.PursuitEscalationEnabled));
            cfg.AmbientPursuitBackupEnabled = ini.ReadBoolean("PursuitEscalation", "AmbientBackupEnabled", ini.ReadBoolean("Auto", "AmbientPursuitBackupEnabled", cfg.AmbientPursuitBackupEnabled));
            cfg.PromptForAmbientPursuitBackup = ini.ReadBoolean("PursuitEscalation", "PromptForAmbientBackup", ini.ReadBoolean("Auto", "PromptForAmbientPursuitBackup", cfg.PromptForAmbientPursuitBackup));
            cfg.AutomaticPursuitUpdatesEnabled = ini.ReadBoolean("PursuitEscalation", "AutomaticPursuitUpdates", ini.ReadBoolean("Auto", "AutomaticPursuitUpdatesEnabled", cfg.AutomaticPursuitUpdatesEnabled));
            cfg.BackupMimicLightsEnabled = ini.ReadBoolean("PursuitEscalation", "BackupMimicLights", ini.ReadBoolean("Auto", "BackupMimicLightsEnabled", cfg.BackupMimicLightsEnabled));
            // Checked in order ResponderBehavior, PursuitEscalation, then Auto; the first section
            // that has the key decides.
            cfg.AISirenCycleEnabled = ini.ReadBoolean("ResponderBehavior", "AISirenCycle", ini.ReadBoolean("PursuitEscalation", "AISirenCycle", ini.ReadBoolean("Auto", "AISirenCycleEnabled", cfg.AISirenCycleEnabled)));
            cfg.BackupMimicLightsEnabled = ini.ReadBoolean("ResponderBehavior", "MimicLights", cfg.BackupMimicLightsEnabled);
            // Clamped to 75–1000 here and again in Save; Validate leaves this value alone.
            cfg.GlobalResponderBehaviorScanRadius = Clamp(ini.ReadInt32("ResponderBehavior", "ScanRadius", cfg.GlobalResponderBehaviorScanRadius), 75, 1000);
            cfg.GeneralPatrolStatePercent = Clamp(ini.ReadInt32("PatrolMix", "GeneralStatePercent", cfg.GeneralPatrolStatePercent), 0, 100);
            cfg.PursuitPatrolStatePercent = Clamp(ini.ReadInt32("PatrolMix", "PursuitStatePercent", cfg.PursuitPatrolStatePercent), 0, 100);
            cfg.PursuitEscalationMinSeconds = ini.ReadInt32("PursuitEscalation", "MinSeconds", ini.ReadInt32("Auto", "PursuitEscalationMinSeconds", cfg.PursuitEscalationMinSeconds));
            cfg.PursuitEscalationMaxSeconds = ini.ReadInt32("PursuitEscalation", "MaxSeconds", ini.ReadInt32("Auto", "PursuitEscalationMaxSeconds", cfg.PursuitEscalationMaxSeconds));
            cfg.PursuitMaxEscalations = ini.ReadInt32("PursuitEscalation", "MaxEscalations", ini.ReadInt32("Auto", "PursuitMaxEscalations", cfg.PursuitMaxEscalations));

            cfg.StagedResponseEnabled = ini.ReadBoolean("Staging", "Enabled", cfg.StagedResponseEnabled);
            cfg.ShowStagingBlips = ini.ReadBoolean("Staging", "ShowBlips", cfg.ShowStagingBlips);
            cfg.StagePatrolAndSwatUntilPlayerNear = ini.ReadBoolean("Staging", "StagePatrolAndSwatUntilPlayerNear", cfg.StagePatrolAndSwatUntilPlayerNear);
            cfg.StageEmsForArmedCalls = ini.ReadBoolean("Staging", "StageEMSForArmedCalls", ini.ReadBoolean("Staging", "StageEmsForArmedCalls", cfg.StageEmsForArmedCalls));
            cfg.StageFireForFireCalls = ini.ReadBoolean("Staging", "StageFireForFireCalls", cfg.StageFireForFireCalls);
            cfg.StageEmsFireAtNearestFacility = ini.ReadBoolean("Staging", "StageEMSFireAtNearestFacility", cfg.StageEmsFireAtNearestFacility);
            cfg.StagingReleaseMode = ini.ReadEnum<StagingReleaseMode>("Staging", "ReleaseMode", cfg.StagingReleaseMode);
            cfg.UseStagedSpawnPositions = ini.ReadBoolean("Staging", "UseStagedSpawnPositions", cfg.UseStagedSpawnPositions);
            cfg.StagingBlipRadius = ini.ReadInt32("Staging", "BlipRadius", cfg.StagingBlipRadius);
            // Unlike the other keys, this falls back to 0 rather than the current property value.
            cfg.StagingNearbyFacilityIgnoreRadius = ini.ReadInt32("Staging", "NearbyFacilityIgnoreRadius", 0);
            cfg.StagingMinimumHoldSeconds = ini.ReadInt32("Staging", "MinimumHoldSeconds", cfg.StagingMinimumHoldSeconds);
            cfg.StagingSafetyReleaseDistance = ini.ReadInt32("Staging", "SafetyReleaseDistance", cfg.StagingSafetyReleaseDistance);
            // Tries General, then Providers, then Integration, and finally keeps Auto.
            cfg.PreferredProvider = ini.ReadEnum<ProviderKind>("General", "PreferredProvider", ini.ReadEnum<ProviderKind>("Providers", "PreferredProvider", ini.ReadEnum<ProviderKind>("Integration", "PreferredProvider", cfg.PreferredProvider)));

            // Runs after every read, so cross-field rules see final values; for example, unit
            // maximums are capped by the MaxActiveResponders just read.
            cfg.Validate();
            return cfg;
        }

        /// <summary>
        /// Validates this instance in place and then writes its settings. Keys read only as
        /// fallbacks, the auto trigger range, the live reload values and the facility ignore radius
        /// are not written.
        /// </summary>
        public void Save()
        {
            // Validate changes this object's fields, so calling Save also corrects any
            // out-of-range values that a caller has set.
            Validate();

            var ini = new InitializationFile(PrPaths.IniPath, true);

            ini.Write("Keybinds", "MenuKey", MenuKey);
            ini.Write("Keybinds", "MenuModifierKey", MenuModifierKey);
            ini.Write("Keybinds", "ConfigMenuKey", ConfigMenuKey);
            ini.Write("Keybinds", "ConfigMenuModifierKey", ConfigMenuModifierKey);

            ini.Write("General", "ShowNotifications", ShowNotifications);
            ini.Write("General", "ReadOutUnits", ReadOutUnits);
            ini.Write("General", "ShowVehicleBlips", ShowVehicleBlips);
            ini.Write("General", "ShowOfficerBlips", ShowOfficerBlips);
            ini.Write("General", "AutoDismissUnitsOnCalloutEnd", AutoDismissUnitsOnCalloutEnd);
            ini.Write("General", "DispatchDebug", DispatchDebug);
            ini.Write("General", "PreferredProvider", PreferredProvider);

            ini.Write("Manual", "RespondRadiusMin", RespondRadiusMin);
            ini.Write("Manual", "RespondRadiusMax", RespondRadiusMax);
            // Always equal to RespondRadiusMax after Validate, so Load uses it only as a fallback
            // when the Min or Max key is missing.
            ini.Write("Manual", "RespondRadius", RespondRadius);
            ini.Write("Manual", "DelayBetweenUnitsMs", ManualDelayBetweenUnitsMs);
            ini.Write("Manual", "MaxUnits", MaxActiveResponders);

            ini.Write("Auto", "Enabled", AutoBackupEnabled);
            ini.Write("Auto", "AllowPatrol", AutoAllowPatrol);
            ini.Write("Auto", "AllowSwat", AutoAllowSwat);
            ini.Write("Auto", "DelayBetweenUnitsMs", AutoDelayBetweenUnitsMs);
            ini.Write("Auto", "NoPriorityMinUnits", NoPriorityMinUnits);
            ini.Write("Auto", "NoPriorityMaxUnits", NoPriorityMaxUnits);
            ini.Write("Auto", "LowMinUnits", LowMinUnits);
            ini.Write("Auto", "LowMaxUnits", LowMaxUnits);
            ini.Write("Auto", "MidMinUnits", MediumMinUnits);
            ini.Write("Auto", "MidMaxUnits", MediumMaxUnits);
            ini.Write("Auto", "HighMinUnits", HighMinUnits);
            ini.Write("Auto", "HighMaxUnits", HighMaxUnits);

            ini.Write("PursuitEscalation", "Enabled", PursuitEscalationEnabled);
            ini.Write("PursuitEscalation", "AmbientBackupEnabled", AmbientPursuitBackupEnabled);
            ini.Write("PursuitEscalation", "PromptForAmbientBackup", PromptForAmbientPursuitBackup);
            ini.Write("PursuitEscalation", "AutomaticPursuitUpdates", AutomaticPursuitUpdatesEnabled);
            // Mimic lights and siren cycle are written under both PursuitEscalation and
            // ResponderBehavior. The ResponderBehavior entries take precedence on the next Load.
            ini.Write("PursuitEscalation", "BackupMimicLights", BackupMimicLightsEnabled);
            ini.Write("PursuitEscalation", "AISirenCycle", AISirenCycleEnabled);
            ini.Write("ResponderBehavior", "MimicLights", BackupMimicLightsEnabled);
            ini.Write("ResponderBehavior", "AISirenCycle", AISirenCycleEnabled);
            ini.Write("ResponderBehavior", "ScanRadius", Clamp(GlobalResponderBehaviorScanRadius, 75, 1000));
            ini.Write("PatrolMix", "GeneralStatePercent", Clamp(GeneralPatrolStatePercent, 0, 100));
            ini.Write("PatrolMix", "PursuitStatePercent", Clamp(PursuitPatrolStatePercent, 0, 100));
            ini.Write("PursuitEscalation", "MinSeconds", PursuitEscalationMinSeconds);
            ini.Write("PursuitEscalation", "MaxSeconds", PursuitEscalationMaxSeconds);
            ini.Write("PursuitEscalation", "MaxEscalations", PursuitMaxEscalations);

            ini.Write("Staging", "Enabled", StagedResponseEnabled);
            ini.Write("Staging", "ShowBlips", ShowStagingBlips);
            ini.Write("Staging", "StagePatrolAndSwatUntilPlayerNear", StagePatrolAndSwatUntilPlayerNear);
            ini.Write("Staging", "StageEMSForArmedCalls", StageEmsForArmedCalls);
            ini.Write("Staging", "StageFireForFireCalls", StageFireForFireCalls);
            ini.Write("Staging", "StageEMSFireAtNearestFacility", StageEmsFireAtNearestFacility);
            ini.Write("Staging", "ReleaseMode", StagingReleaseMode);
            ini.Write("Staging", "UseStagedSpawnPositions", UseStagedSpawnPositions);
            ini.Write("Staging", "BlipRadius", StagingBlipRadius);
            ini.Write("Staging", "MinimumHoldSeconds", StagingMinimumHoldSeconds);
            ini.Write("Staging", "SafetyReleaseDistance", StagingSafetyReleaseDistance);
        }

        /// <summary>
        /// Clamps each numeric setting into range and keeps the derived fields in step. Order
        /// matters: MaxActiveResponders is clamped before the unit counts it caps, and each minimum
        /// is clamped before the maximum that uses it as a floor.
        /// </summary>
        private void Validate()
        {
            RespondRadiusMin = Clamp(RespondRadiusMin, 50, 1250);
            RespondRadiusMax = Clamp(RespondRadiusMax, 50, 1250);
            // Example: Min 600 and Max 400 become Min 600 and Max 600. The maximum is raised
            // rather than the minimum lowered.
            if (RespondRadiusMin > RespondRadiusMax)
            {
                RespondRadiusMax = RespondRadiusMin;
            }
            RespondRadius = RespondRadiusMax;
            AutoTriggerDistanceMin = RespondRadiusMin;
            AutoTriggerDistanceMax = RespondRadiusMax;

            ManualDelayBetweenUnitsMs = Clamp(ManualDelayBetweenUnitsMs, 0, 5000);
            // The auto delay has a floor of 250 ms, but the manual delay may be 0.
            AutoDelayBetweenUnitsMs = Clamp(AutoDelayBetweenUnitsMs, 250, 10000);
            MaxActiveResponders = Clamp(MaxActiveResponders, 1, 52);
            LiveReloadEnabled = true;
            LiveReloadCheckIntervalMs = 1000;

            // Each priority gets a minimum in 0..MaxActiveResponders and a maximum in
            // minimum..MaxActiveResponders. Example: with MaxActiveResponders 3, Medium 4/6
            // becomes 3/3.
            NoPriorityMinUnits = Clamp(NoPriorityMinUnits, 0, MaxActiveResponders);
            NoPriorityMaxUnits = Clamp(NoPriorityMaxUnits, NoPriorityMinUnits, MaxActiveResponders);
            LowMinUnits = Clamp(LowMinUnits, 0, MaxActiveResponders);
            LowMaxUnits = Clamp(LowMaxUnits, LowMinUnits, MaxActiveResponders);
            MediumMinUnits = Clamp(MediumMinUnits, 0, MaxActiveResponders);
            MediumMaxUnits = Clamp(MediumMaxUnits, MediumMinUnits, MaxActiveResponders);
            HighMinUnits = Clamp(HighMinUnits, 0, MaxActiveResponders);
            HighMaxUnits = Clamp(HighMaxUnits, HighMinUnits, MaxActiveResponders);

            PursuitEscalationMinSeconds = Clamp(PursuitEscalationMinSeconds, 30, 600);
            // Example: Min 700 and Max 500 become 600 and 600, because Min is clamped to at most
            // 600 first and then serves as the floor for Max.
            PursuitEscalationMaxSeconds = Clamp(PursuitEscalationMaxSeconds, PursuitEscalationMinSeconds, 900);
            PursuitMaxEscalations = Clamp(PursuitMaxEscalations, 0, 24);
            // This is forced to 0 every time, so whatever Load read for it does not survive.
            StagingNearbyFacilityIgnoreRadius = 0;
            StagingBlipRadius = Clamp(StagingBlipRadius, 10, 150);
            StagingMinimumHoldSeconds = Clamp(StagingMinimumHoldSeconds, 0, 600);
            StagingSafetyReleaseDistance = Clamp(StagingSafetyReleaseDistance, 25, 500);
        }

        /// <summary>
        /// Applies the min bound first and the max bound last, so if min exceeds max the result is
        /// max. Every call in this class passes min no greater than max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
