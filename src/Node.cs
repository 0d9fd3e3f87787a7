/*
 * Controls a wallbox over Modbus TCP from a logic-node host. Execute checks licensing first, then
 * opens a new connection for the call. It runs work in a fixed order: pending init, current limit,
 * enable, automatic phase switching and, when Trigger was set, measurement reads into the outputs.
 * A scheduler chain fires 5 s after construction and then every 60 s to recheck the license and
 * replay pending writes; a soft phase switch defers its second half to another callback 5 s later.
 * Flags such as pendingInit, pendingEnable and phaseSwitchPending, plus currentPhase, are shared
 * by these paths and decide which writes may run.
 */
using System;
using System.Globalization;
using EasyModbus;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace evrelia.Logic.GoECharger
{
    public class Node : LogicNodeBase
    {
        // ── Services ───────────────────────────────────────────────────────────────
        private readonly ITypeService typeService;
        private readonly IPersistenceService t;
        private readonly ISchedulerService schedulerService;

        // ── Verbindung ─────────────────────────────────────────────────────────────
        private int failureCount;

        // ── Konstanten: Modbus-Registeradressen ────────────────────────────────────
        private const int RegisterTotalEnergy = 128;
        /// <summary>
        /// Read as a two-register 32-bit value; ReadMeasurements divides it by 360000, so raw
        /// 1,800,000 gives 5.000 kWh.
        /// </summary>
        private const int RegisterSessionEnergy = 132;
        /// <summary>
        /// A single 16-bit register whose low three bits and next three bits ReadMeasurements
        /// counts separately.
        /// </summary>
        private const int RegisterPhaseMask = 205;

        // ── Initialisierung / Scheduler ────────────────────────────────────────────
        private bool pendingInit = true;
        /// <summary>
        /// Set when a deferred phase switch fails, so the next Execute or timer tick rewrites the
        /// enable register through RetryPendingInit.
        /// </summary>
        private bool pendingEnable;
        /// <summary>
        /// Overwritten each time the timer chain reschedules itself.
        /// </summary>
        private SchedulerToken timerToken;
        /// <summary>
        /// Keeps StartSchedulerJob from creating a second timer chain; cleared when rescheduling
        /// throws, so the next Execute starts a new chain.
        /// </summary>
        private bool schedulerStarted;

        // ── Phasen-Schaltung ───────────────────────────────────────────────────────
        private int currentPhase = 3;
        /// <summary>
        /// MinValue means the 300 s lockout in ManagePhaseSwitching never blocks the first switch.
        /// </summary>
        private DateTime lastPhaseSwitch = DateTime.MinValue;
        /// <summary>
        /// True from the moment a soft switch pauses charging until PerformPhaseSwitch finishes.
        /// While true, Execute skips enable writes and phase automation, TriggerMinimalApply does
        /// nothing, and ReadMeasurements leaves currentPhase alone.
        /// </summary>
        private bool phaseSwitchPending;
        /// <summary>
        /// Cleared as soon as the deferred switch callback starts.
        /// </summary>
        private SchedulerToken phaseSwitchToken;
        /// <summary>
        /// Carries the phase chosen in ManagePhaseSwitching to the deferred PerformPhaseSwitch.
        /// </summary>
        private int targetPhase = 3;

        // ── Lizenzprüfung ──────────────────────────────────────────────────────────
        private bool licenseValid;
        /// <summary>
        /// Result of the last key validation; it is kept until CheckLicense decides to validate
        /// again.
        /// </summary>
        private bool licenseKeyValid;
        /// <summary>
        /// Forces validation on the first CheckLicense call, even when the key input was not set
        /// that cycle.
        /// </summary>
        private bool licenseCheckPending = true;
        /// <summary>
        /// Limits revalidation of a rejected non-empty key to once per 60 s.
        /// </summary>
        private DateTime lastLicenseCheck = DateTime.MinValue;
        /// <summary>
        /// Start of the 12-hour trial, loaded or created once by IsTrialValid.
        /// </summary>
        private DateTime firstStart = DateTime.MinValue;
        /// <summary>
        /// Ensures the persisted first-start value is read only once per instance.
        /// </summary>
        private bool firstStartLoaded;

        [Parameter(DisplayOrder = 1, IsDefaultShown = true)]
        public StringValueObject IPAdresse { get; private set; }

        [Parameter(DisplayOrder = 2, IsDefaultShown = false)]
        public IntValueObject Port { get; private set; }
        [Parameter(DisplayOrder = 3, IsDefaultShown = false)]
        public IntValueObject UnitIdentifier { get; private set; }

        [Input(DisplayOrder = 4, IsInput = true)]
        public BoolValueObject Trigger { get; private set; }

        [Input(DisplayOrder = 5, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject LadestromSollwertA { get; private set; }

        [Input(DisplayOrder = 6, IsInput = true, IsDefaultShown = false)]
        public BoolValueObject LadenFreigeben { get; private set; }

        [Input(DisplayOrder = 7, IsInput = true, IsDefaultShown = true)]
        public BoolValueObject PhasenAutoEnable { get; private set; }

        [Input(DisplayOrder = 8, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject UeberschussLeistungW { get; private set; }

        [Input(DisplayOrder = 9, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject Schwelle_1PhasigW { get; private set; }

        [Input(DisplayOrder = 10, IsInput = true, IsDefaultShown = false)]
        public DoubleValueObject Schwelle_3PhasigW { get; private set; }

        [Input(DisplayOrder = 11, IsInput = true, IsDefaultShown = false)]
        public BoolValueObject SanfteUmschaltung { get; private set; }

        [Input(DisplayOrder = 12, IsInput = false, IsDefaultShown = true)]
        public StringValueObject LizenzKey { get; private set; }

        [Output(DisplayOrder = 1)]
        public IntValueObject AutoStatus { get; private set; }

        [Output(DisplayOrder = 2)]
        public StringValueObject AutoStatusText { get; private set; }

        [Output(DisplayOrder = 3)]
        public BoolValueObject Laedt { get; private set; }

        [Output(DisplayOrder = 4)]
        public IntValueObject Fehlercode { get; private set; }

        [Output(DisplayOrder = 5)]
        public StringValueObject FehlerText { get; private set; }

        [Output(DisplayOrder = 10)]
        public DoubleValueObject StromL1A { get; private set; }

        [Output(DisplayOrder = 11)]
        public DoubleValueObject StromL2A { get; private set; }

        [Output(DisplayOrder = 12)]
        public DoubleValueObject StromL3A { get; private set; }

        [Output(DisplayOrder = 13)]
        public DoubleValueObject SpannungL1V { get; private set; }

        [Output(DisplayOrder = 14)]
        public DoubleValueObject SpannungL2V { get; private set; }

        [Output(DisplayOrder = 15)]
        public DoubleValueObject SpannungL3V { get; private set; }

        [Output(DisplayOrder = 16)]
        public DoubleValueObject LeistungW { get; private set; }

        [Output(DisplayOrder = 20)]
        public DoubleValueObject GesamtenergieKWh { get; private set; }

        [Output(DisplayOrder = 21)]
        public DoubleValueObject SitzungsenergieKWh { get; private set; }

        [Output(DisplayOrder = 25)]
        public IntValueObject AktuellePhase { get; private set; }

        [Output(DisplayOrder = 26)]
        public StringValueObject PhasenInfo { get; private set; }

        [Output(DisplayOrder = 27)]
        public IntValueObject VerfuegbarePhasen { get; private set; }

        [Output(DisplayOrder = 28)]
        public StringValueObject LetzteUmschaltung { get; private set; }

        [Output(DisplayOrder = 90, IsDefaultShown = true)]
        public BoolValueObject Verbunden { get; private set; }

        [Output(DisplayOrder = 91, IsDefaultShown = true)]
        public BoolValueObject Fehler { get; private set; }

        [Output(DisplayOrder = 92, IsDefaultShown = true)]
        public StringValueObject Diagnose { get; private set; }

        [Output(DisplayOrder = 100, IsDefaultShown = true)]
        public BoolValueObject LizenzGueltig { get; private set; }

        [Output(DisplayOrder = 101, IsDefaultShown = true)]
        public StringValueObject MacAdresse { get; private set; }
        [Output(DisplayOrder = 102, IsDefaultShown = true)]
        public StringValueObject LizenzStatus { get; private set; }

        /// <summary>
        /// Fetches the host services, creates every parameter, input and output with its default,
        /// and starts the timer chain. Defaults include port 502, unit 1, 6 A, and switching
        /// thresholds of 3500 W and 4500 W.
        /// </summary>
        public Node(INodeContext context)
            : base(context)
        {
            typeService = context.GetService<ITypeService>();
            t = context.GetService<IPersistenceService>();
            // StartSchedulerJob returns without doing anything when this service is null.
            schedulerService = context.GetService<ISchedulerService>();
            IPAdresse = typeService.CreateString("STRING", "IP-Adresse", "192.168.1.100");
            Port = typeService.CreateInt("INTEGER", "Port", 502);
            UnitIdentifier = typeService.CreateInt("INTEGER", "Unit-ID", 1);
            Trigger = typeService.CreateBool("BINARY", "Trigger", false);
            LadestromSollwertA = typeService.CreateDouble("NUMBER", "Ladestrom Sollwert (A)", 6.0);
            LadenFreigeben = typeService.CreateBool("BINARY", "Laden freigeben", true);
            PhasenAutoEnable = typeService.CreateBool("BINARY", "Phasen-Automatik aktiv", false);
            UeberschussLeistungW = typeService.CreateDouble("NUMBER", "Überschussleistung (W)", 0.0);
            Schwelle_1PhasigW = typeService.CreateDouble("NUMBER", "Schwelle 1-phasig (W)", 3500.0);
            Schwelle_3PhasigW = typeService.CreateDouble("NUMBER", "Schwelle 3-phasig (W)", 4500.0);
            SanfteUmschaltung = typeService.CreateBool("BINARY", "Sanfte Umschaltung", false);
            // An empty key leaves only the trial period as a way to be licensed.
            LizenzKey = typeService.CreateString("STRING", "Lizenzschlüssel", "");

            AutoStatus = typeService.CreateInt("INTEGER", "Auto-Status", 0);
            AutoStatusText = typeService.CreateString("STRING", "Auto-Status Text", "");
            Laedt = typeService.CreateBool("BINARY", "Lädt", false);
            Fehlercode = typeService.CreateInt("INTEGER", "Fehlercode", 0);
            FehlerText = typeService.CreateString("STRING", "Fehler Text", "");
            StromL1A = typeService.CreateDouble("NUMBER", "Strom L1 (A)", 0.0);
            StromL2A = typeService.CreateDouble("NUMBER", "Strom L2 (A)", 0.0);
            StromL3A = typeService.CreateDouble("NUMBER", "Strom L3 (A)", 0.0);
            SpannungL1V = typeService.CreateDouble("NUMBER", "Spannung L1 (V)", 0.0);
            SpannungL2V = typeService.CreateDouble("NUMBER", "Spannung L2 (V)", 0.0);
            SpannungL3V = typeService.CreateDouble("NUMBER", "Spannung L3 (V)", 0.0);
            LeistungW = typeService.CreateDouble("NUMBER", "Leistung (W)", 0.0);
            GesamtenergieKWh = typeService.CreateDouble("NUMBER", "Gesamtenergie (kWh)", 0.0);
            SitzungsenergieKWh = typeService.CreateDouble("NUMBER", "Sitzungsenergie (kWh)", 0.0);
            // Starts at 3 to match the initial currentPhase.
            AktuellePhase = typeService.CreateInt("INTEGER", "Aktuelle Phase (1 oder 3)", 3);
            PhasenInfo = typeService.CreateString("STRING", "Phasen-Info", "");
            VerfuegbarePhasen = typeService.CreateInt("INTEGER", "Netzphasen", 0);
            LetzteUmschaltung = typeService.CreateString("STRING", "Letzte Umschaltung", "");
            Verbunden = typeService.CreateBool("BINARY", "Verbunden", false);
            Fehler = typeService.CreateBool("BINARY", "Fehler", false);
            Diagnose = typeService.CreateString("STRING", "Diagnose", "");
            LizenzGueltig = typeService.CreateBool("BINARY", "Lizenz gültig", false);
            MacAdresse = typeService.CreateString("STRING", "MAC-Adresse", "");
            LizenzStatus = typeService.CreateString("STRING", "Lizenz-Status", "");
            // Set once here and not refreshed afterwards.
            MacAdresse.Value = App.Resources.A.m();
            LizenzStatus.Value = "Warte auf Prüfung...";

            // Starting the chain here lets license rechecks and the pending initial writes happen
            // without waiting for any Execute call; the first tick comes after 5 s.
            StartSchedulerJob();
        }


        /// <summary>
        /// Returns early without touching the device when no relevant input changed and nothing is
        /// pending. Otherwise it does all writes and reads on one connection, so one failing step
        /// skips the rest and marks the whole call as failed.
        /// </summary>
        public override void Execute()
        {
            // Restarts the timer chain if an earlier InvokeIn threw and left schedulerStarted
            // false.
            StartSchedulerJob();
            CheckLicense();
            // Without a license, measurement outputs are zeroed and no register is written or
            // read.
            if (!licenseValid)
            {
                ClearMeasurements();
                Verbunden.Value = false;
                Fehler.Value = false;
                Diagnose.Value = "Keine gültige Lizenz";
                return;
            }

            // Only WasSet matters, so setting Trigger to either true or false starts a measurement
            // read.
            bool hasTrigger = Trigger.WasSet;
            bool hasCurrent = LadestromSollwertA.WasSet && LadestromSollwertA.HasValue;
            bool hasEnable = LadenFreigeben.WasSet && LadenFreigeben.HasValue;
            // True only when automation is on, a surplus value exists, either of those two inputs
            // changed this call, and no soft switch is in flight. For example, a call where only
            // Trigger changed gives false.
            bool hasPhase = PhasenAutoEnable.HasValue && PhasenAutoEnable.Value
                            && UeberschussLeistungW.HasValue
                            && (UeberschussLeistungW.WasSet || PhasenAutoEnable.WasSet)
                            && !phaseSwitchPending;
            bool needsInit = pendingInit || pendingEnable;

            // In this case no connection is opened at all.
            if (!hasTrigger && !hasCurrent && !hasEnable && !hasPhase && !needsInit)
            {
                return;
            }

            ModbusClient modbusClient = null;
            try
            {
                modbusClient = OpenConnection();

                // Init runs first so that explicit current or enable inputs in the same call are
                // written after the init values.
                if (needsInit)
                {
                    RetryPendingInit(modbusClient);
                }

                if (hasCurrent)
                {
                    WriteCurrentLimit(modbusClient);
                }

                // Enable writes are held back during a soft switch, because PerformPhaseSwitch
                // writes the final enable state itself.
                if (hasEnable && !phaseSwitchPending)
                {
                    WriteEnable(modbusClient, LadenFreigeben.Value);
                }

                if (hasPhase)
                {
                    ManagePhaseSwitching(modbusClient);
                }

                // Reading last means the outputs reflect the writes made earlier in the same call.
                if (hasTrigger)
                {
                    ReadMeasurements(modbusClient);
                }

                Diagnose.Value = "OK";
                Fehler.Value = false;
                Verbunden.Value = true;
                // Counts consecutive failures only, so one successful call starts the count again.
                failureCount = 0;
            }
            catch (Exception ex)
            {
                Verbunden.Value = false;
                Fehler.Value = true;
                Diagnose.Value = ex.Message;
                failureCount++;
                // From the fifth consecutive failure on, every further failure zeroes the
                // measurement outputs until a call succeeds.
                if (failureCount >= 5)
                {
                    ClearMeasurements();
                }
            }
            finally
            {
                CloseConnection(modbusClient);
            }
        }
        // ── Verbindung ─────────────────────────────────────────────────────────────

        private ModbusClient OpenConnection()
        {
            // Falls back to the default host when the parameter is missing or blank, and trims
            // surrounding spaces otherwise.
            string host = IPAdresse.HasValue && !string.IsNullOrWhiteSpace(IPAdresse.Value) ? IPAdresse.Value.Trim() : "192.168.1.100";
            int port = Port.HasValue ? Port.Value : 502;
            int unitId = UnitIdentifier.HasValue ? UnitIdentifier.Value : 1;
            // Clamps the unit id into byte range before the cast, e.g. 300 becomes 255 and -1
            // becomes 0.
            if (unitId < 0)
            {
                unitId = 0;
            }
            if (unitId > 255)
            {
                unitId = 255;
            }

            // The connection timeout is set in milliseconds, so the connect attempt gets 5 s.
            ModbusClient modbusClient = new ModbusClient
            {
                ConnectionTimeout = 5000,
                UnitIdentifier = (byte)unitId
            };
            modbusClient.Connect(host, port);

            // Turns a connect that returned without being connected into an exception, so callers'
            // catch blocks report it.
            if (!modbusClient.Connected)
            {
                throw new Exception("Modbus Connect fehlgeschlagen");
            }

            return modbusClient;
        }
        /// <summary>
        /// Accepts null and swallows disconnect errors, so a failure here does not replace the
        /// exception that callers already handled.
        /// </summary>
        private static void CloseConnection(ModbusClient c)
        {
            try
            {
                if (c != null && c.Connected)
                {
                    c.Disconnect();
                }
            }
            catch
            {
            }
        }
        // ── Schreib-Helfer ─────────────────────────────────────────────────────────

        private static void WriteReg(ModbusClient c, int addr, int value)
        {
            // Every single-register write in this node goes through the multiple-register function
            // with one value.
            c.WriteMultipleRegisters(addr, new int[] { value });
        }

        private static void WriteEnable(ModbusClient c, bool enable)
        {
            // Enabling writes 0 and disabling writes 1 to register 337.
            WriteReg(c, 337, enable ? 0 : 1);
        }

        // ── Strom ──────────────────────────────────────────────────────────────────

        private void WriteCurrentLimit(ModbusClient c)
        {
            // Math.Round uses banker's rounding, so 16.5 becomes 16 and 17.5 becomes 18; the
            // result is then clamped to 6–32, e.g. 4.2 gives 6 and 40 gives 32.
            int current = (int)Math.Round(LadestromSollwertA.HasValue ? LadestromSollwertA.Value : 6.0);
            if (current < 6)
            {
                current = 6;
            }
            if (current > 32)
            {
                current = 32;
            }

            WriteReg(c, 299, current);
        }

        /// <summary>
        /// A missing enable input counts as enabled.
        /// </summary>
        private bool GetEnable()
        {
            if (!LadenFreigeben.HasValue)
            {
                return true;
            }
            return LadenFreigeben.Value;
        }


        /// <summary>
        /// The full init of current plus enable waits for a valid license; otherwise only a pending
        /// enable is rewritten. The flags are cleared only after the writes return, so a throwing
        /// write leaves them set for the next attempt.
        /// </summary>
        private void RetryPendingInit(ModbusClient c)
        {
            if (pendingInit && licenseValid)
            {
                WriteCurrentLimit(c);
                WriteEnable(c, GetEnable());
                pendingInit = false;
                pendingEnable = false;
            }
            else if (pendingEnable)
            {
                WriteEnable(c, GetEnable());
                pendingEnable = false;
            }
        }

        // ── Phasen-Automatik ───────────────────────────────────────────────────────

        private void ManagePhaseSwitching(ModbusClient c)
        {
            // DetectPhaseFromSurplus applies the hysteresis, so a return equal to currentPhase
            // means no switch is needed.
            int newPhase = DetectPhaseFromSurplus(UeberschussLeistungW.Value);
            if (newPhase == currentPhase)
            {
                return;
            }
            // Allows at most one switch per 300 s; a switch at 10:00:00 blocks further switches
            // until 10:05:00.
            if ((DateTime.Now - lastPhaseSwitch).TotalSeconds < 300.0)
            {
                return;
            }

            // Stamped before any write, so a switch whose write then throws still starts the
            // lockout.
            lastPhaseSwitch = DateTime.Now;
            // A soft switch is used only when charging is meant to be enabled; otherwise the phase
            // register is written directly.
            bool softSwitch = SanfteUmschaltung.HasValue && SanfteUmschaltung.Value && GetEnable();
            if (softSwitch)
            {
                // Pauses charging now; the phase register is written 5 s later by
                // PerformPhaseSwitch over a new connection.
                WriteEnable(c, false);
                targetPhase = newPhase;
                phaseSwitchPending = true;
                PhasenInfo.Value = "Umschaltung auf " + newPhase + "-phasig läuft...";
                try
                {
                    phaseSwitchToken = schedulerService.InvokeIn(TimeSpan.FromSeconds(5.0), PerformPhaseSwitch);
                }
                catch
                {
                    // If the deferred call cannot be scheduled, the whole switch runs at once on
                    // the current connection and charging is re-enabled.
                    phaseSwitchPending = false;
                    // Phase 1 is written as value 1 and phase 3 as value 2, the same mapping
                    // ReadMeasurements decodes from register 332.
                    WriteReg(c, 332, newPhase == 1 ? 1 : 2);
                    WriteEnable(c, true);
                    ApplyCachedPhase(newPhase);
                }
            }
            else
            {
                // Hard switch: the register changes while charging continues.
                WriteReg(c, 332, newPhase == 1 ? 1 : 2);
                ApplyCachedPhase(newPhase);
            }
        }

        /// <summary>
        /// Runs from the scheduler after Execute's connection is already closed, so it opens its
        /// own connection.
        /// </summary>
        private void PerformPhaseSwitch()
        {
            phaseSwitchToken = null;
            // Returns when the pending flag was cleared before this callback ran.
            if (!phaseSwitchPending)
            {
                return;
            }
            ModbusClient modbusClient = null;
            try
            {
                modbusClient = OpenConnection();
                WriteReg(modbusClient, 332, targetPhase == 1 ? 1 : 2);
                // Restores enable from the input's current value, which may have changed during
                // the 5 s pause.
                WriteEnable(modbusClient, GetEnable());
                ApplyCachedPhase(targetPhase);
                Diagnose.Value = "OK";
                Fehler.Value = false;
                Verbunden.Value = true;
            }
            catch (Exception ex)
            {
                // On failure currentPhase stays unchanged, so automation can try again after the
                // lockout, and pendingEnable makes the timer or Execute rewrite the enable state.
                pendingEnable = true;
                Verbunden.Value = false;
                Fehler.Value = true;
                Diagnose.Value = "Umschaltung fehlgeschlagen: " + ex.Message;
            }
            finally
            {
                // Cleared in every case so that Execute's enable writes and phase automation
                // resume.
                phaseSwitchPending = false;
                CloseConnection(modbusClient);
            }
        }

        /// <summary>
        /// Updates the cached phase and its outputs without reading the device back; the next
        /// ReadMeasurements overwrites them from register 332.
        /// </summary>
        private void ApplyCachedPhase(int phase)
        {
            currentPhase = phase;
            AktuellePhase.Value = phase;
            PhasenInfo.Value = GetPhaseName(phase);
            LetzteUmschaltung.Value = string.Format("{0}-phasig @ {1:HH:mm:ss}", phase, DateTime.Now);
        }

        /// <summary>
        /// Any value other than 1 gets the 3-phase text.
        /// </summary>
        private static string GetPhaseName(int phase)
        {
            if (phase != 1)
            {
                return "3-phasig (~4-11 kW)";
            }
            return "1-phasig (~1,4 kW)";
        }

        /// <summary>
        /// Hysteresis between the two thresholds, with defaults of 3500 W and 4500 W. At 3 phases,
        /// 3000 W gives 1 and 4000 W stays 3. At 1 phase, 4000 W stays 1 and 5000 W gives 3. Values
        /// exactly on a threshold cause no change.
        /// </summary>
        private int DetectPhaseFromSurplus(double surplus)
        {
            double threshold1Phase = Schwelle_1PhasigW.HasValue ? Schwelle_1PhasigW.Value : 3500.0;
            double threshold3Phase = Schwelle_3PhasigW.HasValue ? Schwelle_3PhasigW.Value : 4500.0;
            if (surplus < threshold1Phase && currentPhase == 3)
            {
                return 1;
            }
            if (surplus > threshold3Phase && currentPhase == 1)
            {
                return 3;
            }
            return currentPhase;
        }

        // ── Messwerte ──────────────────────────────────────────────────────────────

        private void ReadMeasurements(ModbusClient c)
        {
            // Any read error is rethrown with a prefix, so Execute's catch reports it and counts
            // it as a failure.
            try
            {
                int[] statusRegisters = c.ReadInputRegisters(100, 1);
                if (statusRegisters != null && statusRegisters.Length >= 1)
                {
                    int status = GetU16(statusRegisters[0]);
                    AutoStatus.Value = status;
                    AutoStatusText.Value = GetStatusText(status);
                    // Laedt is true only for status 2.
                    Laedt.Value = status == 2;
                }

                int[] errorRegisters = c.ReadInputRegisters(107, 1);
                if (errorRegisters != null && errorRegisters.Length >= 1)
                {
                    int errorCode = GetU16(errorRegisters[0]);
                    Fehlercode.Value = errorCode;
                    FehlerText.Value = GetErrorText(errorCode);
                }

                // Three 32-bit values, low word first, stored without scaling.
                int[] voltageRegisters = c.ReadInputRegisters(108, 6);
                if (voltageRegisters != null && voltageRegisters.Length >= 6)
                {
                    SpannungL1V.Value = MakeU32(voltageRegisters[0], voltageRegisters[1]);
                    SpannungL2V.Value = MakeU32(voltageRegisters[2], voltageRegisters[3]);
                    SpannungL3V.Value = MakeU32(voltageRegisters[4], voltageRegisters[5]);
                }

                int[] currentRegisters = c.ReadInputRegisters(114, 6);
                if (currentRegisters != null && currentRegisters.Length >= 6)
                {
                    // Raw values are tenths of an ampere, so raw 163 becomes 16.3 A.
                    StromL1A.Value = Math.Round(MakeU32(currentRegisters[0], currentRegisters[1]) / 10.0, 1);
                    StromL2A.Value = Math.Round(MakeU32(currentRegisters[2], currentRegisters[3]) / 10.0, 1);
                    StromL3A.Value = Math.Round(MakeU32(currentRegisters[4], currentRegisters[5]) / 10.0, 1);
                }

                int[] powerRegisters = c.ReadInputRegisters(120, 2);
                if (powerRegisters != null && powerRegisters.Length >= 2)
                {
                    // Divided by 100 and rounded to whole watts, so raw 1,234,567 becomes 12346 W.
                    LeistungW.Value = Math.Round(MakeU32(powerRegisters[0], powerRegisters[1]) / 100.0, 0);
                }

                int[] totalEnergyRegisters = c.ReadInputRegisters(RegisterTotalEnergy, 2);
                if (totalEnergyRegisters != null && totalEnergyRegisters.Length >= 2)
                {
                    // Divided by 10, so raw 12345 becomes 1234.5 kWh.
                    GesamtenergieKWh.Value = Math.Round(MakeU32(totalEnergyRegisters[0], totalEnergyRegisters[1]) / 10.0, 1);
                }

                int[] sessionEnergyRegisters = c.ReadInputRegisters(RegisterSessionEnergy, 2);
                if (sessionEnergyRegisters != null && sessionEnergyRegisters.Length >= 2)
                {
                    SitzungsenergieKWh.Value = Math.Round(MakeU32(sessionEnergyRegisters[0], sessionEnergyRegisters[1]) / 360000.0, 3);
                }

                // Stays 0 when the register returns nothing, which makes both counts below 0.
                int phaseMask = 0;
                int[] phaseMaskRegisters = c.ReadInputRegisters(RegisterPhaseMask, 1);
                if (phaseMaskRegisters != null && phaseMaskRegisters.Length >= 1)
                {
                    phaseMask = GetU16(phaseMaskRegisters[0]);
                }

                // Each 3-bit group is counted on its own. For mask 15, the low group 7 gives 3 and
                // the high group 1 gives 1, so available phases is 3 and minPhases is 1.
                VerfuegbarePhasen.Value = Math.Max(CountPhasesInMask(phaseMask & 7), CountPhasesInMask((phaseMask >> 3) & 7));
                int minPhases = Math.Min(CountPhasesInMask(phaseMask & 7), CountPhasesInMask((phaseMask >> 3) & 7));

                // Counts phases drawing at least 1.0 A, using the current values just read, or the
                // previous values when that read came back short.
                int usedPhases = (StromL1A.Value >= 1.0 ? 1 : 0) + (StromL2A.Value >= 1.0 ? 1 : 0) + (StromL3A.Value >= 1.0 ? 1 : 0);
                // The mode register is decoded only when no soft switch is pending, so the
                // in-flight target phase is not overwritten.
                int[] phaseModeRegisters = c.ReadHoldingRegisters(332, 1);
                if (phaseModeRegisters != null && phaseModeRegisters.Length >= 1 && !phaseSwitchPending)
                {
                    int phaseMode = GetU16(phaseModeRegisters[0]);
                    string mode;
                    if (phaseMode == 1)
                    {
                        currentPhase = 1;
                        mode = "Fest 1-phasig";
                    }
                    else if (phaseMode == 2)
                    {
                        currentPhase = 3;
                        mode = "Fest 3-phasig";
                    }
                    else
                    {
                        // Any mode value other than 1 or 2 derives the phase from the smaller mask
                        // count; with mask 15 this gives 1.
                        currentPhase = minPhases == 1 ? 1 : 3;
                        mode = "Automatik";
                    }
                    AktuellePhase.Value = currentPhase;
                    string info = mode + ", Wallbox " + currentPhase + "-phasig";
                    // The vehicle's phase count is appended only while status shows charging.
                    if (Laedt.Value && usedPhases > 0)
                    {
                        info = info + ", Fahrzeug lädt " + usedPhases + "-phasig";
                    }
                    PhasenInfo.Value = info;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Lese-Fehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts set bits, e.g. 5 (binary 101) gives 2; callers pass values masked to three bits.
        /// </summary>
        private static int CountPhasesInMask(int mask)
        {
            int count = 0;
            while (mask != 0)
            {
                count += mask & 1;
                mask >>= 1;
            }
            return count;
        }
        /// <summary>
        /// Keeps the low 16 bits, so a sign-extended -1 becomes 65535.
        /// </summary>
        private static int GetU16(int raw)
        {
            return raw & 0xFFFF;
        }

        /// <summary>
        /// The low word comes first; low 0x5678 with high 0x1234 gives 0x12345678. Masking each
        /// word stops negative ints from spreading their sign into the result.
        /// </summary>
        private static uint MakeU32(int low, int high)
        {
            return (uint)(((high & 0xFFFF) << 16) | (low & 0xFFFF));
        }
        /// <summary>
        /// Status 0 and values outside 0–4 get different texts.
        /// </summary>
        private static string GetStatusText(int s)
        {
            switch (s)
            {
                case 0:
                    return "Unbekannt / Fehler";
                case 1:
                    return "Bereit – kein Fahrzeug";
                case 2:
                    return "Lädt";
                case 3:
                    return "Wartet auf Fahrzeug";
                case 4:
                    return "Ladung beendet";
                default:
                    return "Unbekannt";
            }
        }
        /// <summary>
        /// Unmapped codes are shown with their number, e.g. 5 gives "Fehler 5".
        /// </summary>
        private static string GetErrorText(int e)
        {
            switch (e)
            {
                case 0:
                    return "OK";
                case 1:
                    return "Fehlerstrom (FI)";
                case 3:
                    return "Phasenfehler";
                case 8:
                    return "Erdungsfehler";
                case 10:
                    return "Interner Fehler";
                default:
                    return "Fehler " + e;
            }
        }

        /// <summary>
        /// Resets only measurement and phase outputs; Diagnose, Verbunden, Fehler,
        /// LetzteUmschaltung and the license outputs keep their values.
        /// </summary>
        private void ClearMeasurements()
        {
            AutoStatus.Value = 0;
            AutoStatusText.Value = "";
            Laedt.Value = false;
            Fehlercode.Value = 0;
            FehlerText.Value = "";
            StromL1A.Value = 0.0;
            StromL2A.Value = 0.0;
            StromL3A.Value = 0.0;
            SpannungL1V.Value = 0.0;
            SpannungL2V.Value = 0.0;
            SpannungL3V.Value = 0.0;
            LeistungW.Value = 0.0;
            GesamtenergieKWh.Value = 0.0;
            SitzungsenergieKWh.Value = 0.0;
            AktuellePhase.Value = 0;
            PhasenInfo.Value = "";
            VerfuegbarePhasen.Value = 0;
        }
        private void StartSchedulerJob()
        {
            if (schedulerStarted || schedulerService == null)
            {
                return;
            }
            try
            {
                // The first tick comes 5 s after the chain starts; later ticks reschedule
                // themselves every 60 s.
                timerToken = schedulerService.InvokeIn(TimeSpan.FromSeconds(5.0), OnSchedulerTimerInternal);
                schedulerStarted = true;
            }
            catch
            {
                schedulerStarted = false;
            }
        }

        /// <summary>
        /// Exceptions from the license check or the pending writes are swallowed, and the finally
        /// block reschedules in all cases, so one failing tick does not end the chain.
        /// </summary>
        private void OnSchedulerTimerInternal()
        {
            try
            {
                CheckLicense();
                // The same condition RetryPendingInit uses, so a connection is opened only when
                // that method has something to write.
                bool needsDeferInit = ((pendingInit && licenseValid) || pendingEnable);
                if (needsDeferInit)
                {
                    TriggerMinimalApply();
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    timerToken = schedulerService.InvokeIn(TimeSpan.FromSeconds(60.0), OnSchedulerTimerInternal);
                }
                catch
                {
                    // The chain stops here until the next Execute call restarts it through
                    // StartSchedulerJob.
                    schedulerStarted = false;
                }
            }
        }

        /// <summary>
        /// Writes only pending init or enable values and reads nothing. It does nothing while a
        /// soft switch is pending and leaves failureCount unchanged.
        /// </summary>
        private void TriggerMinimalApply()
        {
            if (phaseSwitchPending)
            {
                return;
            }
            ModbusClient modbusClient = null;
            try
            {
                modbusClient = OpenConnection();
                RetryPendingInit(modbusClient);
                Verbunden.Value = true;
                Fehler.Value = false;
                Diagnose.Value = "OK";
            }
            catch (Exception ex)
            {
                Verbunden.Value = false;
                Fehler.Value = true;
                Diagnose.Value = "Initialisierung fehlgeschlagen: " + ex.Message;
            }
            finally
            {
                CloseConnection(modbusClient);
            }
        }
        // ═══════════════════════════════════════════════════════════════════════════
        //  Lizenzprüfung
        // ═══════════════════════════════════════════════════════════════════════════
        private void CheckLicense()
        {
            // True when a non-blank key is entered.
            bool flag = LizenzKey.HasValue && !string.IsNullOrWhiteSpace(LizenzKey.Value);
            // Retries a rejected non-blank key at most once per 60 s; a key already accepted is
            // not revalidated through this path.
            bool flag2 = !licenseKeyValid && flag && DateTime.Now - lastLicenseCheck >= TimeSpan.FromSeconds(60.0);
            // Validation runs when the key input changed this cycle, on the first call, or when
            // the retry window has opened.
            if (LizenzKey.WasSet || licenseCheckPending || flag2)
            {
                licenseCheckPending = false;
                lastLicenseCheck = DateTime.Now;
                string text = (LizenzKey.HasValue ? LizenzKey.Value : "");
                licenseKeyValid = App.Resources.A.m(text);
            }
            bool flag3 = IsTrialValid();
            // A valid key or a running trial is enough for a license.
            licenseValid = licenseKeyValid || flag3;
            LizenzGueltig.Value = licenseValid;
            if (licenseKeyValid)
            {
                LizenzStatus.Value = "Lizenz gültig";
                return;
            }
            if (flag3)
            {
                // Remaining trial hours are rounded up, so 3.2 h elapsed gives ceil(8.8) = 9; the
                // result never goes below 0.
                int num = (int)Math.Ceiling(12.0 - (DateTime.Now - firstStart).TotalHours);
                if (num < 0)
                {
                    num = 0;
                }
                LizenzStatus.Value = "Testzeitraum – noch " + num + " h";
                return;
            }
            // After the trial, separates a rejected key from no key at all.
            if (!string.IsNullOrWhiteSpace(LizenzKey.HasValue ? LizenzKey.Value : ""))
            {
                LizenzStatus.Value = "Ungültige Lizenz";
                return;
            }
            LizenzStatus.Value = "Testzeitraum abgelaufen – Lizenzschlüssel erforderlich";
        }

        /// <summary>
        /// Reads the first-start time once; when it is missing or fails to parse, the current time
        /// is stored in round-trip format so later instances reuse it.
        /// </summary>
        private bool IsTrialValid()
        {
            if (!firstStartLoaded)
            {
                string text = ReadPersist("ErsterStart");
                DateTime result;
                if (string.IsNullOrEmpty(text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                {
                    result = DateTime.Now;
                    WritePersist("ErsterStart", result.ToString("o"));
                }
                firstStart = result;
                firstStartLoaded = true;
            }
            // The trial is strictly shorter than 12 hours from first start.
            return DateTime.Now - firstStart < TimeSpan.FromHours(12.0);
        }

        /// <summary>
        /// Does nothing when t is null, stores null values as empty strings, and swallows
        /// CommunicationException.
        /// </summary>
        private void WritePersist(string key, string value)
        {
            try
            {
                t?.SetValue(this, key, value ?? "");
            }
            catch (CommunicationException)
            {
            }
        }

        /// <summary>
        /// Returns an empty string when t is null, when the stored value is null, or on
        /// CommunicationException; IsTrialValid treats that as no stored value.
        /// </summary>
        private string ReadPersist(string key)
        {
            try
            {
                return t?.GetValue(this, key) ?? "";
            }
            catch (CommunicationException)
            {
            }
            return "";
        }
    }
}
