// Stand-in for the cutting machine, a device that is not rebuilt: a plain IMachine that runs each command carrying
// a Marker in order on one worker thread, reports through HostMachineAdapter a working status, then an idle status
// carrying that command's Marker, and keeps what the commands set so that a caller can read it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Cyravo.Pilot.Models.Machine.Geometry;
using Cyravo.Pilot.Models.Machine.Parameters;

namespace Cyravo.Pilot.Models.Machine
{
    public class StandInMachine : IMachine
    {
        public const string PenOutput = "MobileSet1/OBJECT_IO_CDE_STYLO";

        readonly object m_Lock = new object();
        readonly Queue<KeyValuePair<Marker, Action>> m_Commands = new Queue<KeyValuePair<Marker, Action>>();
        readonly MOutputCollection m_Outputs = new MOutputCollection();
        Status m_Status = new Status(MachineState.Idle, null, false, true);
        bool m_PowerOn;

        /// <param name="view">"PLF-SZ", "PLF-DZ" (two usable working areas) or another view (with the pen output)</param>
        public StandInMachine(string view)
        {
            MachineView = view;
            MountedTools = new List<MTool> { new MTool(ToolType.Spot, 2), new MToolCamera(3, CameraType.LineScan) };
            UsableLogicalWorkingAreas = new MWorkingAreaCollection { new MWorkingArea(0) };
            if (view == "PLF-DZ")
            {
                UsableLogicalWorkingAreas.Add(new MWorkingArea(1800));
            }
            else if (view != "PLF-SZ")
            {
                m_Outputs.Add(new MOutput(PenOutput));
            }
            MEntity scanner = new MEntity();
            scanner.m_Parameters.Add(new MParameter("VideoBoard", "LineScanBoard", null));
            scanner.m_Parameters.Add(new MParameter("CameraModel", "LineScan4K", null));
            scanner.m_Parameters.Add(new MParameter("PRM_SCAN_RESOL", "0.5", null));
            scanner.m_Parameters.Add(new MParameter("YResolution", "0.5", null));
            scanner.m_Parameters.Add(new MParameter("Speed", "10", "30"));
            scanner.m_Parameters.Add(new MParameter("OffsetX", "0", null));
            scanner.m_Parameters.Add(new MParameter("OffsetY", "0", null));
            scanner.m_Parameters.Add(new MParameter("PRM_SCAN_NB_ECHANTILLON", "0", null));
            scanner.m_Parameters.Add(new MParameter("PRM_SCAN_MIN_X", "0", null));
            Entities[KnownEntity.LeatherScan0] = scanner;
            Entities[KnownEntity.LeatherScan_Start_Button_1] = new MInput();
            Entities[KnownEntity.LeatherScan_Start_Button_2] = new MInput();

            Thread worker = new Thread(Work);
            worker.IsBackground = true;
            worker.Start();
        }

        public string MachineView { get; }
        public List<MTool> MountedTools { get; }
        public MWorkingAreaCollection UsableLogicalWorkingAreas { get; }
        public Dictionary<KnownEntity, MEntity> Entities { get; } = new Dictionary<KnownEntity, MEntity>();

        // what the commands set
        public Dictionary<int, bool> VacuumErrors { get; } = new Dictionary<int, bool>();
        public Dictionary<int, VacuumState> Vacuum { get; } = new Dictionary<int, VacuumState>();
        public Dictionary<int, OnOff> ToolHolders { get; } = new Dictionary<int, OnOff>();
        public Dictionary<KnownEntity, LightState> Lights { get; } = new Dictionary<KnownEntity, LightState>();
        public double LightIntensity { get; private set; }
        public int Beeps { get; private set; }
        public double HeadX { get; private set; }
        public double HeadY { get; private set; }
        public bool Parked { get; private set; }

        public Status GetStatus()
        {
            lock (m_Lock)
            {
                return m_Status;
            }
        }

        public MEntity Get(KnownEntity entity)
        {
            MEntity found;
            return Entities.TryGetValue(entity, out found) ? found : null;
        }

        public MOutputCollection GetOutputs()
        {
            return m_Outputs;
        }

        public void ApplySettings(ArrayList settings, Marker marker)
        {
            Run(marker, () =>
            {
                foreach (MParameter setting in settings)
                {
                    foreach (MEntity entity in Entities.Values)
                    {
                        if (entity.m_Parameters.Contains(setting.Name))
                        {
                            entity.m_Parameters[setting.Name].SetValue(setting.Value, string.Empty);
                        }
                    }
                }
            });
        }

        public void EnableVacuumErrors(Marker marker, int table, bool enable)
        {
            Run(marker, () => VacuumErrors[table] = enable);
        }

        public void SetVacuum(int table, VacuumState state, Marker marker)
        {
            Run(marker, () => Vacuum[table] = state);
        }

        public void SetOutput(MOutput output, bool value, Marker marker)
        {
            Run(marker, () => output.State = value);
        }

        public void ToolOnOff(int toolHolderId, OnOff state, Marker marker)
        {
            Run(marker, () => ToolHolders[toolHolderId] = state);
        }

        public void SetScannerLightIntensity(double intensity, Marker marker)
        {
            Run(marker, () => LightIntensity = intensity);
        }

        public void Beep(TimeSpan on, TimeSpan off, int count, Marker marker)
        {
            Run(marker, () => Beeps += count);
        }

        public void DoGeometryAsync(GeometryList geometry, Marker marker)
        {
            Run(marker, () =>
            {
                foreach (MPoint point in geometry.FindAll(element => element is MPoint))
                {
                    HeadX = point.X;
                    HeadY = point.Y;
                    Parked = false;
                }
            });
        }

        public void GotoParkPosition(Marker marker)
        {
            Run(marker, () => Parked = true);
        }

        public void PowerOnOff(OnOff state, Marker marker)
        {
            Run(marker, () => m_PowerOn = state == OnOff.ON);
        }

        public void SetLightState(KnownEntity entity, LightState state)
        {
            Lights[entity] = state;
        }

        public void SetLightState(KnownEntity entity, LightState state, TimeSpan on, TimeSpan off)
        {
            Lights[entity] = state;
        }

        /// <summary>
        /// Puts the machine into an error state: what is queued is dropped, and it takes no command until ResumeOnError.
        /// </summary>
        public void SetError(MachineState state)
        {
            lock (m_Lock)
            {
                m_Commands.Clear();
                Report(state, null);
            }
        }

        public void ResumeOnError()
        {
            lock (m_Lock)
            {
                Report(MachineState.Idle, null);
            }
        }

        public void PressStartButton(KnownEntity button, bool pressed)
        {
            ((MInput)Entities[button]).m_Level = pressed;
        }

        void Run(Marker marker, Action command)
        {
            lock (m_Lock)
            {
                if (m_Status.State == MachineState.Idle || m_Status.State == MachineState.Working)
                {
                    m_Commands.Enqueue(new KeyValuePair<Marker, Action>(marker, command));
                    Monitor.Pulse(m_Lock);
                }
            }
        }

        void Work()
        {
            lock (m_Lock)
            {
                while (true)
                {
                    while (m_Commands.Count == 0)
                    {
                        Monitor.Wait(m_Lock);
                    }
                    KeyValuePair<Marker, Action> command = m_Commands.Dequeue();
                    Report(MachineState.Working, null);
                    command.Value();
                    Report(MachineState.Idle, command.Key);
                }
            }
        }

        void Report(MachineState state, Marker marker)
        {
            m_Status = new Status(state, marker, m_PowerOn, true);
            HostMachineAdapter.GetInstance(true).Report(this, m_Status);
        }
    }
}
