// Stand-in for Rewired's player, joysticks and gamepad template (Rewired can't be had here).
// No gamepad is connected on this machine: a player's joystick list stays empty.
using System.Collections.Generic;

namespace Rewired
{
    public class Player
    {
        public readonly ControllerHelper controllers = new ControllerHelper();

        public class ControllerHelper
        {
            /// <summary>
            /// Rewired fills this list with the joysticks assigned to the player; in this stub
            /// nothing ever adds to it.
            /// </summary>
            public readonly List<Joystick> Joysticks = new List<Joystick>();
        }
    }

    public class Joystick
    {
        // No pad here maps to a template.
        public T GetTemplate<T>() where T : class => null;
    }

    public interface IControllerTemplateButton { bool value { get; } }
    public interface IControllerTemplateAxis { float value { get; } }
    public interface IControllerTemplateDPad { IControllerTemplateButton up { get; } IControllerTemplateButton down { get; } IControllerTemplateButton left { get; } IControllerTemplateButton right { get; } }
    public interface IControllerTemplateThumbStick { IControllerTemplateAxis horizontal { get; } IControllerTemplateAxis vertical { get; } IControllerTemplateButton press { get; } }

    public interface IGamepadTemplate
    {
        IControllerTemplateDPad dPad { get; }
        IControllerTemplateButton actionBottomRow1 { get; }
        IControllerTemplateButton actionBottomRow2 { get; }
        IControllerTemplateButton actionTopRow1 { get; }
        IControllerTemplateButton actionTopRow2 { get; }
        IControllerTemplateButton leftShoulder1 { get; }
        IControllerTemplateButton rightShoulder1 { get; }
        IControllerTemplateAxis leftShoulder2 { get; }
        IControllerTemplateAxis rightShoulder2 { get; }
        IControllerTemplateButton center1 { get; }
        IControllerTemplateButton center2 { get; }
        IControllerTemplateThumbStick leftStick { get; }
        IControllerTemplateThumbStick rightStick { get; }
    }
}
