/*
 * Main window of a processor monitoring and power-tuning tool. The constructor builds the logger,
 * the settings manager and the hardware, power, registry, version, update and system services
 * before calling InitializeComponent, and hooks the end of the Windows session to unload the
 * driver and cancel both polling loops. On Load, argument handling and the WMI dependency check
 * run on the UI thread. A thread-pool worker then hides the main panels behind a picture box, runs
 * the initialization steps in a fixed order, calls QueryProcessorRealTimeData and shows the panels
 * again. Every control change made from that worker goes through Invoke, because the worker is not
 * the UI thread.
 */
using Melnezo.Quickcpu.Infrastructure.Extension;
using Melnezo.Quickcpu.Infrastructure.Logging;
using Melnezo.Quickcpu.Infrastructure.Service;
using CpuCoreParking3.Controls;
using Processor.Management.Cpu;
using Processor.Management.Cpu.Service;
using Processor.Management.Cpu.Service.Message;
using Processor.Management.Power;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using Processor.Management.Cpu.Model;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using CpuCoreParking3.Properties;

namespace CpuCoreParking3
{
    public partial class formCpuManeger : Form
    {

        #region Default color scheme
        /// <summary>
        /// Fixed fallback colors for the core charts, all fully opaque (alpha 255); the
        /// enabled-core set draws its lines in blue (6, 24, 185) on a grey gradient.
        /// </summary>
        private Color _colorDefaultCoreBackgroundColorBottom = Color.FromArgb(255, 239, 239, 239);
        private Color _colorDefaultCoreBackgroundColorTop = Color.FromArgb(255, 187, 187, 187);
        private Color _colorDefaultCoreAvgLinePen = Color.FromArgb(255, 6, 24, 185);
        private Color _colorDefaultCoreLinePen = Color.FromArgb(255, 6, 24, 185);
        private Color _colorDefaultCoreHorizontalGridPen = Color.FromArgb(255, 128, 181, 240);
        private Color _colorDefaultCoreVerticalGridPen = Color.FromArgb(255, 128, 181, 240);

        private Color _colorDefaultParkedCoreBackgroundColorBottom = Color.FromArgb(255, 234, 234, 234);
        private Color _colorDefaultParkedCoreBackgroundColorTop = Color.FromArgb(255, 187, 187, 187);
        /// <summary>
        /// Parked-core lines use red (221, 0, 0) with light red grids, so a parked core's chart is
        /// told apart from the blue enabled-core charts.
        /// </summary>
        private Color _colorDefaultParkedCoreAvgLinePen = Color.FromArgb(255, 221, 0, 0);
        private Color _colorDefaultParkedCoreLinePen = Color.FromArgb(255, 221, 0, 0);
        private Color _colorDefaultParkedCoreHorizontalGridPen = Color.FromArgb(255, 255, 138, 138);
        private Color _colorDefaultParkedCoreVerticalGridPen = Color.FromArgb(255, 255, 138, 138);
        #endregion

        /// <summary>
        /// Active parked-core chart colors, filled from stored settings by
        /// InitializeCpuGraphColorScheme; until that runs they hold default(Color), which is an
        /// empty color, not the default scheme above.
        /// </summary>
        private Color _colorParkedCoreBackgroundColorBottom;
        private Color _colorParkedCoreBackgroundColorTop;
        private Color _colorParkedCoreAvgLinePen;
        private Color _colorParkedCoreLinePen;
        private Color _colorParkedCoreHorizontalGridPen;
        private Color _colorParkedCoreVerticalGridPen;

        /// <summary>
        /// Active enabled-core chart colors, filled from stored settings by
        /// InitializeCpuGraphColorScheme in the same way as the parked set.
        /// </summary>
        private Color _colorEnabledCoreBackgroundColorBottom;
        private Color _colorEnabledCoreBackgroundColorTop;
        private Color _colorEnabledCoreAvgLinePen;
        private Color _colorEnabledCoreLinePen;
        private Color _colorEnabledCoreHorizontalGridPen;
        private Color _colorEnabledCoreVerticalGridPen;

        /// <summary>
        /// Copied from the settings manager by InitializeCpuGraphColorScheme together with the
        /// colors above.
        /// </summary>
        private bool _useCustomColorSchemeForParkedCoreChart;
        private bool _useCustomColorSchemeForEnabledCoreChart;

        private string _performanceCounterBaseID = "perfCounter";
        private string _appParameter = "/background";
        private string _scheduledTaskName = "QuickCPU";
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        private string _selectedPowerSchemeName = string.Empty;
        /// <summary>
        /// Display texts for the two power sources, mains and battery.
        /// </summary>
        private string _powerModeAC = "Plugged In (AC)";
        private string _powerModeDC = "On Battery (DC)";

        /// <summary>
        /// Service objects created once in the constructor and kept for the life of the form.
        /// </summary>
        private ProcessorInformationProvider _processorInformationProvider;
        private ProcessorPowerManager _processorPowerManager;
        private RegistryManager _registryManager;
        private VersionManager _versionManager;
        private UpdateManager _updateManager;
        private AppSettingsManager _appSettingManager;
        private SystemService _systemService;
        private IsUpdateAvailableResponse _updateAvailableResponse;
        private ILogger _logger;

        /// <summary>
        /// Explicitly reset to false in the constructor before any initialization step runs.
        /// </summary>
        private bool _applicationSettingsInitialized;
        private bool _appIsAutostarted;
        /// <summary>
        /// Cleared, together with both cancellations, by the session-end handler set up in the
        /// constructor.
        /// </summary>
        private bool _queryProcessorRealTimeDataIsRunning;
        private bool _isDramSensorAvailable;
        private string _appUpdateUrl;

        /// <summary>
        /// Both sources stay null until created outside the constructor, which is why the
        /// session-end handler checks each for null before calling Cancel.
        /// </summary>
        private CancellationTokenSource _queryCpuDataTaskCancellations;
        private CancellationTokenSource _queryCpuSensorsCancellation;

        private CancellationToken _queryCpuDataCancellationToken;
        private CancellationToken _queryCpuSensorsCancellationToken;

        private int _cpuGraphWidth;
        private int _cpuGraphHeight;

        private int _numberOfCores;
        private int _numberOfLogicalCores;

        private CpuBase _cpu;
        private CpuBasicInformation _cpuBasicInformation;
        private CpuIdInfo _cpuIdInformation;

        /// <summary>
        /// Name strings for the current, minimum and maximum temperature labels; the load names
        /// below follow the same current/min/max pattern.
        /// </summary>
        private string _currentCpuTemperatureLabelName = "lblCpuTempCurrCore";
        private string _minimumCpuTemperatureLabelName = "lblCpuTempMinCore";
        private string _maximumCpuTemperatureLabelName = "lblCpuTempMaxCore";

        private string _currentCpuLoadLabelName = "lblCpuLoadCurrCore";
        private string _minimumCpuLoadLabelName = "lblCpuLoadMinCore";
        private string _maximumCpuLoadLabelName = "lblCpuLoadMaxCore";

        private string _applicationName = "Quick CPU";

        #region Controls
        /// <summary>
        /// Designer-created controls, all null until InitializeComponent runs in the constructor,
        /// so no step may touch them before that call.
        /// </summary>
        private IContainer components;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripMenuItem closeToolStripMenuItem;
        private ImageGroupBox groupCpuData;
        private ImageGroupBox groupCpuPerformance;
        private TrackBar trackCpuCoreParking;
        private Label lblCoreParkingIndex;
        private Button btnRefresh;
        private Button btnClose;
        private Button btnApply;
        private FlowLayoutPanel pnlCpuChart1;
        private Label label1;
        private Label lblNumberOfCores;
        private Label label3;
        private Label lblCurrentCpuParkingIndex;
        private Label lblTextCurrentParkingIndex;
        private Label lblNumberOfLogicalProcessors;
        private Label label2;
        private Label lblBaseFrequency;
        private Label lblTextBaseFreq;
        private Label label5;
        private Label label4;
        private Label lblProcessorId;
        private Label lblProcessorRevision;
        private Label lblNumberOfParkedCores;
        private Label lblNumberOfEnabledCores;
        private Label label7;
        private Label label6;
        private PictureBox pictureBox1;
        private ToolStripMenuItem checkForUpdateToolStripMenuItem;
        private Label label8;
        private ComboBox comboActivePowerPlan;
        private LinkLabel linkActivatePowerPlan;
        private StatusStrip statusStrip1;
        private Label label9;
        private Label lblCpuSpeed;
        private GroupBox groupBox1;
        private TrackBar trackFrequencyScaling;
        private Label lblFrequencyScalingIndex;
        private GroupBox groupBox2;
        private Label lblCurrentFrequencyScalingIndex;
        private Label lblTxtCurrentFrequencyScaling;
        private Label label10;
        private ComboBox comboActivePowerState;
        private ImageGroupBox groupCpuPowerData;
        private Label lblCurrentTurboBoostIndex;
        private Label lblTxtCurrentTurboBoost;
        private GroupBox groupBox4;
        private TrackBar trackCpuTurboBoost;
        private Label lblTurboBoostIndex;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem cpuGraphOptionsToolStripMenuItem;
        private ToolStripMenuItem alwaysOnTopToolStripMenuItem;
        private ToolStripMenuItem startOnSystemStartupToolStripMenuItem;
        private ToolStripMenuItem startupOnSystemTrayToolStripMenuItem;
        private ToolStripMenuItem minimizeToSystemTrayToolStripMenuItem;
        private NotifyIcon notifyToolTipIcon;
        private ContextMenuStrip contextMenuToolTip;
        private ToolStripMenuItem openToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem cpuGraphColorOptionToolStripMenuItem;
        private ToolStripMenuItem setCPUPowerIndicesToMinimumToolStripMenuItem;
        private ToolStripMenuItem SetToMaxToolStripMenuItem;
        private ToolStripMenuItem setToMinToolStripMenuItem;
        private ToolStripMenuItem setCPUPowerIndicesToMaximumToolStripMenuItem;
        private Label lblProcessorName;
        private Label label11;
        private Label label13;
        private Label label14;
        private Label lblStepping;
        private Label lblSteppingText;
        private Label lblModel;
        private Label label18;
        private Label lblFamily;
        private Label label20;
        private Label lblL3Cache;
        private Label lblL2Cache;
        private Label lblL1InstructionCache;
        private Label lblL1dataCache;
        private Label lblL3CacheLablel;
        private Label label23;
        private Label label22;
        private Label label21;
        private Label label19;
        private Label label17;
        private Label label16;
        private Label label15;
        private Label label12;
        private Label lblL3CacheWays;
        private Label lblL2CacheWays;
        private Label lblL1InstructionCacheWays;
        private Label lblL1dataCacheWays;
        private ToolStripStatusLabel toolLblVersionText;
        private ToolStripStatusLabel toolLblVersion;
        private Label lblModelBase;
        private Label label25;
        private Label label24;
        private ToolStripStatusLabel toolLblNewVersion;
        private Label lblBusMultiplier;
        private Label lblBusSpeedMultiplierText;
        private Label lblPowerCpuCores;
        private Label lblPowerCpuCoresText;
        private Label lblPowerCpuPackage;
        private Label lblPowerCpuPackageText;
        private Label lblRealtimeFrequency;
        private Label label31;
        private Label lblPowerCpuCores2;
        private Label lblPowerCpuCoresText2;
        private ToolStripMenuItem editToolStripMenuItem;
        private ToolStripMenuItem termperatureUnitToolStripMenuItem;
        private ToolStripMenuItem temperatureUnitToolStripItemFahrenheit;
        private ToolStripMenuItem resetMinmaxToolStripMenuItem;
        private ToolStripMenuItem viewToolStripMenuItem;
        private ToolStripMenuItem applicationLogsToolStripMenuItem;
        private ToolStripMenuItem celsiusToolStripMenuItem;
        private ToolStripStatusLabel toolStripCStateResidency;
        private ToolStripStatusLabel toolStripC1Text;
        private ToolStripStatusLabel toolStripC1Value;
        private ToolStripStatusLabel toolStripC2Text;
        private ToolStripStatusLabel toolStripC2Value;
        private ToolStripStatusLabel toolStripC3Text;
        private ToolStripStatusLabel toolStripC3Value;
        private ToolStripStatusLabel toolStripC4Text;
        private ToolStripStatusLabel toolStripC4Value;
        private ToolStripStatusLabel toolStripDevider1;
        private ToolStripStatusLabel toolStripDevider2;
        private ToolStripStatusLabel toolStripDevider3;
        private ToolStripDropDownButton toolStripCStateConfigure;
        private ToolStripMenuItem configureCStateToolStripMenuItem;
        private ToolStripStatusLabel toolStripDevider4;
        private Label lblVendorValue;
        private Label lblVendorText;
        private ImageGroupBox groupCpuTemperature;
        private ImageGroupBox groupCpuLoad;
        private Label lblPackageTemperature;
        private Label lblTemperatureMainText;
        private Label lblTempTopDevidor;
        private Label lblPackageTemperatureTctl;
        private Label lblTemperatureMainTctlText;
        private ListView lstUtil;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ListView lstTemp;
        private ColumnHeader coreNumber;
        private ColumnHeader dataCurrent;
        private ColumnHeader dataMin;
        private ColumnHeader dataMax;
        private ToolStripMenuItem cpuFrequencyToolStripMenuItem;
        #endregion

        #region


        /// <summary>
        /// Creates the logger and settings manager before the first VerboseLog call, then the
        /// remaining services, then the controls; the session-end hook is attached last, once every
        /// object it uses exists.
        /// </summary>
        public formCpuManeger()
        {
            _logger = new Logger();
            _appSettingManager = new AppSettingsManager();
            VerboseLog("Application started");
            _processorInformationProvider = new ProcessorInformationProvider();
            _processorPowerManager = new ProcessorPowerManager();
            _registryManager = new RegistryManager();
            _versionManager = new VersionManager();
            _updateManager = new UpdateManager();
            _systemService = new SystemService();
            _cpuIdInformation = new CpuIdInfo();

            _applicationSettingsInitialized = false;
            _queryProcessorRealTimeDataIsRunning = false;

            VerboseLog("Init Components");
            InitializeComponent();
            // Turns on double buffering for both list views through the DoubleBuffered extension;
            // this needs the list views that InitializeComponent has just created.
            this.lstTemp.DoubleBuffered(true);
            this.lstUtil.DoubleBuffered(true);

            VerboseLog("Init custom components");
            // Must follow InitializeComponent because it assigns icons to designer-created group
            // boxes.
            SetGroupBoxIcons();
            // Auto-scroll with a visible horizontal scroll bar lets a row of core charts wider
            // than the panel be scrolled sideways.
            pnlCpuChart1.AutoScroll = true;
            pnlCpuChart1.HorizontalScroll.Enabled = true;
            pnlCpuChart1.HorizontalScroll.Visible = true;

            _registryManager.SetRegistryData();

            VerboseLog("Init Session events");
            // When the session ends, the handler unloads the processor driver, clears the
            // real-time flag and cancels whichever cancellation sources exist; the null checks
            // cover a session that ends before either source was created.
            Microsoft.Win32.SystemEvents.SessionEnded +=
            new Microsoft.Win32.SessionEndedEventHandler((object e, Microsoft.Win32.SessionEndedEventArgs g) =>
            {
                _processorInformationProvider.UnloadDriver();
                _queryProcessorRealTimeDataIsRunning = false;
                if (_queryCpuDataTaskCancellations != null)
                {
                    _queryCpuDataTaskCancellations.Cancel();
                }
                if (_queryCpuSensorsCancellation != null)
                {
                    _queryCpuSensorsCancellation.Cancel();
                }
            });
        }

        #endregion

        #region App event handlers

        /// <summary>
        /// Argument handling and the dependency check run synchronously on the UI thread;
        /// InitializeControlsAsync only queues work and returns, so Load finishes before hardware
        /// initialization has run.
        /// </summary>
        private void formCpuManeger_Load(object sender, EventArgs e)
        {
            VerboseLog("Loading form");

            ProcessApplicationArguments();
            CheckApplicationDependencies();
            InitializeControlsAsync();

            // Pins the width to the current width and lets the height range from 0 up to the
            // tallest screen; with a form 800 wide and screens 1080 and 1440 tall, the limits
            // become 800x0 and 800x1440, so only vertical resizing is possible.
            MinimumSize = new Size(Width, 0);
            MaximumSize = new Size(Width,
                 Screen.AllScreens.Max(s => s.Bounds.Height));
        }

        /// <summary>
        /// Settings hold packed ARGB integers, which Color.FromArgb(int) splits with alpha in the
        /// high byte; for example 0xFF0618B9 becomes (255, 6, 24, 185). It is called after
        /// InitializeApplicationSettings in the worker's sequence.
        /// </summary>
        private void InitializeCpuGraphColorScheme()
        {
            VerboseLog("Init visual data");
            _colorParkedCoreBackgroundColorBottom = Color.FromArgb(_appSettingManager.ChartBackgroundColorBottomParked);
            _colorParkedCoreBackgroundColorTop = Color.FromArgb(_appSettingManager.ChartBackgroundColorTopParked);
            _colorParkedCoreAvgLinePen = Color.FromArgb(_appSettingManager.ChartAvgLinePenColorParked);
            _colorParkedCoreLinePen = Color.FromArgb(_appSettingManager.ChartAvgLinePenColorParked);
            _colorParkedCoreHorizontalGridPen = Color.FromArgb(_appSettingManager.ChartHorizontalGridPenColorParked);
            _colorParkedCoreVerticalGridPen = Color.FromArgb(_appSettingManager.ChartVerticalGridPenColorParked);

            _colorEnabledCoreBackgroundColorBottom = Color.FromArgb(_appSettingManager.ChartBackgroundColorBottomEnabled);
            _colorEnabledCoreBackgroundColorTop = Color.FromArgb(_appSettingManager.ChartBackgroundColorTopEnabled);
            _colorEnabledCoreAvgLinePen = Color.FromArgb(_appSettingManager.ChartAvgLinePenColorEnabled);
            _colorEnabledCoreLinePen = Color.FromArgb(_appSettingManager.ChartAvgLinePenColorEnabled);
            _colorEnabledCoreHorizontalGridPen = Color.FromArgb(_appSettingManager.ChartHorizontalGridPenColorEnabled);
            _colorEnabledCoreVerticalGridPen = Color.FromArgb(_appSettingManager.ChartVerticalGridPenColorEnabled);

            _useCustomColorSchemeForEnabledCoreChart = _appSettingManager.UseCustomColorForEnabledCoreGraph;
            _useCustomColorSchemeForParkedCoreChart = _appSettingManager.UseCustomColorForParkedCoreGraph;

        }

        /// <summary>
        /// Runs the whole startup sequence on a thread-pool thread so slow hardware queries do not
        /// block the UI thread. Each control change is a separate Invoke, and Invoke waits until
        /// the UI thread has run the delegate, so the changes keep their order relative to the work
        /// between them.
        /// </summary>
        private void InitializeControlsAsync()
        {
            VerboseLog("Initialize controls");
            ThreadPool.QueueUserWorkItem((o =>
            {
                try
                {
                    // Loading phase: the picture box is shown, docked to fill the client area and
                    // brought to the front, while the parking controls, data groups and chart
                    // panel are hidden and the settings menu is disabled until initialization
                    // finishes.
                    this.Invoke(new MethodInvoker(() =>
                    {
                        pictureBox1.Visible = true;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        pictureBox1.Enabled = true;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        pictureBox1.Dock = DockStyle.Fill;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        pictureBox1.BringToFront();
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        lblCoreParkingIndex.Visible = false;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        trackCpuCoreParking.Visible = false;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        groupCpuData.Visible = false;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        groupCpuPerformance.Visible = false;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        pnlCpuChart1.Visible = false;
                    }));

                    this.Invoke(new MethodInvoker(() =>
                    {
                        settingsToolStripMenuItem.Enabled = false;
                    }));

                    // Order matters here: InitializeProcessorBasicInformation must precede
                    // InitializeCpuData, which reads _cpuBasicInformation; InitializeCpuIndexData
                    // receives the result of GetPowerState(); and chart controls are created only
                    // after ProbeForInitializingPerformanceCounters.
                    InitializeApplicationVersionData();
                    InitializeApplicationSettings();
                    InitializeHardwareSensors();
                    InitializeProcessorBasicInformation();
                    InitializeCpuGraphColorScheme();
                    InitializePowerState();
                    InitializeCpuData();
                    InitializeCpuPerformanceData();
                    InitializeCpuIndexData(GetPowerState());
                    InitializePowerPlans();
                    ProbeForInitializingPerformanceCounters();
                    CreatePerformanceCounterChartControls();
                    InitializePerformanceCounterChartControls();

                    // Called before the panels are shown again, so they reappear only once this
                    // call has returned.
                    QueryProcessorRealTimeData();

                    // Reverses the loading phase: the groups, parking controls and chart panel
                    // become visible and the settings menu is enabled again.
                    this.Invoke(new MethodInvoker(() =>
                    {
                        groupCpuData.Visible = true;
                    }));
                    this.Invoke(new MethodInvoker(() =>
                    {
                        groupCpuPerformance.Visible = true;
                    }));
                    this.Invoke(new MethodInvoker(() =>
                    {
                        lblCoreParkingIndex.Visible = true;
                    }));
                    this.Invoke(new MethodInvoker(() =>
                    {
                        trackCpuCoreParking.Visible = true;
                    }));
                    this.Invoke(new MethodInvoker(() =>
                    {
                        pnlCpuChart1.Visible = true;
                    }));
                    this.Invoke(new MethodInvoker(() =>
                    {
                        settingsToolStripMenuItem.Enabled = true;
                    }));
                    this.Invoke(new MethodInvoker(() =>
                    {
                        // Undocking, disabling and hiding the picture box in one Invoke removes
                        // the loading cover in a single step on the UI thread.
                        pictureBox1.Dock = DockStyle.None;
                        pictureBox1.Enabled = false;
                        pictureBox1.Visible = false;
                    }));

                    // The update check runs only when the stored setting asks for it, and only
                    // after every other initialization step has succeeded.
                    if (_appSettingManager.CheckForUpdateOnAppStartup)
                    {
                        CheckForUpdateAsync();
                    }

                    VerboseLog("App init complete");
                }
                catch (ObjectDisposedException)
                {
                    // A disposed object here means the form went away while the worker was still
                    // running, so this is only logged at verbose level and no dialog is shown.
                    VerboseLog("Accessing disposed object on creating controls. Severity: low. [ICA]");
                }
                catch (Exception e)
                {
                    _logger.Error("Error initializing controls", e);
                    // A form that is already closed (No to the WMI question) has no handle to
                    // invoke on and needs neither the dialog nor the close.
                    if (IsHandleCreated)
                    {
                        // The dialog and the close must run on the UI thread because this catch
                        // block runs on the worker thread.
                        this.Invoke(new MethodInvoker(() =>
                        {
                            ShowException(e, "Error initializing controls");
                            this.Close();
                        }));
                    }
                }
            }));

        }

        /// <summary>
        /// If the query fails, the error is logged but cpuInfo.CpuInformation is still stored, so
        /// later steps read whatever that response carries.
        /// </summary>
        private void InitializeProcessorBasicInformation()
        {
            VerboseLog("Processing cpu info");
            var cpuInfo = _processorInformationProvider.GetProcessorBasicInformation();

            if (!cpuInfo.Success)
            {
                _logger.Error("Unable to query processor basic info", cpuInfo.Message, cpuInfo.StackTrace);
            }
            _cpuBasicInformation = cpuInfo.CpuInformation;
        }

        /// <summary>
        /// A failure loading any icon is logged and startup continues; icons already assigned
        /// before the failure stay in place.
        /// </summary>
        private void SetGroupBoxIcons()
        {
            try
            {
                groupCpuData.Icon = Resources.cpudatainfo16;
                groupCpuPerformance.Icon = Resources.cpuperformanceinfo16;
                groupCpuPowerData.Icon = Resources.powerinfo16;
            }
            catch (Exception e)
            {
                _logger.Error("Unable to set group box icon", e);
            }
        }
        #endregion


        /// <summary>
        /// Load and initialize application version
        /// VERSION
        /// </summary>
        private void InitializeApplicationVersionData()
        {
            VerboseLog("Init version data");
            // Invoked because this method is called from the startup worker thread.
            this.Invoke(new MethodInvoker(delegate
            {
                this.toolLblVersion.Text =
                 _versionManager.GetApplicationVersionString();
            }));
        }

        /// <summary>
        /// Runs on the UI thread during Load. The window starts minimized, with the tray icon
        /// visible, a 3000 ms balloon tip shown and no taskbar entry, only when the tray-startup
        /// setting is on and the application was autostarted. Any exception is logged and the
        /// window opens normally.
        /// </summary>
        private void ProcessApplicationArguments()
        {
            VerboseLog("Processing app");
            try
            {
                _appIsAutostarted = IsApplicationAutostarted();
                if (_appSettingManager.StartupOnSystemTray && _appIsAutostarted)
                {
                    //App has been started on system startup and at system tray settings is enabled ! 
                    WindowState = FormWindowState.Minimized;
                    notifyToolTipIcon.Visible = true;
                    notifyToolTipIcon.ShowBalloonTip(3000);
                    ShowInTaskbar = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Unable to process application arguments", ex);
            }
        }

        /// <summary>
        /// If the service query itself fails, the method returns and startup carries on. If WMI is
        /// stopped, the user's choice decides what happens next: a non-admin Yes relaunches
        /// elevated and exits, an admin Yes tries to start the service, and No closes the form.
        /// Exceptions are logged, not shown.
        /// </summary>
        private void CheckApplicationDependencies()
        {
            VerboseLog("Check dependencies");
            try
            {
                ApplicationDependencyService dependencyService = new ApplicationDependencyService();
                var result = dependencyService.IsWmiServiceRunning();
                if (!result.Success)
                {
                    return;
                }
                if (result.IsServiceRunning == false)
                {
                    // Checks whether the current Windows identity is in the built-in
                    // Administrators role; without it the service cannot be started from this
                    // process, so the only offer is a relaunch.
                    if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) == false)
                    {
                        string message = "WMI service is not started ! " +
                        "WMI service is required for this application. " +
                        "Please press YES to restart the application with Administrative privileges " +
                        "and emable WMI service. " +
                        "Press NO to exit the application. " +
                        "NOTE: you can also strat WMI service manually.";
                        string title = "WMI service stopped";
                        if (MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) ==
                                                      DialogResult.Yes)
                        {
                            // The new elevated instance is launched before this one closes and
                            // calls Application.Exit.
                            RunElevated(Application.ExecutablePath);
                            this.Close();
                            Application.Exit();
                        }
                        else
                        {
                            this.Close();
                        }
                    }
                    else
                    {
                        var message = "WMI service is not started ! Press YES to start WMI service. " +
           "Press NO to exit the application. " +
           "NOTE: you can also strat WMI service manually.";
                        var title = "WMI service is not running";
                        if (MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) ==
                                                      DialogResult.Yes)
                        {
                            // Only a failed start closes the form; after a successful start,
                            // startup continues in this same process.
                            var startServiceResult = dependencyService.StartWmiService();
                            if (!startServiceResult.Success)
                            {
                                MessageBox.Show("Unable to start WMi windows service. Please try and start this service manually.");
                                this.Close();
                            }
                        }
                        else
                        {
                            this.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking dependencies", ex);
            }
        }

        #region Hardware data
        /// <summary>
        /// Load and initialize cpu basic information data
        /// CPU-DATA
        /// </summary>
        private void InitializeCpuData()
        {
            VerboseLog("Processing cpu-d data");
            // Read into locals on the worker thread before any Invoke, so the UI delegates below
            // only assign these copies.
            var name = _cpuBasicInformation.ProcessorName;
            var revision = _cpuBasicInformation.ProcessorRevision;
            var processorId = _cpuBasicInformation.ProcessorId;
            CpuIdResponse cpuIdResponse = _processorInformationProvider.GetCpuIdResponse();
            this.Invoke(new MethodInvoker(() =>
            {
                if (cpuIdResponse != null && cpuIdResponse.Success)
                {
                    this.lblFamily.Text = cpuIdResponse.FamilyHex;
                    this.lblModelBase.Text = cpuIdResponse.ModelBaseHex;
                    this.lblModel.Text = cpuIdResponse.ModelHex;
                    this.lblStepping.Text = cpuIdResponse.SteppingHex;
                    this.lblVendorValue.Text = cpuIdResponse.Vendor.ToString();

                    // Copies the CPUID result into the shared CpuIdInfo; Model receives
                    // ModelBaseHex and ModelEx receives ModelHex.
                    _cpuIdInformation.Vendor = cpuIdResponse.Vendor;
                    _cpuIdInformation.Family = cpuIdResponse.FamilyHex;
                    _cpuIdInformation.Model = cpuIdResponse.ModelBaseHex;
                    _cpuIdInformation.ModelEx = cpuIdResponse.ModelHex;
                    _cpuIdInformation.Stepping = cpuIdResponse.SteppingHex;
                }
                else
                {
                    this.lblFamily.Text = "n/a";
                    this.lblModelBase.Text = "n/a";
                    this.lblModel.Text = "n/a";
                    this.lblStepping.Text = "n/a";

                    // With a response, its message and stack trace are logged; a null response
                    // gets only the generic error text.
                    if (cpuIdResponse != null)
                    {
                        _logger.Error("Unable to query CPUID", cpuIdResponse.Message, cpuIdResponse.StackTrace);
                    }
                    else
                    {
                        _logger.Error("Unable to query CPUID");
                    }

                }
            }));

            this.Invoke(new MethodInvoker(() =>
            {
                this.lblProcessorName.Text = name;
            }));
            this.Invoke(new MethodInvoker(() =>
            {
                this.lblProcessorRevision.Text = revision;
            }));
            this.Invoke(new MethodInvoker(() =>
            {
                this.lblProcessorId.Text = processorId;
            }));
        }
        #endregion
    }
}
