// Stand-in for a gamepad, which this machine does not have. It attaches a virtual game controller
// to the SDL that MonoGame uses and holds its buttons down while keys of the game's window are
// held: arrow keys for the d-pad, A, B, X and Y for those buttons, Enter for Start and Escape for
// Back. Then it calls the game's own entry point. Tests press and release its buttons directly.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Input;

namespace Stubs
{
    public static class VirtualPad
    {
        const string SDL = "libSDL2-2.0.so.0";
        const uint SDL_INIT_JOYSTICK = 0x200;
        const uint SDL_INIT_GAMECONTROLLER = 0x2000;
        const int SDL_JOYSTICK_TYPE_GAMECONTROLLER = 1;
        const int SDL_KEYDOWN = 0x300;
        const int SDL_KEYUP = 0x301;
        // SDL's own mapping for a virtual game controller numbers its buttons so.
        static readonly Dictionary<Buttons, int> buttonNumbers = new Dictionary<Buttons, int>
        {
            { Buttons.A, 0 }, { Buttons.B, 1 }, { Buttons.X, 2 }, { Buttons.Y, 3 },
            { Buttons.Back, 4 }, { Buttons.Start, 6 },
            { Buttons.DPadUp, 11 }, { Buttons.DPadDown, 12 }, { Buttons.DPadLeft, 13 }, { Buttons.DPadRight, 14 },
        };
        // SDL key codes.
        static readonly Dictionary<int, Buttons> keys = new Dictionary<int, Buttons>
        {
            { 0x40000052, Buttons.DPadUp }, { 0x40000051, Buttons.DPadDown },
            { 0x40000050, Buttons.DPadLeft }, { 0x4000004F, Buttons.DPadRight },
            { 'a', Buttons.A }, { 'b', Buttons.B }, { 'x', Buttons.X }, { 'y', Buttons.Y },
            { '\r', Buttons.Start }, { 27, Buttons.Back },
        };
        static IntPtr joystick;
        static readonly EventFilter keyWatch = OnEvent;

        delegate int EventFilter(IntPtr userdata, IntPtr sdlEvent);

        [DllImport(SDL)] static extern int SDL_SetHint(string name, string value);
        [DllImport(SDL)] static extern int SDL_InitSubSystem(uint flags);
        [DllImport(SDL)] static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
        [DllImport(SDL)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(SDL)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(SDL)] static extern void SDL_AddEventWatch(EventFilter filter, IntPtr userdata);

        /// <summary>
        /// Connects the pad; MonoGame reports it as player One's. Calling it again does nothing.
        /// </summary>
        public static void Attach()
        {
            if (joystick != IntPtr.Zero)
            {
                return;
            }
            SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            SDL_InitSubSystem(SDL_INIT_JOYSTICK | SDL_INIT_GAMECONTROLLER);
            joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(SDL_JOYSTICK_TYPE_GAMECONTROLLER, 6, 15, 0));
        }

        /// <summary>
        /// Holds the button down or lets it go; the game sees it after SDL's next event pump.
        /// </summary>
        public static void Set(Buttons button, bool down)
        {
            SDL_JoystickSetVirtualButton(joystick, buttonNumbers[button], (byte)(down ? 1 : 0));
        }

        static int OnEvent(IntPtr userdata, IntPtr sdlEvent)
        {
            int type = Marshal.ReadInt32(sdlEvent);
            Buttons button;
            if ((type == SDL_KEYDOWN || type == SDL_KEYUP) && keys.TryGetValue(Marshal.ReadInt32(sdlEvent, 20), out button))
            {
                Set(button, type == SDL_KEYDOWN);
            }
            return 1;
        }

        static void Main(string[] args)
        {
            Attach();
            SDL_AddEventWatch(keyWatch, IntPtr.Zero);
            typeof(global::Advent.Advent).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
