/*
 * Acts as the BepInEx plugin entry point for a set of game server automation modules. Awake binds
 * every configuration entry, then applies all Harmony patches found in this assembly. Update ticks
 * the owner-automation bridge and then each module once per frame. OnDestroy removes the patches
 * and clears each module's state. The static Instance exposes the bound settings through accessor
 * properties that fall back to defaults when an entry is unbound and clamp values to safe ranges.
 * It also exposes per-module log helpers; most informational ones print only when VerboseLogging
 * is on, while warnings and errors always print.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace SolvaVik.ServerQoL
{
    /// <summary>
    /// Registers the class with BepInEx using the id, name and version constants declared just
    /// below.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so UnpatchSelf in OnDestroy removes only
        /// the patches applied under this id.
        /// </summary>
        public const string PluginId = "com.selmelor.syritix";
        public const string PluginName = "SolvaVik Server QoL";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set in Awake and reset to null in OnDestroy only while it still points at this object.
        /// It is null before Awake and after destruction, so callers must check it before use.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Every ConfigEntry field stays null until Awake binds it. That is why each accessor
        /// property below checks for null and substitutes a default instead of reading Value
        /// directly.
        /// </summary>
        internal ConfigEntry<bool> AutoDoorsEnabled;
        internal ConfigEntry<float> AutoDoorsDelaySeconds;
        internal ConfigEntry<bool> EternalFiresEnabled;
        internal ConfigEntry<bool> AutoProcessEnabled;
        internal ConfigEntry<float> AutoProcessRange;
        internal ConfigEntry<int> AutoProcessLeaveAtLeastFuel;
        internal ConfigEntry<int> AutoProcessLeaveAtLeastOre;
        internal ConfigEntry<int> AutoProcessMaxFuelTransfersPerTick;
        internal ConfigEntry<int> AutoProcessMaxOreTransfersPerTick;
        internal ConfigEntry<bool> AutoStoreEnabled;
        internal ConfigEntry<float> AutoStoreRange;
        internal ConfigEntry<float> AutoStoreMinPlayerDistance;
        internal ConfigEntry<float> AutoStorePlayerProtectionSeconds;
        internal ConfigEntry<bool> AutoStorePreferMatchingStack;
        internal ConfigEntry<int> AutoStoreMaxDropsPerTick;
        internal ConfigEntry<bool> ContainerSignsEnabled;
        internal ConfigEntry<int> ContainerSignsMaxEntries;
        internal ConfigEntry<float> ContainerSignsUpdateSeconds;
        internal ConfigEntry<float> ContainerSignsLidClearance;
        internal ConfigEntry<bool> BackpackEnabled;
        internal ConfigEntry<string> BackpackOpenEmote;
        internal ConfigEntry<int> BackpackInitialSlots;
        internal ConfigEntry<int> BackpackSlotsPerBoss;
        internal ConfigEntry<bool> CraftAuditEnabled;
        internal ConfigEntry<bool> VerboseLogging;
        /// <summary>
        /// Created and used for PatchAll in Awake, and used for UnpatchSelf in OnDestroy. The null
        /// check there covers the case where Awake never reached this assignment.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Holds a realtime timestamp; AutoStore warnings logged before it are dropped. It starts
        /// at zero, so the first warning always prints.
        /// </summary>
        private float nextAutoStoreError;

        /// <summary>
        /// Config.Bind returns the value already stored in the config file when one exists, and
        /// otherwise writes and returns the given default. Entries bound with an
        /// AcceptableValueRange are kept inside that range by BepInEx. All entries are bound before
        /// Harmony patches are applied, so patched code that runs right after PatchAll already
        /// finds the fields set.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            AutoDoorsEnabled = Config.Bind(
                "AutoDoors", "Enabled", true,
                "Automatically close supported vanilla/buildable doors after they are opened. Server-side only.");
            // The allowed range comes from ServerQoLRules. DoorDelay clamps again with
            // ServerQoLRules.ClampDoorDelay, so reads stay in range even if the entry is edited at
            // runtime.
            AutoDoorsDelaySeconds = Config.Bind(
                "AutoDoors", "DelaySeconds", 5.0f,
                new ConfigDescription(
                    "How long an open door stays open before the dedicated server closes it.",
                    new AcceptableValueRange<float>(ServerQoLRules.MinDoorDelay, ServerQoLRules.MaxDoorDelay)));

            EternalFiresEnabled = Config.Bind(
                "EternalFires", "Enabled", true,
                "Keep fire and oven fuel full without consuming player fuel. Covers Fireplace-based sources plus fuel-burning CookingStation objects such as ovens. Server-side only.");

            // Toggles the AutoProcess module. The ranges, leave-behind minimums and per-update
            // transfer limits bound next tune how it pulls items from nearby containers.
            AutoProcessEnabled = Config.Bind(
                "AutoProcess", "Enabled", true,
                "Automatically feed processors through their live vanilla owner. Updated SolvaVik QoL is required on clients. Closed source chests can grant an owner-approved handoff; open, unloaded or inaccessible chests wait without consuming items.");
            AutoProcessRange = Config.Bind(
                "AutoProcess", "Range", 4.0f,
                new ConfigDescription(
                    "Maximum distance in meters from a processing station to an eligible source container.",
                    new AcceptableValueRange<float>(ServerQoLRules.MinAutoProcessRange, ServerQoLRules.MaxAutoProcessRange)));
            // The range 0 to 999 is enforced by BepInEx. The matching accessor only floors the
            // value at 0 and falls back to 1 when the entry is unbound.
            AutoProcessLeaveAtLeastFuel = Config.Bind(
                "AutoProcess", "LeaveAtLeastFuel", 1,
                new ConfigDescription(
                    "Minimum matching fuel items to leave behind in each source container.",
                    new AcceptableValueRange<int>(0, 999)));
            AutoProcessLeaveAtLeastOre = Config.Bind(
                "AutoProcess", "LeaveAtLeastOre", 1,
                new ConfigDescription(
                    "Minimum matching processable input items to leave behind in each source container.",
                    new AcceptableValueRange<int>(0, 999)));
            // The minimum of 1 is repeated in MaxFuelTransfersPerTickValue, so the per-update
            // limit never reads as zero.
            AutoProcessMaxFuelTransfersPerTick = Config.Bind(
                "AutoProcess", "MaxFuelTransfersPerTick", 4,
                new ConfigDescription(
                    "Safety throttle: maximum fuel items a station may pull during one vanilla processing update.",
                    new AcceptableValueRange<int>(1, 20)));
            AutoProcessMaxOreTransfersPerTick = Config.Bind(
                "AutoProcess", "MaxOreTransfersPerTick", 4,
                new ConfigDescription(
                    "Safety throttle: maximum processable input items a station may pull during one vanilla processing update.",
                    new AcceptableValueRange<int>(1, 20)));

            // Toggles AutoStore. Range, player distance, protection time and per-tick budget are
            // bound right after it.
            AutoStoreEnabled = Config.Bind(
                "AutoStore", "Enabled", true,
                "Route stackable ground drops, food and other consumables to nearby chests that already contain the same item. Updated SolvaVik QoL is required on clients.");
            AutoStoreRange = Config.Bind(
                "AutoStore", "Range", 20.0f,
                new ConfigDescription(
                    "Maximum distance in meters from a dropped item to an eligible chest.",
                    new AcceptableValueRange<float>(ServerQoLRules.MinAutoStoreRange, ServerQoLRules.MaxAutoStoreRange)));
            AutoStoreMinPlayerDistance = Config.Bind(
                "AutoStore", "MinPlayerDistance", 4.0f,
                new ConfigDescription(
                    "Do not auto-store a world drop while a player is this close to it. This gives players first chance to pick it up.",
                    new AcceptableValueRange<float>(0.0f, 20.0f)));
            // Works together with MinPlayerDistance. A drop with a player within that distance is
            // held back only until this many seconds have passed.
            AutoStorePlayerProtectionSeconds = Config.Bind(
                "AutoStore", "PlayerProtectionSeconds", 3.0f,
                new ConfigDescription(
                    "How long a new ground drop is protected from AutoStore while a player is within MinPlayerDistance. After this grace period, safe matching items may be stored even if the player remains nearby.",
                    new AcceptableValueRange<float>(0.0f, 30.0f)));
            // This is the only AutoStore switch whose accessor falls back to true rather than
            // false when the entry is unbound.
            AutoStorePreferMatchingStack = Config.Bind(
                "AutoStore", "PreferMatchingStack", true,
                "Compatibility setting retained from R12. R14 routes ground items only to a nearby chest that already contains the same item; this setting should remain true.");
            // The range 1 to 200 is enforced here. The accessor floors at 1 and falls back to 24
            // when unbound.
            AutoStoreMaxDropsPerTick = Config.Bind(
                "AutoStore", "MaxDropsPerTick", 24,
                new ConfigDescription(
                    "Safety throttle: maximum eligible loaded ground drops attempted per AutoStore tick. Distant, delayed and leased entries do not use this budget.",
                    new AcceptableValueRange<int>(1, 200)));
            ContainerSignsEnabled = Config.Bind(
                "ContainerSigns", "Enabled", true,
                "Automatically create server-side chest-content labels laid flat on top of supported chest lids so they do not protrude into walkways.");
            // The range 2 to 6 matches the clamp in ContainerSignsMaxEntriesValue, so both the
            // config and the accessor keep the same bounds.
            ContainerSignsMaxEntries = Config.Bind(
                "ContainerSigns", "MaxEntries", 3,
                new ConfigDescription(
                    "Maximum lines shown on generated chest labels. If there are more item types, the final line summarizes them as Other.",
                    new AcceptableValueRange<int>(2, 6)));
            ContainerSignsUpdateSeconds = Config.Bind(
                "ContainerSigns", "UpdateSeconds", 2.0f,
                new ConfigDescription(
                    "How often tracked chest labels are allowed to refresh after chest data changes.",
                    new AcceptableValueRange<float>(0.5f, 10.0f)));
            // The range 0.01 to 0.12 is repeated as a clamp in ContainerSignsLidClearanceValue.
            ContainerSignsLidClearance = Config.Bind(
                "ContainerSigns", "LidClearance", 0.03f,
                new ConfigDescription(
                    "Small vertical gap between the chest lid and the flat generated label. Keep this low so labels do not become walking obstacles.",
                    new AcceptableValueRange<float>(0.01f, 0.12f)));

            // Only stores the toggle. Awake does not check it against the conflicting add-on
            // itself; it only logs when BackpackModule reports the conflict below.
            BackpackEnabled = Config.Bind("Backpack", "Enabled", true,
                "Rusty Backpack is ON by default. A hard conflict guard blocks it automatically if ArgusMagnus.ServersideQoL.Backpack is still installed.");
            // Read through BackpackOpenEmoteValue, which trims the value and turns a blank entry
            // back into "wave".
            BackpackOpenEmote = Config.Bind("Backpack", "OpenEmote", "wave",
                "Vanilla emote intended to open Rusty Backpack after migration. The existing server workflow uses wave.");
            // BepInEx keeps the value between 1 and 32. BackpackInitialSlotsValue applies only the
            // lower bound of 1.
            BackpackInitialSlots = Config.Bind("Backpack", "InitialSlots", 16,
                new ConfigDescription("Starting Rusty Backpack slot target; rounded to eight-column rows, hard maximum 32 slots.",
                new AcceptableValueRange<int>(1, 32)));
            // The range 0 to 32 is enforced here. The accessor floors at 0 and falls back to 8
            // when unbound.
            BackpackSlotsPerBoss = Config.Bind("Backpack", "AdditionalSlotsPerDefeatedBoss", 8,
                new ConfigDescription("Slots added for Eikthyr and The Elder only. All progression stops at 32 slots.",
                new AcceptableValueRange<int>(0, 32)));

            // Read through CraftAuditEnabledValue, which treats an unbound entry as enabled.
            CraftAuditEnabled = Config.Bind("CraftAudit", "Enabled", true,
                "Write one server-side audit line after a participating SolvaVik QoL client successfully crafts or upgrades an item.");
            VerboseLogging = Config.Bind(
                "Diagnostics", "VerboseLogging", false,
                "Write detailed module diagnostics to the BepInEx log. Leave disabled for normal play.");

            // PatchAll scans this plugin's assembly for Harmony patch classes and applies every
            // one of them under the PluginId instance.
            harmony = new Harmony(PluginId);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("[RHSQOL] 1.0.1 loaded. Server automation, Rusty Backpack, chest labels, and craft/upgrade audit are active. Intended for server installation only.");
            // This only writes an extra log line. Nothing in Awake changes the backpack setting in
            // response.
            if (BackpackModule.ArgusBackpackPresent)
            {
                Logger.LogInfo("[RHSQOL Backpack] Existing Argus Backpack detected. Rusty Backpack will remain blocked even if enabled until the old add-on is removed.");
            }
        }

        /// <summary>
        /// Unity calls this every frame wherever the plugin is loaded, and there is no server check
        /// here. OwnerAutomationBridge.Tick runs first and outside any try block, so an exception
        /// from it ends this Update before any module tick runs that frame.
        /// </summary>
        private void Update()
        {
            OwnerAutomationBridge.Tick();
            // Each module tick has its own try/catch, so a failure in one is logged and the later
            // ones still run. The order is fixed: doors, process, store, signs, then backpack.
            // EternalFires and CraftAudit have no tick here.
            try { AutoDoorsModule.Tick(); }
            catch (Exception ex) { Logger.LogError("[RHSQOL AutoDoors] Update error: " + ex); }

            try { AutoProcessModule.Tick(); }
            catch (Exception ex) { Logger.LogError("[RHSQOL AutoProcess] Update error: " + ex); }

            try { AutoStoreModule.Tick(); }
            catch (Exception ex) { Logger.LogError("[RHSQOL AutoStore] Update error: " + ex); }

            try { ContainerSignsModule.Tick(); }
            catch (Exception ex) { Logger.LogError("[RHSQOL ContainerSigns] Update error: " + ex); }

            try { BackpackModule.Tick(); }
            catch (Exception ex) { Logger.LogError("[RHSQOL Backpack] Update error: " + ex); }
        }

        /// <summary>
        /// Unpatching comes first. The finally block makes OwnerAutomation.Clear run even if
        /// UnpatchSelf throws, and only the exception message is logged. The module Clear calls
        /// that follow are not wrapped, so an exception in one skips the rest and the Instance
        /// reset.
        /// </summary>
        private void OnDestroy()
        {
            try { if (harmony != null) harmony.UnpatchSelf(); }
            catch (Exception ex) { Logger.LogWarning("[RHSQOL] Harmony shutdown cleanup: " + ex.Message); }
            finally { SolvaVik.Automation.OwnerAutomation.Clear(); }
            AutoDoorsModule.Clear();
            EternalFiresModule.Clear();
            AutoProcessModule.Clear();
            AutoStoreModule.Clear();
            ContainerSignsModule.Clear();
            BackpackModule.Clear();
            CraftAuditModule.Clear();
            // The identity check keeps a second, newer plugin object from losing its Instance when
            // an older one is destroyed.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Returns false while ZNet.instance is null, so it can be called at any time without a
        /// null check.
        /// </summary>
        internal static bool IsServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Falls back to 5 seconds when unbound, then clamps through ServerQoLRules.ClampDoorDelay,
        /// whose bounds also define the config range.
        /// </summary>
        internal float DoorDelay
        {
            get { return ServerQoLRules.ClampDoorDelay(AutoDoorsDelaySeconds == null ? 5.0f : AutoDoorsDelaySeconds.Value); }
        }

        /// <summary>
        /// Like the other boolean accessors except PreferMatchingStack and CraftAudit, this reads
        /// as false when the entry is unbound, so a feature stays off until Awake has run.
        /// </summary>
        internal bool DoorsEnabled
        {
            get { return AutoDoorsEnabled != null && AutoDoorsEnabled.Value; }
        }

        internal bool FiresEnabled
        {
            get { return EternalFiresEnabled != null && EternalFiresEnabled.Value; }
        }

        internal bool AutoProcessEnabledValue
        {
            get { return AutoProcessEnabled != null && AutoProcessEnabled.Value; }
        }

        /// <summary>
        /// Falls back to 4 m when unbound and clamps through ServerQoLRules.ClampAutoProcessRange.
        /// </summary>
        internal float AutoProcessRangeValue
        {
            get { return ServerQoLRules.ClampAutoProcessRange(AutoProcessRange == null ? 4.0f : AutoProcessRange.Value); }
        }

        /// <summary>
        /// Floors at zero, so a negative value reads as 0 and leaves nothing behind. Falls back to
        /// 1 when unbound.
        /// </summary>
        internal int LeaveAtLeastFuelValue
        {
            get { return AutoProcessLeaveAtLeastFuel == null ? 1 : Math.Max(0, AutoProcessLeaveAtLeastFuel.Value); }
        }

        internal int LeaveAtLeastOreValue
        {
            get { return AutoProcessLeaveAtLeastOre == null ? 1 : Math.Max(0, AutoProcessLeaveAtLeastOre.Value); }
        }

        /// <summary>
        /// Floors at 1. For example, a value of 0 reads as 1, so at least one fuel item may move
        /// per processing update.
        /// </summary>
        internal int MaxFuelTransfersPerTickValue
        {
            get { return AutoProcessMaxFuelTransfersPerTick == null ? 4 : Math.Max(1, AutoProcessMaxFuelTransfersPerTick.Value); }
        }

        internal int MaxOreTransfersPerTickValue
        {
            get { return AutoProcessMaxOreTransfersPerTick == null ? 4 : Math.Max(1, AutoProcessMaxOreTransfersPerTick.Value); }
        }

        internal bool AutoStoreEnabledValue
        {
            get { return AutoStoreEnabled != null && AutoStoreEnabled.Value; }
        }

        /// <summary>
        /// Falls back to 20 m when unbound and clamps through ServerQoLRules.ClampAutoStoreRange.
        /// </summary>
        internal float AutoStoreRangeValue
        {
            get { return ServerQoLRules.ClampAutoStoreRange(AutoStoreRange == null ? 20.0f : AutoStoreRange.Value); }
        }

        /// <summary>
        /// A reading of 0 makes the player-distance check match no player at any real distance.
        /// Falls back to 4 m when unbound.
        /// </summary>
        internal float AutoStoreMinPlayerDistanceValue
        {
            get { return AutoStoreMinPlayerDistance == null ? 4.0f : Math.Max(0.0f, AutoStoreMinPlayerDistance.Value); }
        }

        internal float AutoStorePlayerProtectionSecondsValue
        {
            get { return AutoStorePlayerProtectionSeconds == null ? 3.0f : Math.Max(0.0f, AutoStorePlayerProtectionSeconds.Value); }
        }

        /// <summary>
        /// Uses || rather than &amp;&amp;, so an unbound entry reads as true.
        /// </summary>
        internal bool AutoStorePreferMatchingStackValue
        {
            get { return AutoStorePreferMatchingStack == null || AutoStorePreferMatchingStack.Value; }
        }

        /// <summary>
        /// Floors at 1 and falls back to 24 when unbound. For example, 0 reads as 1.
        /// </summary>
        internal int AutoStoreMaxDropsPerTickValue
        {
            get { return AutoStoreMaxDropsPerTick == null ? 24 : Math.Max(1, AutoStoreMaxDropsPerTick.Value); }
        }

        internal bool ContainerSignsEnabledValue
        {
            get { return ContainerSignsEnabled != null && ContainerSignsEnabled.Value; }
        }

        /// <summary>
        /// Clamps into the range 2 to 6. For example, 9 reads as 6 and 1 reads as 2; an unbound
        /// entry reads as 3.
        /// </summary>
        internal int ContainerSignsMaxEntriesValue
        {
            get { return ContainerSignsMaxEntries == null ? 3 : Math.Max(2, Math.Min(6, ContainerSignsMaxEntries.Value)); }
        }

        /// <summary>
        /// Clamps into the range 0.5 to 10 seconds. For example, 0.2 reads as 0.5; an unbound entry
        /// reads as 2.
        /// </summary>
        internal float ContainerSignsUpdateSecondsValue
        {
            get { return ContainerSignsUpdateSeconds == null ? 2.0f : Math.Max(0.5f, Math.Min(10.0f, ContainerSignsUpdateSeconds.Value)); }
        }

        /// <summary>
        /// Clamps into the range 0.01 to 0.12. For example, 0.5 reads as 0.12; an unbound entry
        /// reads as 0.03.
        /// </summary>
        internal float ContainerSignsLidClearanceValue
        {
            get { return ContainerSignsLidClearance == null ? 0.03f : Math.Max(0.01f, Math.Min(0.12f, ContainerSignsLidClearance.Value)); }
        }

        internal bool BackpackEnabledValue => BackpackEnabled != null && BackpackEnabled.Value;
        /// <summary>
        /// Trims surrounding whitespace, so " wave " reads as "wave". Null, empty or all-whitespace
        /// values fall back to "wave".
        /// </summary>
        internal string BackpackOpenEmoteValue => BackpackOpenEmote == null || string.IsNullOrWhiteSpace(BackpackOpenEmote.Value) ? "wave" : BackpackOpenEmote.Value.Trim();
        /// <summary>
        /// Applies only a lower bound of 1, so any upper limit comes from the config range alone.
        /// </summary>
        internal int BackpackInitialSlotsValue => BackpackInitialSlots == null ? 16 : Math.Max(1, BackpackInitialSlots.Value);
        internal int BackpackSlotsPerBossValue => BackpackSlotsPerBoss == null ? 8 : Math.Max(0, BackpackSlotsPerBoss.Value);
        /// <summary>
        /// Reads as true when unbound, unlike most other feature toggles here.
        /// </summary>
        internal bool CraftAuditEnabledValue => CraftAuditEnabled == null || CraftAuditEnabled.Value;
        internal bool VerboseLoggingValue
        {
            get { return VerboseLogging != null && VerboseLogging.Value; }
        }

        /// <summary>
        /// Prints only with VerboseLogging on, reporting how many storage prefabs the label module
        /// registered.
        /// </summary>
        internal void LogContainerSignsRegistry(int containerPrefabCount)
        {
            if (VerboseLoggingValue)
            {
                Logger.LogInfo(
                    "[RHSQOL ContainerSigns] Registered " + containerPrefabCount +
                    " supported storage prefab(s). Labels are server-created vanilla signs laid flat on chest lids to keep aisles clear.");
            }
        }

        internal void LogContainerSignsDiscovery(int peerCount, int sectorZdoCount, int chestCount, int trackedCount)
        {
            if (VerboseLoggingValue)
            {
                Logger.LogInfo(
                    "[RHSQOL ContainerSigns] DISCOVERY peers=" + peerCount +
                    " sectorZdos=" + sectorZdoCount +
                    " chestCandidates=" + chestCount +
                    " tracked=" + trackedCount + ".");
            }
        }

        /// <summary>
        /// Each id is read in its own try block, so a failure reading one still lets the other
        /// print. Anything unreadable is shown as "unknown".
        /// </summary>
        internal void LogContainerSignsCreated(ZDO chest, ZDO sign, string chestName)
        {
            if (!VerboseLoggingValue) return;
            string chestUid = "unknown";
            string signUid = "unknown";
            try
            {
                if (chest != null) chestUid = chest.m_uid.ToString();
            }
            catch { }
            try
            {
                if (sign != null) signUid = sign.m_uid.ToString();
            }
            catch { }
            Logger.LogInfo(
                "[RHSQOL ContainerSigns] CREATED lid-label chest=" + chestName +
                " chestZdo=" + chestUid + " signZdo=" + signUid + ".");
        }

        /// <summary>
        /// The informational backpack and craft-audit lines need VerboseLogging. The warning and
        /// error helpers below them always print.
        /// </summary>
        internal void LogBackpackInfo(string message) { if (VerboseLoggingValue) Logger.LogInfo("[RHSQOL Backpack] " + message); }
        internal void LogBackpackWarning(string message) { Logger.LogWarning("[RHSQOL Backpack] " + message); }
        internal void LogBackpackError(string message) { Logger.LogError("[RHSQOL Backpack] " + message); }
        internal void LogCraftAudit(string message) { if (VerboseLoggingValue) Logger.LogInfo("[RHSQOL CraftAudit] " + message); }
        internal void LogCraftAuditWarning(string message) { Logger.LogWarning("[RHSQOL CraftAudit] " + message); }

        internal void LogDoorRegistry(int count)
        {
            if (VerboseLogging != null && VerboseLogging.Value)
            {
                Logger.LogInfo("[RHSQOL AutoDoors] Registered " + count + " closable door prefab(s) for server-side state tracking.");
            }
        }

        /// <summary>
        /// Falls back to uid "unknown" and prefab 0 when the ZDO is null or reading it throws, so
        /// logging never raises an exception of its own.
        /// </summary>
        internal void LogDoorEvent(string action, ZDO zdo, int previousState)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            string uid = "unknown";
            int prefab = 0;
            try
            {
                if (zdo != null)
                {
                    uid = zdo.m_uid.ToString();
                    prefab = zdo.GetPrefab();
                }
            }
            catch { }
            Logger.LogInfo(
                "[RHSQOL AutoDoors] " + action + " zdo=" + uid + " prefabHash=" + prefab +
                " priorState=" + previousState + ".");
        }

        internal void LogDoorError(string message)
        {
            Logger.LogWarning("[RHSQOL AutoDoors] " + message);
        }

        internal void LogFireRegistry(int fireplaceCount, int cookingFuelCount, int totalCount)
        {
            if (VerboseLogging != null && VerboseLogging.Value)
            {
                Logger.LogInfo(
                    "[RHSQOL EternalFires] Registered " + totalCount + " eternal-fuel prefab(s): " +
                    fireplaceCount + " Fireplace + " + cookingFuelCount + " fuel-burning CookingStation/oven.");
            }
        }

        /// <summary>
        /// Fuel values use the format "0.###", which keeps up to three decimals. For example,
        /// 3.14159 prints as "3.142" and 2.0 prints as "2".
        /// </summary>
        internal void LogFireRefill(ZDO zdo, float before, float after)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            string uid = "unknown";
            int prefab = 0;
            try
            {
                if (zdo != null) { uid = zdo.m_uid.ToString(); prefab = zdo.GetPrefab(); }
            }
            catch { }
            Logger.LogInfo(
                "[RHSQOL EternalFires] REFILLED zdo=" + uid + " prefabHash=" + prefab +
                " fuel=" + before.ToString("0.###") + "->" + after.ToString("0.###") + ".");
        }

        internal void LogFireError(string message)
        {
            Logger.LogWarning("[RHSQOL EternalFires] " + message);
        }


        internal void LogAutoProcessRegistry(int processorPrefabCount, int containerPrefabCount)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            Logger.LogInfo(
                "[RHSQOL AutoProcess] Registered " + processorPrefabCount +
                " Smelter-class processor prefab(s) and " + containerPrefabCount +
                " buildable source-container prefab(s); dedicated-server peer/ZDO scan enabled.");
        }

        internal void LogAutoProcessDiscovery(int peerCount, int sectorZdoCount, int processorCount)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            Logger.LogInfo(
                "[RHSQOL AutoProcess] DISCOVERY peers=" + peerCount +
                " sectorZdos=" + sectorZdoCount + " processors=" + processorCount + ".");
        }

        /// <summary>
        /// Uses the smelter's m_name when it is set, and otherwise the generic label "Smelter".
        /// </summary>
        internal void LogAutoProcessStation(Smelter smelter, int prefabHash)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            string name = "Smelter";
            try
            {
                if (smelter != null && !string.IsNullOrEmpty(smelter.m_name)) name = smelter.m_name;
            }
            catch { }
            Logger.LogInfo(
                "[RHSQOL AutoProcess] Active processor discovered name=" + name +
                " prefabHash=" + prefabHash + ".");
        }

        /// <summary>
        /// Logs one line per feed, with the counts added and the number of nearby containers
        /// considered. The ZDO id and name fall back just as in LogAutoProcessStation.
        /// </summary>
        internal void LogAutoProcessFeed(Smelter smelter, ZDO zdo, int fuelAdded, int oreAdded, int nearbyContainers)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            string uid = "unknown";
            string name = "Smelter";
            try
            {
                if (zdo != null) uid = zdo.m_uid.ToString();
                if (smelter != null && !string.IsNullOrEmpty(smelter.m_name)) name = smelter.m_name;
            }
            catch { }
            Logger.LogInfo(
                "[RHSQOL AutoProcess] FED name=" + name + " zdo=" + uid +
                " fuel+=" + fuelAdded + " input+=" + oreAdded +
                " nearbyContainers=" + nearbyContainers + ".");
        }

        internal void LogAutoProcessError(string message)
        {
            Logger.LogWarning("[RHSQOL AutoProcess] " + message);
        }

        /// <summary>
        /// Records why a station is waiting. The reason text is passed through unchanged.
        /// </summary>
        internal void LogAutoProcessWait(ZDO zdo, string reason)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            string uid = "unknown";
            try { if (zdo != null) uid = zdo.m_uid.ToString(); } catch { }
            Logger.LogInfo("[RHSQOL AutoProcess] WAIT zdo=" + uid + " reason=" + reason + ".");
        }

        internal void LogAutoStoreRegistry(int itemPrefabCount, int containerPrefabCount)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            Logger.LogInfo(
                "[RHSQOL AutoStore] Registered " + itemPrefabCount +
                " ItemDrop prefab(s) and " + containerPrefabCount +
                " buildable storage prefab(s); AutoStore uses active-area scheduling, native item-save verification, shared-storage access, private/ward checks and transaction-stage wait reasons.");
        }

        internal void LogAutoStoreDiscovery(int peerCount, int sectorZdoCount, int candidateCount, int trackedCount)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            Logger.LogInfo(
                "[RHSQOL AutoStore] DISCOVERY peers=" + peerCount +
                " sectorZdos=" + sectorZdoCount + " itemCandidates=" + candidateCount +
                " tracked=" + trackedCount + ".");
        }

        internal void LogAutoStoreMove(ZDOID dropId, Container container, string itemName, int count)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            string containerName = "container";
            try
            {
                if (container != null && !string.IsNullOrEmpty(container.m_name)) containerName = container.m_name;
            }
            catch { }
            Logger.LogInfo(
                "[RHSQOL AutoStore] STORED item=" + itemName + " count=" + count +
                " dropZdo=" + dropId + " chest=" + containerName + ".");
        }

        internal void LogAutoStoreFallback(string itemName, int count)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            Logger.LogInfo("[RHSQOL AutoStore] FALLBACK is disabled in R14; matching chest is required for item=" + itemName + ".");
        }

        internal void LogAutoStoreWait(string itemName, string reason)
        {
            if (VerboseLogging == null || !VerboseLogging.Value) return;
            Logger.LogInfo("[RHSQOL AutoStore] WAIT item=" + itemName + " reason=" + reason + ".");
        }

        /// <summary>
        /// Messages containing "PAUSED" always print; the match is ordinal and case-sensitive. All
        /// other messages need VerboseLogging. The message must not be null, since IndexOf is
        /// called on it directly.
        /// </summary>
        internal void LogOwnerAutomation(string message)
        {
            if (message.IndexOf("PAUSED", StringComparison.Ordinal) >= 0 || VerboseLoggingValue)
                Logger.LogInfo("[RHSQOL Automation] " + message);
        }

        /// <summary>
        /// Allows at most one warning per 10 seconds of real time, measured with
        /// realtimeSinceStartup so game time scaling has no effect. For example, after a warning at
        /// t=100, any others up to t=110 are dropped and never stored.
        /// </summary>
        internal void LogAutoStoreError(string message)
        {
            if (Time.realtimeSinceStartup < nextAutoStoreError) return;
            nextAutoStoreError = Time.realtimeSinceStartup + 10.0f;
            Logger.LogWarning("[RHSQOL AutoStore] " + message);
        }
    }
}
