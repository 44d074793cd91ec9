// Stand-in for Rewired: controllers are devices. ReInput holds the joystick list that the host (or a test) plugs
// and unplugs with Plug/Unplug, raising ControllerConnectedEvent/ControllerDisconnectedEvent; a joystick holds the
// button and axis values that are set on it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard = 0, Mouse = 1, Joystick = 2, Custom = 20 }

    public class ControllerStatusChangedEventArgs : EventArgs
    {
        public string name { get; }
        public int controllerId { get; }
        public ControllerType controllerType { get; }

        public ControllerStatusChangedEventArgs(string name, int controllerId, ControllerType controllerType)
        {
            this.name = name;
            this.controllerId = controllerId;
            this.controllerType = controllerType;
        }
    }

    public class Controller
    {
        public string name { get; protected set; }
        public int id { get; internal set; }
        public ControllerType type { get; protected set; }
    }

    public sealed class Axis
    {
        public float value { get; internal set; }
    }

    public class Joystick : Controller
    {
        readonly bool[] m_Buttons;
        readonly Axis[] m_Axes;
        readonly la m_Template;
        readonly bool m_DualShock4;

        /// <summary>A pad with axisCount axes and buttonCount buttons; a gamepad also offers the gamepad template
        /// (axes: left X, left Y, right X, right Y, left trigger, right trigger, d-pad X, d-pad Y; buttons: A, B, X, Y,
        /// left bumper, right bumper, back, start, left stick, right stick, C, Z, guide).</summary>
        public Joystick(string name, int axisCount, int buttonCount, bool isGamepad, bool isDualShock4 = false)
        {
            this.name = name;
            type = ControllerType.Joystick;
            m_Buttons = new bool[buttonCount];
            m_Axes = new Axis[axisCount];
            for (int i = 0; i < axisCount; i++)
                m_Axes[i] = new Axis();
            m_DualShock4 = isDualShock4;
            if (isGamepad)
                m_Template = new GamepadTemplate(this);
        }

        public int axisCount { get { return m_Axes.Length; } }
        public int buttonCount { get { return m_Buttons.Length; } }
        public IList<Axis> Axes { get { return m_Axes; } }

        public bool GetButton(int index) { return index >= 0 && index < m_Buttons.Length && m_Buttons[index]; }

        public void SetButton(int index, bool pressed) { m_Buttons[index] = pressed; }
        public void SetAxis(int index, float value) { m_Axes[index].value = Mathf.Clamp(value, -1f, 1f); }

        public T GetTemplate<T>() where T : class { return m_Template as T; }

        public T GetExtension<T>() where T : class { return m_DualShock4 ? new ControllerExtensions.DualShock4Extension() as T : null; }
    }

    public sealed class ReInputConfiguration
    {
        public bool alwaysUseUnityInput;
        public bool useXInput = true;
    }

    public sealed class ControllerHelper
    {
        internal readonly List<Joystick> m_Joysticks = new List<Joystick>();
        public IList<Joystick> Joysticks { get { return m_Joysticks.AsReadOnly(); } }
    }

    public static class ReInput
    {
        static int s_NextId;

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        public static ControllerHelper controllers { get; } = new ControllerHelper();
        public static ReInputConfiguration configuration { get; } = new ReInputConfiguration();

        /// <summary>Connects a joystick, as plugging it in does.</summary>
        public static void Plug(Joystick joystick)
        {
            joystick.id = s_NextId++;
            controllers.m_Joysticks.Add(joystick);
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.name, joystick.id, ControllerType.Joystick));
        }

        /// <summary>Disconnects a joystick, as pulling it out does.</summary>
        public static void Unplug(Joystick joystick)
        {
            if (controllers.m_Joysticks.Remove(joystick))
                ControllerDisconnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(joystick.name, joystick.id, ControllerType.Joystick));
        }
    }
}

namespace Rewired
{
    /// <summary>The extensions that some controllers offer beyond the common ones.</summary>
    public static class ControllerExtensions
    {
        public interface IDualShock4Extension {}

        internal sealed class DualShock4Extension : IDualShock4Extension {}
    }
}

namespace Rewired.Data
{
    /// <summary>Rewired's saved input configuration; the game only imports the namespace.</summary>
    public sealed class UserData {}
}
