// Stand-in for the phone's touch screen. MonoGame's desktop build never reports a touch, so this
// class, compiled into the program, takes the place of its TouchPanel: one touch at the mouse
// position while the left button is down, none otherwise.
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.Input.Touch
{
    public static class TouchPanel
    {
        public static TouchCollection GetState()
        {
            MouseState mouse = Mouse.GetState();
            if (mouse.LeftButton != ButtonState.Pressed)
            {
                return new TouchCollection(new TouchLocation[0]);
            }
            return new TouchCollection(new[] { new TouchLocation(1, TouchLocationState.Moved, new Vector2(mouse.X, mouse.Y)) });
        }
    }
}
