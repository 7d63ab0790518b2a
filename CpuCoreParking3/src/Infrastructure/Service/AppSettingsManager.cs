/*
 * Stores the user's settings on ApplicationSettingsBase, with one typed property per setting.
 * Every typed setter goes through SaveSetting, which stores the value, writes the file and raises
 * the static _saved event; each instance's handler then reloads from the file. The indexer, Save
 * and Reload all run under _fileLock, so reads and writes from different threads and instances
 * take turns. Setting several properties in a row writes the file once per property.
 */
using System;
using System.Configuration;

namespace Melnezo.Quickcpu.Infrastructure.Service
{
    /// <summary>
    /// The user's settings; every setter saves at once.
    /// </summary>
    public class AppSettingsManager : ApplicationSettingsBase
    {
        // Mono refuses to write the settings file while another thread reads it, so every access takes one lock.
        private static readonly object _fileLock = new object();

        // Every instance reloads when any of them saves, so a dialog's changes reach the main form.
        private static event Action _saved;

        /// <summary>
        /// Each instance adds its own handler to the static event, so one save reloads every
        /// instance constructed so far, including the one that saved.
        /// </summary>
        public AppSettingsManager()
        {
            _saved += () =>
            {
                lock (_fileLock)
                {
                    // Reload drops the cached values, so the next read comes from the saved file.
                    Reload();
                }
            };
        }

        /// <summary>
        /// Every typed property reads and writes through this indexer, so the lock covers all of
        /// them. Monitor locks are re-entrant, so base code calling back in on the same thread
        /// while the lock is held does not block.
        /// </summary>
        public override object this[string propertyName]
        {
            get
            {
                lock (_fileLock)
                {
                    // Returns a boxed value that the typed getters unbox with a cast, so the
                    // stored type must match exactly: int for the int settings and bool for the
                    // bool ones.
                    return base[propertyName];
                }
            }
            set
            {
                lock (_fileLock)
                {
                    base[propertyName] = value;
                }
            }
        }

        public override void Save()
        {
            lock (_fileLock)
            {
                // Writes all of the user-scoped values, not only the one just changed.
                base.Save();
            }
        }

        /// <summary>
        /// The chart colour settings are stored as plain ints. When no saved value exists, the
        /// settings infrastructure converts the default string to int.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1052689")]
        public int ChartBackgroundColorBottomEnabled
        {
            get { return (int)this[nameof(ChartBackgroundColorBottomEnabled)]; }
            set { SaveSetting(nameof(ChartBackgroundColorBottomEnabled), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-4473925")]
        public int ChartBackgroundColorTopEnabled
        {
            get { return (int)this[nameof(ChartBackgroundColorTopEnabled)]; }
            set { SaveSetting(nameof(ChartBackgroundColorTopEnabled), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-16377671")]
        public int ChartAvgLinePenColorEnabled
        {
            get { return (int)this[nameof(ChartAvgLinePenColorEnabled)]; }
            set { SaveSetting(nameof(ChartAvgLinePenColorEnabled), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-8342032")]
        public int ChartHorizontalGridPenColorEnabled
        {
            get { return (int)this[nameof(ChartHorizontalGridPenColorEnabled)]; }
            set { SaveSetting(nameof(ChartHorizontalGridPenColorEnabled), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-8342032")]
        public int ChartVerticalGridPenColorEnabled
        {
            get { return (int)this[nameof(ChartVerticalGridPenColorEnabled)]; }
            set { SaveSetting(nameof(ChartVerticalGridPenColorEnabled), value); }
        }

        /// <summary>
        /// This set mirrors the Enabled set above with its own defaults; changing one set leaves
        /// the other as it is.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1381654")]
        public int ChartBackgroundColorBottomParked
        {
            get { return (int)this[nameof(ChartBackgroundColorBottomParked)]; }
            set { SaveSetting(nameof(ChartBackgroundColorBottomParked), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-4473925")]
        public int ChartBackgroundColorTopParked
        {
            get { return (int)this[nameof(ChartBackgroundColorTopParked)]; }
            set { SaveSetting(nameof(ChartBackgroundColorTopParked), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-2293760")]
        public int ChartAvgLinePenColorParked
        {
            get { return (int)this[nameof(ChartAvgLinePenColorParked)]; }
            set { SaveSetting(nameof(ChartAvgLinePenColorParked), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-30070")]
        public int ChartHorizontalGridPenColorParked
        {
            get { return (int)this[nameof(ChartHorizontalGridPenColorParked)]; }
            set { SaveSetting(nameof(ChartHorizontalGridPenColorParked), value); }
        }

        [UserScopedSetting, DefaultSettingValue("-30070")]
        public int ChartVerticalGridPenColorParked
        {
            get { return (int)this[nameof(ChartVerticalGridPenColorParked)]; }
            set { SaveSetting(nameof(ChartVerticalGridPenColorParked), value); }
        }

        /// <summary>
        /// Bool defaults are the strings "True" or "False", converted to bool when no saved value
        /// exists.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseCustomColorForEnabledCoreGraph
        {
            get { return (bool)this[nameof(UseCustomColorForEnabledCoreGraph)]; }
            set { SaveSetting(nameof(UseCustomColorForEnabledCoreGraph), value); }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseCustomColorForParkedCoreGraph
        {
            get { return (bool)this[nameof(UseCustomColorForParkedCoreGraph)]; }
            set { SaveSetting(nameof(UseCustomColorForParkedCoreGraph), value); }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool CheckForUpdateOnAppStartup
        {
            get { return (bool)this[nameof(CheckForUpdateOnAppStartup)]; }
            set { SaveSetting(nameof(CheckForUpdateOnAppStartup), value); }
        }

        /// <summary>
        /// Set to true by UpgradeApplicationSettings.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AppSettingsUpgradeComplete
        {
            get { return (bool)this[nameof(AppSettingsUpgradeComplete)]; }
            set { SaveSetting(nameof(AppSettingsUpgradeComplete), value); }
        }

        /// <summary>
        /// FormUpdate reads this and sends it to the update service as the autostart parameter.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StartAppOnSystemStartup
        {
            get { return (bool)this[nameof(StartAppOnSystemStartup)]; }
            set { SaveSetting(nameof(StartAppOnSystemStartup), value); }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StartupOnSystemTray
        {
            get { return (bool)this[nameof(StartupOnSystemTray)]; }
            set { SaveSetting(nameof(StartupOnSystemTray), value); }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MinimizeToSystemTray
        {
            get { return (bool)this[nameof(MinimizeToSystemTray)]; }
            set { SaveSetting(nameof(MinimizeToSystemTray), value); }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AlwaysOnTop
        {
            get { return (bool)this[nameof(AlwaysOnTop)]; }
            set { SaveSetting(nameof(AlwaysOnTop), value); }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool TemperatureUnitFahrenheit
        {
            get { return (bool)this[nameof(TemperatureUnitFahrenheit)]; }
            set { SaveSetting(nameof(TemperatureUnitFahrenheit), value); }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VerboseLoggingEnabled
        {
            get { return (bool)this[nameof(VerboseLoggingEnabled)]; }
            set { SaveSetting(nameof(VerboseLoggingEnabled), value); }
        }

        /// <summary>
        /// Stored as an int; the default 2 equals the value of CpuGraphSizeOptionType.Dynamic.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2")]
        public int CpuGraphSizeType
        {
            get { return (int)this[nameof(CpuGraphSizeType)]; }
            set { SaveSetting(nameof(CpuGraphSizeType), value); }
        }

        /// <summary>
        /// Its default, like the height below, matches CpuGraphWidth and CpuGraphHeight (90 and
        /// 55).
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("90")]
        public int DefaultCpuGrapgWidth
        {
            get { return (int)this[nameof(DefaultCpuGrapgWidth)]; }
            set { SaveSetting(nameof(DefaultCpuGrapgWidth), value); }
        }

        [UserScopedSetting, DefaultSettingValue("55")]
        public int DefaultCpuGraphHeight
        {
            get { return (int)this[nameof(DefaultCpuGraphHeight)]; }
            set { SaveSetting(nameof(DefaultCpuGraphHeight), value); }
        }

        [UserScopedSetting, DefaultSettingValue("90")]
        public int CpuGraphWidth
        {
            get { return (int)this[nameof(CpuGraphWidth)]; }
            set { SaveSetting(nameof(CpuGraphWidth), value); }
        }

        [UserScopedSetting, DefaultSettingValue("55")]
        public int CpuGraphHeight
        {
            get { return (int)this[nameof(CpuGraphHeight)]; }
            set { SaveSetting(nameof(CpuGraphHeight), value); }
        }

        /// <summary>
        /// Each Min and Max is stored separately. The setters accept any int, with no check that
        /// Min stays at or below Max or within any range.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("100")]
        public int CpuCoreParkingIndexMax
        {
            get { return (int)this[nameof(CpuCoreParkingIndexMax)]; }
            set { SaveSetting(nameof(CpuCoreParkingIndexMax), value); }
        }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int CpuCoreParkingIndexMin
        {
            get { return (int)this[nameof(CpuCoreParkingIndexMin)]; }
            set { SaveSetting(nameof(CpuCoreParkingIndexMin), value); }
        }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int CpuFrequencyScalingIndexMax
        {
            get { return (int)this[nameof(CpuFrequencyScalingIndexMax)]; }
            set { SaveSetting(nameof(CpuFrequencyScalingIndexMax), value); }
        }

        [UserScopedSetting, DefaultSettingValue("5")]
        public int CpuFrequencyScalingIndexMin
        {
            get { return (int)this[nameof(CpuFrequencyScalingIndexMin)]; }
            set { SaveSetting(nameof(CpuFrequencyScalingIndexMin), value); }
        }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int CpuTurboBoostIndexMax
        {
            get { return (int)this[nameof(CpuTurboBoostIndexMax)]; }
            set { SaveSetting(nameof(CpuTurboBoostIndexMax), value); }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int CpuTurboBoostIndexMin
        {
            get { return (int)this[nameof(CpuTurboBoostIndexMin)]; }
            set { SaveSetting(nameof(CpuTurboBoostIndexMin), value); }
        }

        /// <summary>
        /// Application-scoped and without a setter, so it cannot be changed through this class;
        /// UpdateManager appends its query string to this value.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("http://localhost:5080/update")]
        public string UpdateServiceUrl
        {
            get { return (string)this[nameof(UpdateServiceUrl)]; }
        }

        /// <summary>
        /// ApplicationSettingsBase.Upgrade copies user values stored for a previous assembly
        /// version into the current one. The flag is written afterwards, so it is saved together
        /// with those values, and that save makes every instance reload.
        /// </summary>
        public void UpgradeApplicationSettings()
        {
            Upgrade();
            SaveSetting(nameof(AppSettingsUpgradeComplete), true);
        }

        /// <summary>
        /// The order matters: the value is set, the file is written, then every instance reloads.
        /// Raising the event before Save would make them reload the old values. The event is never
        /// null here because this instance subscribed in its constructor.
        /// </summary>
        private void SaveSetting(string name, object value)
        {
            this[name] = value;
            Save();
            // This also reloads the saving instance, so its cache matches the file just written.
            _saved?.Invoke();
        }
    }
}
