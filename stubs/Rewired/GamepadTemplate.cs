// Stand-in for Rewired: the gamepad template, the same layout over every gamepad (the game names the interface `la`).
using UnityEngine;

namespace Rewired
{
    public interface IControllerTemplateAxis { float value { get; } }

    public interface IControllerTemplateButton { bool value { get; } }

    public interface IControllerTemplateDPad { Vector2 value { get; } }

    public interface IControllerTemplateThumbStick
    {
        IControllerTemplateAxis horizontal { get; }
        IControllerTemplateAxis vertical { get; }
        IControllerTemplateButton press { get; }
    }

    public interface la
    {
        IControllerTemplateThumbStick leftStick { get; }
        IControllerTemplateThumbStick rightStick { get; }
        IControllerTemplateDPad dPad { get; }
        IControllerTemplateAxis leftTrigger { get; }
        IControllerTemplateAxis rightTrigger { get; }
        IControllerTemplateButton actionBottomRow1 { get; }
        IControllerTemplateButton actionBottomRow2 { get; }
        IControllerTemplateButton actionBottomRow3 { get; }
        IControllerTemplateButton actionTopRow1 { get; }
        IControllerTemplateButton actionTopRow2 { get; }
        IControllerTemplateButton actionTopRow3 { get; }
        IControllerTemplateButton leftBumper { get; }
        IControllerTemplateButton rightBumper { get; }
        IControllerTemplateButton center1 { get; }
        IControllerTemplateButton center2 { get; }
        IControllerTemplateButton center3 { get; }
    }

    internal sealed class GamepadTemplate : la
    {
        sealed class Element : IControllerTemplateAxis, IControllerTemplateButton, IControllerTemplateDPad, IControllerTemplateThumbStick
        {
            readonly Joystick m_Pad;
            readonly int m_Index, m_Index2;

            public Element(Joystick pad, int index, int index2 = -1) { m_Pad = pad; m_Index = index; m_Index2 = index2; }

            float Axis(int i) { return i >= 0 && i < m_Pad.axisCount ? m_Pad.Axes[i].value : 0f; }

            float IControllerTemplateAxis.value { get { return Axis(m_Index); } }
            bool IControllerTemplateButton.value { get { return m_Pad.GetButton(m_Index); } }
            Vector2 IControllerTemplateDPad.value { get { return new Vector2(Axis(m_Index), Axis(m_Index2)); } }

            // A stick: its axes are m_Index and m_Index + 1, its press is button m_Index2.
            public IControllerTemplateAxis horizontal { get { return new Element(m_Pad, m_Index); } }
            public IControllerTemplateAxis vertical { get { return new Element(m_Pad, m_Index + 1); } }
            public IControllerTemplateButton press { get { return new Element(m_Pad, m_Index2); } }
        }

        readonly Joystick m_Pad;

        public GamepadTemplate(Joystick pad) { m_Pad = pad; }

        Element E(int index, int index2 = -1) { return new Element(m_Pad, index, index2); }

        public IControllerTemplateThumbStick leftStick { get { return E(0, 8); } }
        public IControllerTemplateThumbStick rightStick { get { return E(2, 9); } }
        public IControllerTemplateAxis leftTrigger { get { return E(4); } }
        public IControllerTemplateAxis rightTrigger { get { return E(5); } }
        public IControllerTemplateDPad dPad { get { return E(6, 7); } }
        public IControllerTemplateButton actionBottomRow1 { get { return E(0); } }
        public IControllerTemplateButton actionBottomRow2 { get { return E(1); } }
        public IControllerTemplateButton actionTopRow1 { get { return E(2); } }
        public IControllerTemplateButton actionTopRow2 { get { return E(3); } }
        public IControllerTemplateButton leftBumper { get { return E(4); } }
        public IControllerTemplateButton rightBumper { get { return E(5); } }
        public IControllerTemplateButton center1 { get { return E(6); } }
        public IControllerTemplateButton center2 { get { return E(7); } }
        public IControllerTemplateButton actionBottomRow3 { get { return E(10); } }
        public IControllerTemplateButton actionTopRow3 { get { return E(11); } }
        public IControllerTemplateButton center3 { get { return E(12); } }
    }
}
