/*
 * Drives a leather-scanning machine through a host adapter: it locates the line-scan camera,
 * applies scan parameters, switches light, vacuum, buzzer, pen output and power, and runs a
 * multi-band scan on a background thread. Most commands follow one handshake: clear
 * m_BatchRealized, tag the command with a fresh marker in m_MarkerToWait, send it, then poll
 * WaitEndOfbatch until HostMachAdapt_StatusChangedEvent sees that marker come back. The status
 * handler is attached lazily, guarded by m_HaveStatusEvent, and keeps m_MachineStatus as the
 * cached status the wait loops read. Open must succeed before a scan because it finds m_Camera;
 * StartScanneArea stores the scan layout in fields that ScanneArea consumes band by band before
 * ending through LeaveScanneArea.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.Collections;

using Cyravo.Pilot.Models.Machine;
using Cyravo.Pilot.Models.Machine.Update;
using Cyravo.Pilot.Models.Machine.Geometry;
using Cyravo.Pilot.Models.Machine.Parameters;

using I18N;
using CMachineControlLibrary;

namespace Cyravo.ScannerComp.ScanMachine
{
    public class ScanMachine
    {
        I18N.TextManagerBase m_translater = null;
        /// <summary>
        /// Callback target for traces, scan-state changes, error display, beam unlocking, band
        /// start and abort notices, and zone button presses.
        /// </summary>
        IScanMachine m_Parent;
        /// <summary>
        /// Starts at Waiting, the enum's zero value; writes go through the ScanMachineState
        /// property so the parent is told of each change.
        /// </summary>
        EScanState m_ScanMachineState;

        /// <summary>
        /// True while HostMachAdapt_StatusChangedEvent is attached; every += in this class is
        /// guarded by it so the handler is never attached twice. Close and LeaveScanneArea detach
        /// and clear it, and MachineConnexion clears it without detaching when the link is lost.
        /// </summary>
        bool m_HaveStatusEvent = false;

        /// <summary>
        /// Read by ScanneArea for every band to decide which end of the band the camera starts
        /// from.
        /// </summary>
        EScanMode m_ScanMode = EScanMode.Forward;
        /// <summary>
        /// Set by GetLineScanCameraParameters and still null until Open has succeeded; ScanBand and
        /// GotoCenterOfScanPosition dereference it.
        /// </summary>
        MToolCamera m_Camera = null;
        MTool m_Spot = null;

        /// <summary>
        /// Marker of the command currently being awaited; the status handler compares each incoming
        /// status marker against it.
        /// </summary>
        Marker m_MarkerToWait = null;
        /// <summary>
        /// Cleared just before a command is sent and set by the status handler when the matching
        /// marker arrives; WaitEndOfbatch returns success as soon as it turns true.
        /// </summary>
        bool m_BatchRealized = false;
        bool m_ScanBandOk = false;
        bool m_ScanAborted = false;
        bool m_ScanStopped = false;

        /// <summary>
        /// -1 means no error; 0 marks a caught exception, and other values are the codes set by the
        /// failing step, sometimes offset by the command that called WaitEndOfbatch.
        /// </summary>
        int m_ErrCode = -1;
        /// <summary>
        /// Returned once by ErrMess and then reset to this text.
        /// </summary>
        string m_ErrMess = "No error";

        /// <summary>
        /// Cached status written by the status handler and by each subscription; WaitEndOfbatch and
        /// the scan loop read this copy, which only stays current while the handler is attached.
        /// </summary>
        Status m_MachineStatus;

        Updater m_Updater;
        MInput m_ButtonZone1;
        MInput m_ButtonZone2;

        /// <summary>
        /// MinValue makes the first Buzz call never fall inside the 3 s debounce window.
        /// </summary>
        DateTime m_LastBuzzTime = DateTime.MinValue;

        // à ajuster si la table n'est pas alignée sur 0
        double m_OffsetTable1 = 0;

        /// <summary>
        /// These scan-layout fields are filled by StartScanneArea on the caller's thread and read
        /// by ScanneArea on the scan thread.
        /// </summary>
        double m_ScanStartX;
        double m_ScanStartY;
        int m_Table;
        int m_NbScanBands;
        int m_LengthInPixel;
        double m_ScanBandWidth;
        double m_ScanLength;
        double m_LogicalScanOffsetY;
        bool m_NeedValQuit;
        bool m_GotoParkPosition;

        /// <summary>
        /// Cached parameter collection; the LeatherScanMinX and LeatherScanNbEchantillon setters
        /// write through it, so it has to be assigned first, as SetScanSpeed and SetParameters do.
        /// </summary>
        MParameterCollection m_LeatherScanParameters;

        public string ScanVideoBoard
        {
            get
            {
                // Each scan-parameter getter re-reads LeatherScanParameters, which goes through
                // Machine.Get on every call, so a lost machine surfaces as an exception here.
                return LeatherScanParameters["VideoBoard"].Value;
            }
        }
        public string ScanCameraModel
        {
            get
            {
                return LeatherScanParameters["CameraModel"].Value;
            }
        }

        public double ScanResolutionX
        {
            get
            {                
                // Converted to millimetres by the parameter object; ScanResolutionY reads a
                // separate YResolution entry in the same unit.
                return LeatherScanParameters["PRM_SCAN_RESOL"].GetValueAsDouble("mm");
            }
        }

        public double ScanResolutionY
        {
            get
            {               
                return LeatherScanParameters["YResolution"].GetValueAsDouble("mm");
            }
        }

        public double ScanSpeed
        {
            get
            {               
                // Converted to metres per minute, the same unit SetScanSpeed writes with.
                return LeatherScanParameters["Speed"].GetValueAsDouble("m/min");
            }
        }

        private double ScanSpeedMax   
        {
            get
            {                
                // The maximum is stored as a string and parsed with the current culture;
                // SetScanSpeed clamps the requested speed to it.
                return double.Parse(LeatherScanParameters["Speed"].Max);
            }
        }

        public int ErrCode
        {
            get
            {
                return m_ErrCode;
            }
        }
        
        public string ErrMess
        {
            get
            {
                // Read-once: the first read after a failure returns the message and resets the
                // field, so a second read gives "No error". ErrCode is not reset by reading.
                string mess = m_ErrMess;
                m_ErrMess = "No error";
                return mess;
            }
        }        

        /// <summary>
        /// Clamped speed last applied by SetScanSpeed; ScanBand divides by it to size its timeout,
        /// so SetScanSpeed has to run before a scan.
        /// </summary>
        double LastScanSpeed
        {
            get;
            set;
        }

        public ScanMachine(IScanMachine parent)
        {
            m_Parent = parent;
            // Translated error texts for m_ErrMess all come from this instance.
            m_translater = CTraduction.GetInstance();
        }

        public bool Open()
        {
            m_Parent.Trace("====> ScMch Open");
            // Must be cleared before the connection thread starts: MachineConnexion is a do-while
            // on this flag, and with the field's initial true it would stop after one pass.
            m_DriverClose = false;
            
            // Without a line-scan camera and a scanner entity nothing else can run, so Open fails
            // before any event hook or thread is created.
            if (!GetLineScanCameraParameters())
                return false;

            // Seeds the cached status so the wait loops have a value before the status handler is
            // attached.
            m_MachineStatus = MachineStatus;

            // Zone start buttons and the Updater exist only on PLF views; on other machines these
            // fields stay null.
            if (IsPLF)
            {
                // boutons de départ des zones
                m_ButtonZone1 = Machine.Get(KnownEntity.LeatherScan_Start_Button_1) as MInput;
                m_ButtonZone2 = Machine.Get(KnownEntity.LeatherScan_Start_Button_2) as MInput;
                m_ButtonZone1.StateChangedEvent += new StateChangedDelegate(buttonZone1_StateChangedEvent);
                m_ButtonZone2.StateChangedEvent += new StateChangedDelegate(buttonZone2_StateChangedEvent);
                m_Updater = new Updater(Machine);
                m_Updater.StartUpdate();
            }

            // Background thread, so it does not keep the process alive; it polls the link every 3
            // s until Close.
            Thread thrMachine = new Thread(MachineConnexion);
            thrMachine.IsBackground = true;
            thrMachine.Start();
     
            m_Parent.Trace("<==== ScMch Open");
            return true;
        }

        /// <summary>
        /// Starts true so MachineConnexion only loops between an Open and the following Close.
        /// </summary>
        bool m_DriverClose = true;

        public void Close()
        {
            m_Parent.Trace("====> ScMch Close");
            // The connection thread is not stopped directly; it sees this flag after its current 3
            // s sleep and exits, so it may run one more poll.
            m_DriverClose = true;
          
            if (IsPLF && m_Updater != null)
            { 
                m_Updater.StopUpdate();
            }
            // on fait le désabonnement du machine status si le status a été mis
            if (m_HaveStatusEvent)
            {          
                // Removing a new delegate instance works because delegate equality compares target
                // and method, so this detaches the one attached earlier.
                HostMachAdapt.StatusChangedEvent -= new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_HaveStatusEvent = false;
            }
            m_Parent.Trace("<==== ScMch Close");
        }

        /// <summary>
        /// Link watchdog: every 3 s it calls Machine.GetStatus; an exception counts as a lost link,
        /// reports error 1 to the parent and repeats each cycle while the machine stays
        /// unreachable.
        /// </summary>
        private void MachineConnexion()
        {
            bool machinelost = false;
            do
            {
                Thread.Sleep(3000);

                try
                {
                    Machine.GetStatus();
                  
                    // Reattaches the status handler only when it had been attached at the moment
                    // the link was lost; if it was never attached, recovery leaves it for the next
                    // command to attach.
                    if (machinelost)
                    {
                        // abonnement dans le driver au event d'état de la machine 
                        HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);                      
                        m_MachineStatus = MachineStatus;
                        m_HaveStatusEvent = true;
                        machinelost = false;
                    }                    
                }
                catch
                {
                    // Remembers that a handler was attached so the recovery branch can restore it,
                    // then clears the flag so commands do not assume events are arriving.
                    if (m_HaveStatusEvent)
                    {
                        machinelost = true;
                    }
                    m_HaveStatusEvent = false;
                  
                    m_ErrCode = 1;
                    m_ErrMess = m_translater.GetString("CMachine lost");
                    m_Parent.Trace("<#####Error> ScMch : MachineConnexion Target lost");
                    m_Parent.AfficheMachineError(m_ErrCode, m_ErrMess);
                }
            }
            while (!m_DriverClose);
        }

        /// <summary>
        /// Applies a new scan speed through the marker handshake and records it in LastScanSpeed
        /// for ScanBand's timeout.
        /// </summary>
        public bool SetScanSpeed(double speed)
        {
            m_Parent.Trace("====> ScMch SetScanSpeed = "+speed);
            m_ErrCode = -1;

            // Attaching here, before the command, ensures the marker reply is not missed by
            // WaitEndOfbatch.
            if (!m_HaveStatusEvent)
            {
                // abonnement MachineStatus
                m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_MachineStatus = MachineStatus;
                m_HaveStatusEvent = true;
            }

            ArrayList tobeApply = new ArrayList();
            // Clamps to the parameter's maximum: with speed 25 and Max "20", LastScanSpeed and the
            // value sent are 20.
            LastScanSpeed = Math.Min(speed, ScanSpeedMax);
            m_LeatherScanParameters = LeatherScanParameters;
            MParameter newSpeed = m_LeatherScanParameters["Speed"];
            newSpeed.SetValue(LastScanSpeed.ToString(), "m/min");
            tobeApply.Add(m_LeatherScanParameters["Speed"]);

            // Up to three attempts, but only exceptions cause a retry; a busy machine or a batch
            // timeout returns false at once with the code set inside (60, or 40/20 from
            // WaitEndOfbatch).
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // WaitIdleState(10000) polls for about 10 s before giving up.
                    if (!WaitIdleState(10000))
                    {
                        m_ErrCode = 60;
                        m_ErrMess = m_translater.GetString("Can't set Scan speed");
                        m_Parent.Trace("<#####Error> ScMch :" + m_ErrCode + ": " + m_ErrMess);
                        m_Parent.Trace("<==== ScMch SetScanSpeed <<Error>>");
                        return false;
                    }

                    m_BatchRealized = false;                  
                    m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "ApplyParamSpeed");
                    m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                    Machine.ApplySettings(tobeApply, m_MarkerToWait);

                    if (!WaitEndOfbatch(10))
                    {
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't set Scan speed") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't set Scan speed");
                        m_Parent.Trace("<==== ScMch SetScanSpeed <<Error>>");
                        return false;
                    }
                    break;   
                }
                catch (Exception e)
                {
                    // Only the third consecutive exception is reported, with code 0 and the
                    // exception text.
                    if (i == 2)
                    {
                        m_ErrCode = 0;
                        m_ErrMess = m_translater.GetString("Can't set Scan speed") + ": " + e.Message;
                        m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                        m_Parent.Trace("<==== ScMch SetScanSpeed <<Error>>");
                        return false;
                    }
                }
            }
          
            m_Parent.Trace("<==== ScMch SetScanSpeed");
            return true;
        }

        /// <summary>
        /// Switches on vacuum for a table after enabling its vacuum error reporting, waiting only
        /// for the SetVacuum marker.
        /// </summary>
        public bool SetAspiOn(int table)
        {
            m_Parent.Trace("====> ScMch SetAspiOn table = " + table);
            m_ErrCode = -1;

            if (!m_HaveStatusEvent)
            {
                // abonnement MachineStatus
                m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_MachineStatus = MachineStatus;
                m_HaveStatusEvent = true;
            }

            m_BatchRealized = false;            
           
            // Two markers: the enable-errors command gets its own tag, but only m_MarkerToWait is
            // awaited, so its completion is not checked separately.
            Marker markerOn = Marker.GenMarker(TagManager.GetNextTag(), 0, "EnableVacuumError");      
            m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "SetAspiOn");
            m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
            try
            {
                Machine.EnableVacuumErrors(markerOn, table, true);
                Machine.SetVacuum(table, VacuumState.On, m_MarkerToWait);
               
                if (!WaitEndOfbatch(10))
                {
                    // WaitEndOfbatch has already set 40 (timeout) or 20 (machine error); adding 1
                    // gives 41 or 21, marking the vacuum step as the source.
                    m_ErrCode += 1;
                    m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't start vacuum") + ": ");
                    m_Parent.Trace("<#####Error> ScMch : Can't start vacuum");
                    m_Parent.Trace("<==== ScMch SetAspiOn <<Error>>");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_ErrCode = 0;
                m_ErrMess = m_translater.GetString("Can't start vacuum") + ": " + e.Message;
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                m_Parent.Trace("<==== ScMch SetAspiOn <<Error>>");
                return false;
            }
            m_Parent.Trace("<==== ScMch SetAspiOn");
            return true;
        }

        /// <summary>
        /// Sets the non-PLF pen output to value and waits for it; on PLF machines, or when the
        /// output is absent, it returns true without doing anything.
        /// </summary>
        bool SortiePenForFxExtended(bool value)
        {
            if (IsPLF)
                return true;

            // The output is looked up by its full name in the machine's output collection; a null
            // result skips the whole command.
            MOutput setPen = Machine.GetOutputs()["MobileSet1/OBJECT_IO_CDE_STYLO"];
            if (setPen != null)
            {             
                if (!WaitIdleState(10000))
                {
                    m_ErrCode = 62;
                    m_ErrMess = m_translater.GetString("Can't active/desactive pen");
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                    m_Parent.Trace("<==== ScMch SetPen <<Error>>");
                    return false;
                }

                m_BatchRealized = false;
                try
                {
                    if (value)
                    {
                        m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "ActiveSortiePen");
                        m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                        Machine.SetOutput(setPen, true, m_MarkerToWait);
                    }
                    else
                    {
                        m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "DesactiveSortiePen");
                        m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                        Machine.SetOutput(setPen, false, m_MarkerToWait);
                    }

                    if (!WaitEndOfbatch(10))
                    {
                        // Timeout or machine error becomes 42 or 22.
                        m_ErrCode += 2;
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't switch the pen") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't switch the light");
                        m_Parent.Trace("<==== ScMch SetLight <<Error>>");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    m_ErrCode = 0;
                    m_ErrMess = m_translater.GetString("Can't switch the light") + ": " + e.Message;
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                    m_Parent.Trace("<==== ScMch SetLight <<Error>>");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns the pen tool holder on or off through the marker handshake, using the same codes
        /// as SortiePenForFxExtended; with no pen holder it returns true without acting.
        /// </summary>
        bool SetPen(bool value)
        {
            m_Parent.Trace("====> ScMch SetPen = " + value.ToString());
            m_ErrCode = -1;
          
            // le stylo peut ne pas être présent
            if (PenHolder != null)
            { 
                if (!WaitIdleState(10000))
                { 
                    // 62 means the machine did not reach idle within about 10 s, so no command was
                    // sent.
                    m_ErrCode = 62;
                    m_ErrMess = m_translater.GetString("Can't active/desactive pen");
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                    m_Parent.Trace("<==== ScMch SetPen <<Error>>");
                    return false;
                }

                m_BatchRealized = false;                 
                try
                {                   
                    if (value)
                    {
                        m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "SetPenOn");
                        m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                        Machine.ToolOnOff(PenHolder.ToolHolderId, OnOff.ON, m_MarkerToWait);
                    }
                    else
                    {
                        m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "SetPenOff");
                        m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                        Machine.ToolOnOff(PenHolder.ToolHolderId, OnOff.OFF, m_MarkerToWait);
                    }

                    if (!WaitEndOfbatch(10))
                    {
                        // Timeout or machine error becomes 42 or 22, as for the pen output.
                        m_ErrCode += 2;
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't switch the pen") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't switch the light");
                        m_Parent.Trace("<==== ScMch SetLight <<Error>>");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    m_ErrCode = 0;
                    m_ErrMess = m_translater.GetString("Can't switch the light") + ": " + e.Message;
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                    m_Parent.Trace("<==== ScMch SetLight <<Error>>");
                    return false;
                }
            }
            m_Parent.Trace("<==== ScMch SetPen");

            return true;
        }

        HostMachineAdapter HostMachAdapt
        {
            get
            {
                // The adapter is fetched again on every access rather than stored.
                return HostMachineAdapter.GetInstance(true);
            }
        }
        
        bool HasMachine
        {
            get
            {
                // Machine already returns null when the adapter throws; this catch also covers
                // anything else that escapes, so PLF checks report false instead of throwing.
                try
                {
                    return (Machine != null);
                }
                catch
                {
                    return false;
                }
            }
        }

        MEntity ScannerEntity
        {
            get
            {
                // Every property below that touches scanner parameters goes through this lookup.
                return Machine.Get(KnownEntity.LeatherScan0);
            }
        }

        MToolHolder PenHolder
        {
            get
            {
                // Cast with as, so an entity of another type gives null just like a missing one.
                return Machine.Get(KnownEntity.PenTube) as MToolHolder;
            }
        }

        MParameterCollection LeatherScanParameters
        {
            get
            {
                return ScannerEntity.Parameters;
            }
        }

        int NbZones
        {
            get
            {
                // Count of usable logical working areas; StartScanneArea reads the X of the second
                // one for table offsets.
                return Machine.UsableLogicalWorkingAreas.Count;
            }
        }

        public IMachine Machine
        {
            get
            {
                try
                {              
                    // Any exception from the adapter yields null, so callers that dereference
                    // Machine without a check will fail with a null reference rather than the
                    // original error.
                    return HostMachAdapt.Machine;                    
                }
                catch
                {
                    return null;
                }
            }
        }

        public Status MachineStatus       
        {
            get
            {
                // Queries the machine each time, unlike the cached m_MachineStatus; used where a
                // fresh answer matters.
                return Machine.GetStatus();
            }
        }

        public bool IsPLF_SZ
        {
            get
            {       
                // Exact string comparison on the machine view; any other view makes IsPLF false
                // and skips the PLF-only steps.
                return HasMachine && Machine.MachineView == "PLF-SZ";
            }
        }

        public bool IsPLF_DZ
        {
            get
            {              
                return HasMachine && Machine.MachineView == "PLF-DZ";
            }
        }

        /// <summary>
        /// retourne vrai si vraie machine DZ (2 zones) mais avec un seul dezoomeur
        /// </summary>
        public bool IsTruePLF_DZ
        {
            get
            {
                // True only for a PLF-DZ view that also has exactly two usable working areas.
                return HasMachine && IsPLF_DZ && NbZones == 2;
            }
        }

        public bool IsPLF
        {
            get
            {
                return IsPLF_SZ || IsPLF_DZ;
            }
        }

        EScanState ScanMachineState
        {
            get
            {
                return m_ScanMachineState;
            }
            set
            {
                // Every assignment notifies the parent, even with an unchanged value; the pause
                // loop in ScanneArea therefore reports InPause every 500 ms.
                m_ScanMachineState = value;
                m_Parent.SetScanState(ScanMachineState);
            }
        }


        double LeatherScanOffsetX
        {
            get
            {             
                // Offsets read in millimetres; they are not used by the scan path in this class.
                return LeatherScanParameters["OffsetX"].GetValueAsDouble("mm");
            }
        }

        double LeatherScanOffsetY
        {
            get
            {               
                return LeatherScanParameters["OffsetY"].GetValueAsDouble("mm");
            }
        }

        double LeatherScanNbEchantillon
        {
            set
            {               
                // Writes through the cached collection, which SetParameters assigns just before;
                // the value is formatted with the current culture, e.g. 2048 becomes "2048".
                m_LeatherScanParameters["PRM_SCAN_NB_ECHANTILLON"].SetValue(value.ToString(), "");
            }
            get
            {                
                // Read back as an integer although the property is typed double.
                return LeatherScanParameters["PRM_SCAN_NB_ECHANTILLON"].GetValueAsInt(string.Empty);
            }
        }

        double LeatherScanMinX
        {
            set
            {               
                // Invariant formatting keeps the decimal point regardless of locale: 1234.5 is
                // written as "1234.5".
                m_LeatherScanParameters["PRM_SCAN_MIN_X"].SetValue(
                    value.ToString(NumberFormatInfo.InvariantInfo), "mm");
            }
            get
            {               
                return LeatherScanParameters["PRM_SCAN_MIN_X"].GetValueAsDouble("mm");
            }
        }

        public bool StopScan
        {
            get
            {
                // Pause request polled by ScanneArea before each band; WaitAbortOrResumeOnError
                // also writes it.
                return m_ScanStopped;
            }
            set
            {
                m_ScanStopped = value;
            }
        }

        public bool AbortScan
        {
            get
            {
                // Abort request polled between bands and while waiting for band data; the scan
                // thread ends through LeaveScanneArea when it sees it.
                return m_ScanAborted;
            }
            set
            {
                m_ScanAborted = value;
            }
        }

        public EScanMode ScanMode
        {
            get
            {
                return m_ScanMode;
            }
            set
            {
                // Forward starts band 0 at the low X end; Reverse starts band 0 at the high X end.
                m_ScanMode = value;
            }
        }

        public bool ScanBandOk
        {
            get
            {
                // Signals that data for the current band has arrived. Within this class it is only
                // cleared, so true can come only through this setter.
                return m_ScanBandOk;
            }
            set
            {
              
                m_Parent.Trace("<====> ScMch :******************ScanBandOk " + value.ToString());
                 m_ScanBandOk = value;
            }
        }

        /// <summary>
        /// Sets scanner light intensity through the marker handshake; a value above 0 counts as on,
        /// and 0 or less as off.
        /// </summary>
        public bool SetLight(double value)
        {
            m_Parent.Trace("====> ScMch SetLight = " + value);
            m_ErrCode = -1;
          
            if (!m_HaveStatusEvent)
            {
                // abonnement MachineStatus
                m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_MachineStatus = MachineStatus;
                m_HaveStatusEvent = true;
            }

            // The pen output is switched opposite to the light: off when lighting up, on when the
            // light goes out.
            if (value > 0)
            {
                SortiePenForFxExtended(false);
                m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "SetLightOn");
            }
            else
            {
                SortiePenForFxExtended(true);
                m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "SetLightOff");
            }
            m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
            try
            {
                m_BatchRealized = false;
                Machine.SetScannerLightIntensity(value, m_MarkerToWait);
                 
                if (!WaitEndOfbatch(10))
                {
                    // Timeout or machine error becomes 43 or 23.
                    m_ErrCode += 3;
                    m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't switch the light") + ": ");
                    m_Parent.Trace("<#####Error> ScMch : Can't switch the light");
                    m_Parent.Trace("<==== ScMch SetLight <<Error>>");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_ErrCode = 0;
                m_ErrMess = m_translater.GetString("Can't switch the light") + ": " + e.Message;
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                m_Parent.Trace("<==== ScMch SetLight <<Error>>");
                return false;
            }
            m_Parent.Trace("<==== ScMch SetLight");
            return true;
        }

        /// <summary>
        /// Sounds the PLF buzzer three times, 500 ms on and 500 ms off, waiting for the marker.
        /// </summary>
        public bool Buzz()
        {
            // Debounce: a call within 3 s of the last successful one returns true without beeping,
            // e.g. calls at 0 s and 2 s beep once.
            if (DateTime.Now - m_LastBuzzTime < TimeSpan.FromMilliseconds(3000)) 
                return true;

            m_Parent.Trace("====> ScMch Buzz");
            m_ErrCode = -1;
            // Non-PLF machines skip the beep but still record the time and return true.
            if (IsPLF) // on n'a qu'un seule buzzer sur les PLF
            {               
                if (!m_HaveStatusEvent)
                {
                    // abonnement MachineStatus
                    m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                    HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                    m_MachineStatus = MachineStatus;
                    m_HaveStatusEvent = true;
                }

                m_BatchRealized = false;              
                m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "Buzz");
                m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());

                try
                {                   
                    Machine.Beep(new TimeSpan(0, 0, 0, 0, 500), new TimeSpan(0, 0, 0, 0, 500), 3, m_MarkerToWait);
                   
                    if (!WaitEndOfbatch(10))
                    {                       
                        // Timeout or machine error becomes 44 or 24. Failure paths return before
                        // m_LastBuzzTime is updated, so a retry is not debounced.
                        m_ErrCode += 4;
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't activate the bell") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't buzz");
                        m_Parent.Trace("<==== ScMch Buzz <<Error>>");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    m_ErrCode = 0;
                    m_ErrMess = m_translater.GetString("Can't buzz") + ": " + e.Message;
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                    m_Parent.Trace("<==== ScMch Buzz <<Error>>");
                    return false;
                }
            }

            m_LastBuzzTime = DateTime.Now;
            m_Parent.Trace("<==== ScMch Buzz");
            return true;
        }
        
        /// <summary>
        /// Stores the scan layout, attaches the status handler and starts ScanneArea on a
        /// background thread, returning it so the caller can wait for it.
        /// </summary>
        public Thread StartScanneArea(
            int table,
            double startX,
            double startY,
            int nbScanBands,
            int lengthInPixel,
            double scanBandWidth,
            double scanLength,
            double logicalScanOffsetY,
            bool needValQuit,
            bool gotoParkPosition
            )
        {
            m_Parent.Trace("====> ScMch StartScanneArea");
            m_Parent.Trace("table = " + table);
            m_Parent.Trace("startX = " + startX);
            m_Parent.Trace("startY = " + startY);
            m_Parent.Trace("nbBands = " + nbScanBands);
            m_Parent.Trace("lengthInPixel = " + lengthInPixel);
            m_Parent.Trace("scanBandWidth = " + scanBandWidth);
            m_Parent.Trace("scanLength = " + scanLength);
            m_Parent.Trace("scanOffset = " + logicalScanOffsetY);
           
            m_Table = table;
            // Table 0 uses no offset; any other table takes the X origin of the second usable
            // working area, which SetParameters adds to ScanMinX.
            if (table == 0) 
            {
                m_OffsetTable1 = 0;
            }
            else 
            {
                MWorkingAreaCollection areas= Machine.UsableLogicalWorkingAreas;
                m_OffsetTable1 = areas[1].X;          
            }

            m_ScanStartX = startX;
            m_ScanStartY = startY;
            m_NbScanBands = nbScanBands;
            m_LengthInPixel = lengthInPixel;
            m_ScanBandWidth = scanBandWidth;
            m_ScanLength = scanLength;
            m_LogicalScanOffsetY = logicalScanOffsetY;
            m_NeedValQuit = needValQuit;
            m_GotoParkPosition = gotoParkPosition;

            // Attached before the thread starts so that markers from the first command are seen.
            if (!m_HaveStatusEvent)
            {
                // abonnement MachineStatus
                m_Parent.Trace("<====> ScMch : Abonnement MachineStatus");
                HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_MachineStatus = MachineStatus;
                m_HaveStatusEvent = true;
            }
                       
            Thread thrScan = new Thread(ScanneArea);
            thrScan.IsBackground = true;
            thrScan.Start();
                       
            m_Parent.Trace("<==== ScMch StartScanneArea");
            return thrScan;
        }

        /// <summary>
        /// Resumes a machine in error and, if asked or if it was in error, blocks until it is idle,
        /// polling every 500 ms with no timeout.
        /// </summary>
        public void ResumeOnError(bool waitIdleState)
        {
            m_Parent.Trace("====> ScMch ResumeOnError");
            
            if (MachineStatus.InError)
            {
                Machine.ResumeOnError();
                waitIdleState = true;
            }
            if (waitIdleState)
            {
                // With the handler attached the cached status is enough; otherwise the loop
                // queries the machine on each pass.
                if (m_HaveStatusEvent)
                {
                    while (!m_MachineStatus.InIdleState)
                        Thread.Sleep(500);
                }
                else
                {
                    while (!MachineStatus.InIdleState)
                        Thread.Sleep(500);
                }
            }
            m_Parent.Trace("<==== ScMch ResumeOnError");
        }

        /// <summary>
        /// Writes the camera's start X and sample count and applies both in one batch, with the
        /// same retry rules as SetScanSpeed.
        /// </summary>
        bool SetParameters(double startX, int nbEch, double offset)
        {           
            m_Parent.Trace("====> ScMch SetParameters ScanMinX = " + (startX + offset) + ", NbEch = " + nbEch);
          
            ArrayList tobeApply = new ArrayList();
            m_LeatherScanParameters = LeatherScanParameters;
            // The start position includes the table offset, e.g. startX 200 on a table whose area
            // X is 1500 gives ScanMinX 1700.
            LeatherScanMinX = startX + offset;
            tobeApply.Add(m_LeatherScanParameters["PRM_SCAN_MIN_X"]);
            LeatherScanNbEchantillon = nbEch;
            tobeApply.Add(m_LeatherScanParameters["PRM_SCAN_NB_ECHANTILLON"]);

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // 61 means the machine did not reach idle within about 10 s.
                    if (!WaitIdleState(10000))
                    {
                        m_ErrCode = 61;
                        m_ErrMess = m_translater.GetString("Can't set Scan parameters");
                        m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                        m_Parent.Trace("<==== ScMch SetParameters <<Error>>");
                        return false;
                    }
                  
                    m_BatchRealized = false;
                    m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "ApplyParamCamera");
                    m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                    Machine.ApplySettings(tobeApply, m_MarkerToWait);

                    if (!WaitEndOfbatch(10))
                    {
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't set Scan speed") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't set Scan speed");
                        m_Parent.Trace("<==== ScMch SetScanSpeed <<Error>>");
                        return false;
                    }
                    break;  
                }
                catch (Exception e)
                {
                    // Only the third consecutive exception is reported, with code 0.
                    if (i == 2)
                    {
                        m_ErrCode = 0;
                        m_ErrMess = m_translater.GetString("Can't set Scan parameters") + ": " + e.Message;
                        m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                        m_Parent.Trace("<==== ScMch SetParameters <<Error>>");
                        return false;
                    }
                }
            }
            m_Parent.Trace("<==== ScMch SetParameters");
            return true;
        }

        /// <summary>
        /// Sends the gantry to park on PLF machines, optionally buzzing first; on other machines it
        /// returns true without moving.
        /// </summary>
        public bool GotoParkPosition(bool withBuzz)
        {
            m_Parent.Trace("====> ScMch GotoParkPosition");
            m_ErrCode = -1;
            if (IsPLF)
            { 
                if (!m_HaveStatusEvent)
                {
                    // abonnement MachineStatus
                    m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                    HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                    m_MachineStatus = MachineStatus;
                    m_HaveStatusEvent = true;
                }
               
                // A failed buzz stops the command before any move is sent, leaving the buzz error
                // in place.
                if (withBuzz && !Buzz())
                    return false;

                m_BatchRealized = false;
                m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "GotoParkPosition");
                m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                try
                {
                    Machine.GotoParkPosition(m_MarkerToWait);
                    if (!WaitEndOfbatch(10))
                    {
                        // Timeout or machine error becomes 45 or 25.
                        m_ErrCode += 5;
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't go to park position") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't go to park position");
                        m_Parent.Trace("<==== ScMch GotoParkPosition <<Error>>");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    m_ErrCode = 0;
                    m_ErrMess = m_translater.GetString("Can't go to park position") + ": " + e.Message;
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                    m_Parent.Trace("<==== ScMch GotoParkPosition <<Error>>");
                    return false;
                }
            }

            m_Parent.Trace("<==== ScMch GotoParkPosition");
            return true;
        }

        /// <summary>
        /// Moves the camera tool to (posX, posY) on the given table and waits for completion;
        /// LeaveScanneArea uses it to end single-band PLF scans at the band's centre.
        /// </summary>
        bool GotoCenterOfScanPosition(int table, double posX, double posY)
        {
            m_Parent.Trace("====> ScMch GotoCenterOfScanPosition");
            m_ErrCode = -1;

            if (!m_HaveStatusEvent)
            {
                // abonnement MachineStatus
                m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_MachineStatus = MachineStatus;
                m_HaveStatusEvent = true;
            }

            try
            {
                m_BatchRealized = false;
               
                m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "GotoCenterOfScanPosition");
                m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());

                GeometryList geom = new GeometryList();

                // On PLF machines the geometry is bound to the table's cutting area; elsewhere the
                // default area is used.
                if(IsPLF)            
                    geom.CuttingAreaIndex = table;
               
                // Sequence: tool off, select the camera, off again, move to the point, then a
                // brief on/off at that position.
                geom.Add(new MToolOff());
                geom.Add(new MSelectTool(m_Camera.ToolId));
                geom.Add(new MToolOff());
                geom.Add(new MPoint(posX, posY));               
                geom.Add(new MToolOn());
                geom.Add(new MToolOff());             
                    
                Machine.DoGeometryAsync(geom, m_MarkerToWait);
            }
            catch (Exception e)
            {
                m_ErrCode = 0;
                m_ErrMess = m_translater.GetString("Can't send Scan geometry") + ": " + e.Message;
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                m_Parent.Trace("<==== ScMch GotoCenterOfScanPosition <<Error>>");
                return false;
            }

            // The wait sits outside the try, so only the send itself is covered by the exception
            // path with code 0.
            if (!WaitEndOfbatch(10))
            {
                // Timeout or machine error becomes 46 or 26.
                m_ErrCode += 6;
                m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("Can't go to center of scan position") + ": ");
                m_Parent.Trace("<#####Error> ScMch : Can't go to center of scan position");
                m_Parent.Trace("<==== ScMch GotoCenterOfScanPosition <<Error>>");
                return false;
            }

            m_Parent.Trace("<==== ScMch GotoCenterOfScanPosition");
            return true;
        }

        public bool SetPowerOn()
        {
            m_Parent.Trace("====> ScMch SetPowerOn");
            m_ErrCode = -1;
          
            // Acts only on PLF machines whose live status reports power off; in every other case
            // it returns true at once.
            if (IsPLF && !Machine.GetStatus().PowerOn)
            {
                if (!m_HaveStatusEvent)
                {
                    // abonnement MachineStatus
                    m_Parent.Trace("<****> ScMch : Abonnement MachineStatus");
                    HostMachAdapt.StatusChangedEvent += new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                    m_MachineStatus = MachineStatus;
                    m_HaveStatusEvent = true;
                }
               
                m_BatchRealized = false;
                m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "PowerOn");
                m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                try
                {
                    Machine.PowerOnOff(OnOff.ON, m_MarkerToWait);
                    if (!WaitEndOfbatch(10))
                    {
                        // Timeout or machine error becomes 47 or 27.
                        m_ErrCode += 7;
                        m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("PowerOn") + ": ");
                        m_Parent.Trace("<#####Error> ScMch : Can't PowerOn");
                        m_Parent.Trace("<==== ScMch PowerOn <<Error>>");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    m_ErrCode = 0; 
                    m_ErrMess = m_translater.GetString("Can't PowerOn") + ": " + e.Message;
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                    m_Parent.Trace("<==== ScMch PowerOn <<Error>>");
                    return false;
                }
            }

            m_Parent.Trace("<==== ScMch SetPowerOn");
            return true;
        }

        /// <summary>
        /// Scans the mounted tools for a line-scan camera and a spot tool, then checks that the
        /// scanner entity exists; codes 1, 2 and 3 distinguish lost machine, no entity and no
        /// camera.
        /// </summary>
        bool GetLineScanCameraParameters()
        {
            m_Parent.Trace("MachineView = " + Machine.MachineView);
            m_Parent.Trace("====> ScMch GetLineScanCameraParameters");
            m_ErrCode = -1;

            try
            {               
                // No break: if several tools match, the last line-scan camera and the last spot in
                // the collection are kept.
                foreach(MTool tool in Machine.MountedTools)
                {                                   
                    if (tool.ToolType == ToolType.Camera)
                    {
                        if (tool is MToolCamera)
                        {
                            MToolCamera toolCamera =(MToolCamera)tool;
                            if (toolCamera.CameraType == CameraType.LineScan)
                            {
                                m_Camera = toolCamera;
                            }
                        }
                    }
                    else if (tool.ToolType == ToolType.Spot)
                    {
                        m_Spot = tool;
                    }
                }
            }
            catch
            {
                m_ErrCode = 1;
                m_ErrMess = m_translater.GetString("CMachine lost");
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                m_Parent.Trace("<==== ScMch GetLineScanCameraParameters <<Error>>");
                return false;
            }
            // This lookup is outside the try, so a failure here propagates to Open instead of
            // giving code 1.
            if (ScannerEntity == null)
            {
                m_ErrCode = 2;
                m_ErrMess = m_translater.GetString("No scanner entity");
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                m_Parent.Trace("<==== ScMch GetLineScanCameraParameters <<Error>>");
                return false;
            }
            else
            {
                if (m_Camera == null)
                {
                    m_ErrCode = 3;
                    m_ErrMess = m_translater.GetString("No camera tool");
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                    m_Parent.Trace("<==== ScMch GetLineScanCameraParameters <<Error>>");
                    return false;
                }
            }
           
            m_Parent.Trace("<==== ScMch GetLineScanCameraParameters");
            return true;
        }

      
        void SendError()
        {
            // Passes the cached status, which the handler updates before starting this thread.
            m_Parent.MachineErrorDlg(m_MachineStatus);
        }

        /// <summary>
        /// Runs for each machine status change: decides whether the parent must be told of an
        /// error, completes the pending handshake when its marker appears, then caches the new
        /// status.
        /// </summary>
        private void HostMachAdapt_StatusChangedEvent(Status newStatus)
        {
            m_Parent.Trace("************>ScMch ** STATUS MACHINE = " + newStatus.State.ToString());
            bool sendError = false;
            switch (newStatus.State)
            {
                case MachineState.ProgramError:
                case MachineState.MachineError:
                    sendError = true;
                    break;
                case MachineState.Working:
                    // Leaving InError while a scan is running re-asserts Scanning so the parent
                    // sees the scan as active again.
                    if (m_MachineStatus.State == MachineState.InError && ScanMachineState == EScanState.Scanning)
                    {
                        ScanMachineState = EScanState.Scanning;
                    }
                    break;
                case MachineState.InError:
                    // Reports only the transition into InError; repeated InError statuses do not
                    // raise new errors.
                    if (m_MachineStatus.State != MachineState.InError)
                    {
                        m_MachineStatus = newStatus;
                        sendError = true;
                    }
                    break;
                case MachineState.TowerMovement:
                    sendError = true;
                    break;
                case MachineState.Disconnected:
                    sendError = true;
                    break;
                case MachineState.MachineFault:
                    sendError = true;
                    break;
            }
            // Only the first matching marker counts; m_BatchRealized stays true until the next
            // command clears it.
            if (!m_BatchRealized && m_MarkerToWait != null && newStatus.Marker != null &&
                 m_MarkerToWait.IsEqualTo(newStatus.Marker))
            {
                m_Parent.Trace("<*****> ScMch : StatusMachine Marker = " + newStatus.Marker.ToString());
                m_BatchRealized = true;
            }
            // Cached after the switch, because the Working and InError cases compare against the
            // previous status.
            m_MachineStatus = newStatus;
            if (sendError)
            {
                // Reported on a new thread so this handler returns without waiting for the
                // parent's MachineErrorDlg call.
                new Thread(SendError).Start();
            }   
        }

        /// <summary>
        /// Waits for idle using the cached status; timeout is in milliseconds, and -1 means wait
        /// with no limit.
        /// </summary>
        bool WaitIdleState(int timeout)
        {
            if (timeout == -1)
            {
                int i = 0;
                while (!m_MachineStatus.InIdleState)
                {
                    i++;
                    // In the unbounded mode every 10th pass, about every 5 s, the live status is
                    // checked too, in case the cached copy is stale.
                    if (i % 10 == 0 && MachineStatus.InIdleState)
                    {
                        return true;
                    }
                    Thread.Sleep(500);
                }
                return true;
            }
            else
            {
                // Converted to 500 ms polls: 10000 gives 20 polls, about 10 s; the final answer
                // comes from the live status, not the cached one.
                timeout /= 500;
                while (timeout-- > 0 && !m_MachineStatus.InIdleState)
                    Thread.Sleep(500);
                return MachineStatus.InIdleState;
            }
        }

        /// <summary>
        /// Permet de positionner un bouton dans l'un des 3 états possibles (On,Off ou Flasher)
        /// </summary>
        /// <param name="button"> Le bouton à positionner dans un nouvel état.</param>
        /// <param name="state"> L'état voulu.</param>
        /// <param name="lightOn"> Temps en ms pour l'état "on" dans le cas d'un flash.</param>
        /// <param name="lightOff"> Temps en ms pour l'état "off" dans le cas d'un flash.</param>
        /// <returns> True si l'action c'est bien passée. Sninon retourne False.</returns>
        /// 
        public bool ScanSetButtonState(int button, int state, int lightOn, int lightOff)
        {
            // Drives a zone start button's light; every call returns true, and a state value
            // outside ON, OFF and FLASH does nothing.
            m_Parent.Trace("====> ScMch ScanSetButtonState button " + button + " to " + state);

            switch (state)
            {
                case (int)EButtonState.ON:
                    // Any button value other than ZONE1 addresses the second zone's button.
                    Machine.SetLightState(button == (int)EButton.ZONE1 ? KnownEntity.LeatherScan_Start_Button_1 : KnownEntity.LeatherScan_Start_Button_2, LightState.On);
                    break;
                case (int)EButtonState.OFF:
                    Machine.SetLightState(button == (int)EButton.ZONE1 ? KnownEntity.LeatherScan_Start_Button_1 : KnownEntity.LeatherScan_Start_Button_2, LightState.Off);
                    break;
                case (int)EButtonState.FLASH:
                    // Flash timings are milliseconds, e.g. 500 and 500 give a one-second blink
                    // cycle.
                    TimeSpan on = new TimeSpan(0, 0, 0, 0, lightOn);
                    TimeSpan off = new TimeSpan(0, 0, 0, 0, lightOff);

                    Machine.SetLightState(button == (int)EButton.ZONE1 ? KnownEntity.LeatherScan_Start_Button_1 : KnownEntity.LeatherScan_Start_Button_2, LightState.Flashing, on, off);
                    break;
            }
            return true;
        }

        void buttonZone1_StateChangedEvent(MObject sender, EventArgs e)        
        {
            // Forwards the input's new state to the parent tagged as zone 1; buttonZone2 does the
            // same for zone 2.
            MInput button = sender as MInput;
            m_Parent.Trace("==========>ScMch ** Button1 : " + button.State.ToString());            
            m_Parent.ButtonState((int)EButton.ZONE1, button.State);          
        }

        void buttonZone2_StateChangedEvent(MObject sender, EventArgs e)
        {
            MInput button = sender as MInput;
            m_Parent.Trace("============>ScMch ** Button2 : " + button.State.ToString());
            m_Parent.ButtonState((int)EButton.ZONE2, button.State);
        }

        /// <summary>
        /// Attend la fin du batch
        /// </summary>
        /// <param name="timeout">Timeout en secondes</param>
        /// <returns></returns>
        bool WaitEndOfbatch(int timeout)
        {
            // Completes the marker handshake: true once the handler has set m_BatchRealized, false
            // with code 40 on timeout or code 20 as soon as the cached status is InError.
            m_Parent.Trace("====> ScMch WaitEndOfBatch : " + timeout);
           
            // Seconds become 50 ms ticks: 10 gives 200 ticks, about 10 s.
            timeout *= 20;      // a une boucle par 50 ms
            while (m_MachineStatus.State != MachineState.InError)
            {
                if (m_BatchRealized)
                {
                    m_Parent.Trace("<==== ScMch WaitEndOfBatch");
                    return true;
                }
                // While RazOk is false the tick count is raised and then lowered again, so the
                // timeout does not advance until it turns true.
                if (!m_MachineStatus.RazOk)
                {
                    timeout++;
                }
                Thread.Sleep(50);  // attend 50ms
                if (--timeout <= 0)
                {
                    m_ErrCode = 40;
                    m_ErrMess = m_translater.GetString("Machine timeout");
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                    m_Parent.Trace("<==== ScMch WaitEndOfBatch <<Error>>");
                    return false;
                }
            }
            // Reached only when the loop exits because the cached status is InError.
            m_ErrCode = 20;
            m_ErrMess = m_translater.GetString("Machine error");
            m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
            m_Parent.Trace("<==== ScMch WaitEndOfBatch <<Error>>");
            return false;
        }
              
        /// <summary>
        /// Sends one camera pass from start to end point on the given table and waits for it, with
        /// a timeout sized from band length and speed.
        /// </summary>
        bool ScanBand(
            int table,
            double p_StartX, 
            double p_StartY, 
            double p_EndX, 
            double p_EndY, 
            bool reverse, 
            bool restart)
        {            
            m_Parent.Trace("====> ScMch ScanBand");
            m_Parent.Trace("table = " + table);
            m_Parent.Trace("startX = " + p_StartX);
            m_Parent.Trace("startY = " + p_StartY);
            m_Parent.Trace("endX = " + p_EndX);
            m_Parent.Trace("endY = " + p_EndY);
            m_Parent.Trace("reverse = " + reverse.ToString());
            m_Parent.Trace("restart = " + restart.ToString());

            // The band is widened by 5 coordinate units at each end along its travel: forward
            // 100→1100 becomes 95→1105, reverse 1100→100 becomes 1105→95.
            int nbSkipedEch = 5; // on ajoute quelque echantillons de chaque coté car la tête de la caméra n'est pas au même endroit
            
            if (reverse)
            {
                p_StartX += nbSkipedEch;
                p_EndX -= nbSkipedEch;
            }
            else
            {
                p_StartX -= nbSkipedEch;
                p_EndX += nbSkipedEch;
            }

            GeometryList geom = new GeometryList();
           
            if (IsPLF)                
                geom.CuttingAreaIndex = table;
            
            geom.Add(new MToolOff());
           
            // A ToolId of -1 reports the camera as missing (code 3) before anything is sent.
            if (m_Camera.ToolId == -1)
            {
                m_ErrCode = 3;
                m_ErrMess = m_translater.GetString("No camera tool");
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                m_Parent.Trace("<==== ScMch ScanBand <<Error>>");
                return false;
            }
            else
            {
                // Camera selected, moved to the start with the tool off, switched on for the pass
                // to the end, then off.
                geom.Add(new MSelectTool(m_Camera.ToolId));
                geom.Add(new MPoint(p_StartX, p_StartY));
                geom.Add(new MToolOn());
                geom.Add(new MPoint(p_EndX, p_EndY));                
                geom.Add(new MToolOff());

                try
                {
                    m_BatchRealized = false;
                    m_MarkerToWait = Marker.GenMarker(TagManager.GetNextTag(), 0, "ScanBand");
                    m_Parent.Trace("<====> ScMch :MarkerToWait = " + m_MarkerToWait.ToString());
                    Machine.DoGeometryAsync(geom, m_MarkerToWait);
                }
                catch (Exception e)
                {
                    m_ErrCode = 0;
                    m_ErrMess = m_translater.GetString("Can't send Scan geometry") + ": " + e.Message;
                    m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                    m_Parent.Trace("<==== ScMch ScanBand <<Error>>");
                    return false;
                }
                
                // Travel time in seconds plus 15 s margin, assuming millimetres and metres per
                // minute: 3000 mm at 10 m/min gives 3/10*60 = 18, so 33 s.
                int timeout = (int)(m_ScanLength / 1000 / LastScanSpeed * 60) + 15;
                if (!WaitEndOfbatch(timeout))
                {
                    // Timeout or machine error becomes 48 or 28, which ScanneArea uses to tell a
                    // recoverable machine error from a fatal one.
                    m_ErrCode += 8;
                    m_ErrMess = m_ErrMess.Insert(0, m_translater.GetString("ScanBand not terminated int time") + ": ");
                    m_Parent.Trace("<#####Error> ScMch : ScanBand not terminated int time");
                    m_Parent.Trace("<==== ScMch ScanBand <<Error>>");
                    return false;                                
                }                
                m_Parent.Trace("<==== ScMch ScanBand");
                return true;
            }
        }
       
        void LeaveScanneArea(bool withBuzz, bool onError, bool afficheError)
        {
            // Ends the scan without a final centring move.
            LeaveScanneArea(withBuzz, onError, afficheError, false, 0, 0);
        }

        /// <summary>
        /// Ends a scan: publishes the final state, switches the light off, parks or centres if the
        /// machine is not in error, unlocks the beam, detaches the status handler, shows the error
        /// if requested and disables vacuum errors.
        /// </summary>
        void LeaveScanneArea(bool withBuzz, bool onError, bool afficheError, bool centerPos, double x, double y)
        {
            m_Parent.Trace("====> ScMch LeaveScanneArea" + (onError ? " on error" : ""));
            // Published first so the parent sees the end state before the slower cleanup steps
            // run.
            ScanMachineState = onError ? EScanState.TerminatedOnError : EScanState.Terminated;

            // Saved because SetLight resets m_ErrCode to -1 and the following moves may overwrite
            // both fields.
            int errCode = m_ErrCode;
            string errMess = m_ErrMess;            
            SetLight(0);
            if (!MachineStatus.InError)
            {
                // Parking takes precedence; the centring move is only used when parking is not
                // requested.
                if (m_GotoParkPosition)
                {
                    // A failed move turns a normal end into an error end, so it is displayed when
                    // afficheError is set.
                    onError |= !GotoParkPosition(withBuzz);
                }
                else if (centerPos)
                {
                    onError |= !GotoCenterOfScanPosition(m_Table, x, y);
                }
            }
            // unlock the beam
            m_Parent.Trace("Unlock beam");
            // Runs on every exit path, including when the machine is in error.
            m_Parent.UnlockBeam();

            if (m_HaveStatusEvent)
            {
                // désabonnement MachineStatus
                m_Parent.Trace("<****> ScMch : Désabonnement MachineStatus");
                HostMachAdapt.StatusChangedEvent -= new MachineStatusChangedDelegate(HostMachAdapt_StatusChangedEvent);
                m_HaveStatusEvent = false;
            }

            // A saved code of 0 (exception) shows whatever the cleanup steps left in the fields;
            // any other saved code shows the saved pair.
            if (afficheError && onError)
            {
                if (errCode == 0)
                {
                    m_Parent.AfficheMachineError(m_ErrCode, m_ErrMess);
                }
                else
                {
                    m_Parent.AfficheMachineError(errCode, errMess);
                }
            }

            // Sent without waiting for the marker and with exceptions ignored, so cleanup finishes
            // even when the machine is gone.
            Marker markerOff = Marker.GenMarker(TagManager.GetNextTag(), 0, "DisableVacuumError");
            try
            {
                Machine.EnableVacuumErrors(markerOff, m_Table, false);
            }
            catch
            {
            }
            m_Parent.Trace("<==== ScMch LeaveScanneArea");
        }
        
        /// <summary>
        /// Holds the scan thread after a machine error until it can continue; returns false only
        /// when the validation dialog is refused, after ending the scan.
        /// </summary>
        bool WaitAbortOrResumeOnError()
        {
            // on attend que la machine ait fini de bouger toute seule, OU que le client demande le stop
            m_ScanStopped = !m_NeedValQuit;
            // Without validation m_ScanStopped is forced true, so the thread waits until the scan
            // is aborted or StopScan is cleared from outside; with validation it waits for idle or
            // abort.
            while ((m_ScanStopped || !m_MachineStatus.InIdleState) && !m_ScanAborted)
                Thread.Sleep(1000);

            if (m_ScanAborted)
            {
                // After an abort the machine must still reach idle before returning; the caller
                // then sees m_ScanAborted and ends the scan.
                while (!m_MachineStatus.InIdleState)
                    Thread.Sleep(1000);
            }

            // valider validation (si besoin)
            if (!m_ScanAborted &&
                 m_NeedValQuit &&
                 new ValQuitDlg(
                        false,
                        m_translater.GetString("Validating the command."),
                        m_translater.GetString("Warning, a machine movement or actuator will take place..")).ShowDialog() != DialogResult.OK)
            {
                // Refusing the dialog ends the scan with a buzz but as a normal end, so no error
                // is displayed.
                m_Parent.Trace("<!!!!!!!!!> ScMch : ScannerArea terminated, in user abort");
                LeaveScanneArea(true, false, false);
                m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                return false;
            }
            // l'utilisateur a validé, on continue
            return true;
        }
        
        /// <summary>
        /// Scan thread body: applies camera parameters, then scans m_NbScanBands bands alternating
        /// direction and stepping Y by the band width, handling pause, abort, missing band data and
        /// recoverable machine errors, and always ends through LeaveScanneArea.
        /// </summary>
        private void ScanneArea()
        {
            try
            {
                m_Parent.Trace("====> ScMch ScanneArea");
                m_BatchRealized = false;
                bool restart = false;               
                // on positionne les paramètres de la camera
                if (!SetParameters(m_ScanStartX, m_LengthInPixel, m_OffsetTable1))
                {
                    // Parameter failure is reported to the parent as an initialisation abort
                    // before the scan ends with error display.
                    m_Parent.ActionAbort((int)EScanAction.ACTION_INIT);
                    LeaveScanneArea(false, true, true);
                    m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                    return;
                }
                // on calcule tous les points de départ et d'arrivé des bandes par avance (confort d'usage)
                double startX = m_ScanStartX;
                // Y is the centre line of the first band shifted by the logical offset, e.g. start
                // 0, width 100, offset 20 gives 30.
                double startY = m_ScanStartY + m_ScanBandWidth / 2 - m_LogicalScanOffsetY;
                double endX = startX + m_ScanLength;
                double endY = m_ScanStartY + m_ScanBandWidth / 2 - m_LogicalScanOffsetY;
                // The X midpoint and the first band's centre line, used as the final position for
                // single-band PLF scans.
                double lastEndX = (startX + endX) / 2;
                double lastEndY = startY;
                bool singleBandOnPLF = IsPLF && m_NbScanBands == 1; // s'il n'y a qu'une seule bande, c'est forcement la bande de l'autre coté
                for (int band = 0; band < m_NbScanBands; band++)  // pour chacune des bandes à scanner
                {
                    // A machine error left from the previous band must be resolved before the next
                    // band is sent.
                    if (m_MachineStatus.InError)
                    {
                        if (!WaitAbortOrResumeOnError())
                        {
                            return;
                        }
                    }
                    // en pause s'il le faut
                    while (m_ScanStopped && !m_ScanAborted)
                    {
                        ScanMachineState = EScanState.InPause;
                        Thread.Sleep(500);
                    }
                    // en abort s'il le faut (attendre la dernière bande), quitter
                    if (m_ScanAborted)
                    {
                        m_Parent.Trace("<!!!!!!!!!!> ScMch : ScanneArea  Aborted by supervisor");
                        LeaveScanneArea(true, false, true);
                        m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                        return;
                    }
                    
                    // on envoi la commande de scan bande suivante
                    ScanMachineState = EScanState.Scanning;
                    // Band 0 is sent without calling ActionStart; later bands and retried bands
                    // need the parent's approval first.
                    if ((band > 0) || restart)
                    {
                        restart = false;
                        m_ScanAborted = false;
                        if (!m_Parent.ActionStart(band))
                        {
                            LeaveScanneArea(true, true, false);
                            m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                            return;
                        }
                    }
                    m_Parent.Trace("<====> ScMch :Band " + band);
                    m_ScanBandOk = false;
                    bool bandScanned;
                    // Forward sends even bands start to end and odd bands back; Reverse swaps
                    // this, e.g. band 0 runs from endX to startX.
                    if (ScanMode == EScanMode.Reverse)
                    {
                        if (band % 2 != 0)
                        {
                            bandScanned = ScanBand(m_Table, startX, startY, endX, endY, false, restart);
                        }
                        else
                        {
                            bandScanned = ScanBand(m_Table, endX, endY, startX, startY, true, restart);
                        }
                    }
                    else
                    {
                        if (band % 2 == 0)
                        {
                            bandScanned = ScanBand(m_Table, startX, startY, endX, endY, false, restart);
                        }
                        else
                        {
                            bandScanned = ScanBand(m_Table, endX, endY, startX, startY, true, restart);
                        }
                    }
                  
                    if (bandScanned)
                    {
                        m_Parent.Trace("<<<ScannerArea>>> ScMch : CMachine band Ok");                        
                        // Y advances only after a successful band, so a retried band reuses the
                        // same line.
                        startY += m_ScanBandWidth; 
                        endY += m_ScanBandWidth;                                      
                        // on attend les échantillons basler (un petit temps pour ne pas bloquer sur les petits scan)
                        int cnt = 220;
                        // Allows 220 ticks of 50 ms, about 11 s, for band data to arrive; an abort
                        // during the wait ends the scan at once.
                        while (!m_ScanBandOk && (cnt > 0))
                        {
                            if (m_ScanAborted)
                            {
                                m_Parent.Trace("<!!!!!!!!!!> ScMch : ScanneArea  Aborted by supervisor");
                                LeaveScanneArea(true, false, true, singleBandOnPLF, lastEndX, lastEndY);
                                m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                                return;
                            }
                            Thread.Sleep(50);
                            cnt--;
                        }
                        // An expired wait is fatal: code 4, a fatal abort to the parent, and the
                        // scan ends with error display.
                        if (cnt == 0)
                        {
                            m_ErrCode = 4;
                            m_ErrMess = m_translater.GetString("Band not received");
                            m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                            m_Parent.Trace("<!!!!!!!!!!> ScMch : ScannerArea terminated, Basler band not receive in time, ");
                            m_Parent.ActionAbort((int)EScanAction.ACTION_FATAL);
                            LeaveScanneArea(true, true, true, singleBandOnPLF, lastEndX, lastEndY);
                            m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                            return;
                        }
                        m_ScanBandOk = false;
                        m_Parent.Trace("<<<ScannerArea>>> ScMch : Basler band Ok");
                    }
                    else
                    {
                        // A failed band without a machine error, such as a timeout, cannot be
                        // retried, so the scan ends with code 5.
                        if (!m_MachineStatus.InError)
                        {
                            // erreur non récupérable (error2)

                            m_Parent.ActionAbort((int)EScanAction.ACTION_FATAL);
                            m_ErrCode = 5;
                            m_ErrMess = m_translater.GetString("Scan not terminated");
                            m_Parent.Trace("<!!!!!!!!!!> ScMch : ScannerArea terminated, in CMachine Error2");
                            m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess);
                            LeaveScanneArea(true, true, true);
                            m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                            return;
                        }                       
                        // The machine failed after the band data already arrived, so once resumed
                        // the loop moves on to the next band.
                        if (m_ScanBandOk)
                        {
                            // erreur récupérable mais la soft est déjà passé à la suivante
                            m_Parent.Trace("<!!!!!!!!!!> ScMch : CMachine Error, but the band is Ok, waiting resume to continue");
                            if (!WaitAbortOrResumeOnError())
                            {
                                return;
                            }
                        }
                        else
                        {
                            // erreur récupérable, mais on peut resuivre la bande suivante                            
                            m_Parent.ActionAbort(band);
                            // A machine error on the first band ends the scan without an error
                            // display instead of retrying it.
                            if (band == 0)
                            {
                                m_Parent.Trace("<!!!!!!!!!!> ScMch : ScannerArea terminated, in CMachine Error on first band");
                                LeaveScanneArea(true, true, false);
                                m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                                return;
                            }
                            if (!WaitAbortOrResumeOnError())
                            {
                                return;
                            }
                            restart = true;                           
                            // Decrementing before the loop's increment reruns the same band index,
                            // and restart makes ActionStart run for it again.
                            band--; // la fameuse bande buguée
                        }
                    }
                }

                // fin des bandes
                LeaveScanneArea(false, false, true, singleBandOnPLF, lastEndX, lastEndY);
            }
            catch (Exception e)
            {
                // The abort notice is guarded so an exception from the parent cannot skip the
                // cleanup below.
                try
                {
                    m_Parent.ActionAbort((int)EScanAction.ACTION_FATAL);
                }
                catch
                {
                }
                m_ErrCode = 0;
                m_ErrMess = m_translater.GetString("Can't Scan") + ": " + e.Message;
                m_Parent.Trace("<#####Error> ScMch : " + m_ErrCode + ": " + m_ErrMess + ": " + e.StackTrace);
                LeaveScanneArea(true, true, true);
                m_Parent.Trace("<==== ScMch ScanneArea <<Error>>");
                return;
            }
            m_Parent.Trace("<==== ScannerArea terminated normaly");
        }
       
        /// <summary>
        /// Scan states published to the parent through ScanMachineState; Waiting is the initial
        /// value.
        /// </summary>
        public enum EScanState
        {
            Waiting = 0,
            InPause = 1,
            InError = 2,
            Scanning = 3,
            Terminated = 4,
            TerminatedOnError = 5,
        }

        /// <summary>
        /// Band direction order used by ScanneArea, set through ScanMode.
        /// </summary>
        public enum EScanMode
        {
            Forward = 0, 
            Reverse = 1
        }

       
    }
}
