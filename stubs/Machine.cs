// Stand-in for the maker's library Cyravo.Pilot.Models.Machine (no registry serves it): only the members that
// ScanMachine calls, written from its callers. The machine itself is the device stand-in of StandInMachine.cs.
using System;
using System.Collections.Generic;
using System.Collections;
using Cyravo.Pilot.Models.Machine.Geometry;
using Cyravo.Pilot.Models.Machine.Parameters;

namespace Cyravo.Pilot.Models.Machine
{
    public delegate void MachineStatusChangedDelegate(Status newStatus);

    public delegate void StateChangedDelegate(MObject sender, EventArgs e);

    public enum KnownEntity { LeatherScan0, PenTube, LeatherScan_Start_Button_1, LeatherScan_Start_Button_2 }

    public enum ToolType { Camera, Spot }

    public enum CameraType { LineScan }

    public enum OnOff { ON, OFF }

    public enum VacuumState { On }

    public enum LightState { On, Off, Flashing }

    public enum MachineState { Idle, Working, InError, ProgramError, MachineError, TowerMovement, Disconnected, MachineFault }

    /// <summary>
    /// The host's link to the machine: Connect and Disconnect play the host finding and losing it.
    /// </summary>
    public class HostMachineAdapter
    {
        static HostMachineAdapter s_Instance;
        IMachine m_Machine;

        public event MachineStatusChangedDelegate StatusChangedEvent;

        public static HostMachineAdapter GetInstance(bool create)
        {
            if (s_Instance == null && create)
            {
                s_Instance = new HostMachineAdapter();
            }
            return s_Instance;
        }

        public IMachine Machine
        {
            get
            {
                if (m_Machine == null)
                {
                    throw new InvalidOperationException("No machine connected");
                }
                return m_Machine;
            }
        }

        public void Connect(IMachine machine)
        {
            m_Machine = machine;
        }

        /// <summary>
        /// The connection is lost: no machine, and the status subscriptions are gone with it.
        /// </summary>
        public void Disconnect()
        {
            m_Machine = null;
            StatusChangedEvent = null;
        }

        internal void Report(IMachine sender, Status newStatus)
        {
            MachineStatusChangedDelegate handler = StatusChangedEvent;
            if (sender == m_Machine && handler != null)
            {
                handler(newStatus);
            }
        }
    }

    public interface IMachine
    {
        Status GetStatus();
        string MachineView { get; }
        List<MTool> MountedTools { get; }
        MEntity Get(KnownEntity entity);
        MOutputCollection GetOutputs();
        MWorkingAreaCollection UsableLogicalWorkingAreas { get; }
        void ApplySettings(ArrayList settings, Marker marker);
        void EnableVacuumErrors(Marker marker, int table, bool enable);
        void SetVacuum(int table, VacuumState state, Marker marker);
        void SetOutput(MOutput output, bool value, Marker marker);
        void ToolOnOff(int toolHolderId, OnOff state, Marker marker);
        void SetScannerLightIntensity(double intensity, Marker marker);
        void Beep(TimeSpan on, TimeSpan off, int count, Marker marker);
        void DoGeometryAsync(GeometryList geometry, Marker marker);
        void ResumeOnError();
        void GotoParkPosition(Marker marker);
        void PowerOnOff(OnOff state, Marker marker);
        void SetLightState(KnownEntity entity, LightState state);
        void SetLightState(KnownEntity entity, LightState state, TimeSpan on, TimeSpan off);
    }

    public class Status
    {
        public Status(MachineState state, Marker marker, bool powerOn, bool razOk)
        {
            State = state;
            Marker = marker;
            PowerOn = powerOn;
            RazOk = razOk;
        }

        public MachineState State { get; }
        public Marker Marker { get; }
        public bool PowerOn { get; }
        public bool RazOk { get; }
        public bool InError => State == MachineState.InError;
        public bool InIdleState => State == MachineState.Idle;
    }

    public class Marker
    {
        readonly int m_Tag;
        readonly string m_Name;

        Marker(int tag, string name)
        {
            m_Tag = tag;
            m_Name = name;
        }

        public static Marker GenMarker(int tag, int subTag, string name)
        {
            return new Marker(tag, name);
        }

        public bool IsEqualTo(Marker other)
        {
            return other != null && other.m_Tag == m_Tag && other.m_Name == m_Name;
        }

        public override string ToString()
        {
            return m_Name + "(" + m_Tag + ")";
        }
    }

    public class MObject
    {
    }

    public class MEntity : MObject
    {
        internal readonly MParameterCollection m_Parameters = new MParameterCollection();

        /// <summary>
        /// A copy of the entity's parameters: a changed value reaches the machine through ApplySettings.
        /// </summary>
        public MParameterCollection Parameters
        {
            get
            {
                MParameterCollection copy = new MParameterCollection();
                foreach (MParameter parameter in m_Parameters)
                {
                    copy.Add(new MParameter(parameter.Name, parameter.Value, parameter.Max));
                }
                return copy;
            }
        }
    }

    public class MToolHolder : MEntity
    {
        public int ToolHolderId { get; set; }
    }

    public class MTool : MObject
    {
        public MTool(ToolType toolType, int toolId)
        {
            ToolType = toolType;
            ToolId = toolId;
        }

        public ToolType ToolType { get; }
        public int ToolId { get; }
    }

    public class MToolCamera : MTool
    {
        public MToolCamera(int toolId, CameraType cameraType) : base(ToolType.Camera, toolId)
        {
            CameraType = cameraType;
        }

        public CameraType CameraType { get; }
    }

    public class MInput : MEntity
    {
        internal volatile bool m_Level;

        public bool State { get; private set; }

        public event StateChangedDelegate StateChangedEvent;

        internal void Poll()
        {
            if (m_Level != State)
            {
                State = m_Level;
                StateChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class MOutput : MObject
    {
        public MOutput(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool State { get; internal set; }
    }

    public class MOutputCollection
    {
        readonly Dictionary<string, MOutput> m_Outputs = new Dictionary<string, MOutput>();

        public MOutput this[string name]
        {
            get
            {
                MOutput output;
                return m_Outputs.TryGetValue(name, out output) ? output : null;
            }
        }

        internal void Add(MOutput output)
        {
            m_Outputs.Add(output.Name, output);
        }
    }

    public class MWorkingArea
    {
        public MWorkingArea(double x)
        {
            X = x;
        }

        public double X { get; }
    }

    public class MWorkingAreaCollection : List<MWorkingArea>
    {
    }
}
