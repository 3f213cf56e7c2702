using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// Represents a window location/size and whether it was maximized on a specific screen.
    /// </summary>
    public class WindowRect : IEquatable<WindowRect>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public WindowRect(bool isMaximized, Point location, Size size)
        {
            this.IsMaximized = isMaximized;
            this.Location = location;
            this.Size = size;
        }

        /// <summary>
        /// Whether the window should be maximized (after applying, and not the location and size, which represent the window's non-maximized state).
        /// </summary>
        public bool IsMaximized { get; }

        /// <summary>
        /// The window location.
        /// </summary>
        public Point Location { get; }

        /// <summary>
        /// The window size.
        /// </summary>
        public Size Size { get; }

        /// <summary>
        /// The window bounds.
        /// </summary>
        public Rectangle Bounds => new Rectangle(Location, Size);

        /// <summary>
        /// A zero or negative width or height can't be shown, so such a rect never counts as
        /// visible and is never applied as stored.
        /// </summary>
        private bool IsValidSize => Size.Width > 0 && Size.Height > 0;

        /// <summary>
        /// Whether the window bounds match a screen bounds.
        /// </summary>
        public bool IsVisibleOnScreen => IsValidSize && GetScreenContaining(Bounds) != null;

        /// <summary>
        /// Any overlap with a working area counts, so a window mostly off-screen still passes and
        /// is then clamped by ApplyTo.
        /// </summary>
        private static Screen GetScreenContaining(Rectangle bounds) =>
            Screen.AllScreens.FirstOrDefault(screen => screen.WorkingArea.IntersectsWith(bounds));

        /// <summary>
        /// Used to pick the screen for clamping; a point outside every working area leaves the
        /// caller to fall back to the primary screen.
        /// </summary>
        private static Screen GetScreenContaining(Point pt) =>
            Screen.AllScreens.FirstOrDefault(screen => screen.WorkingArea.Contains(pt));

        /// <summary>
        /// Whether all of the properties are equal.
        /// </summary>
        public bool Equals(WindowRect other)
        {
            if ((object)other == null)
            {
                return false;
            }

            return IsMaximized == other.IsMaximized &&
                Location == other.Location &&
                Size == other.Size;
        }

        /// <summary>
        /// Whether all of the properties are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as WindowRect;
            return (object)other != null && Equals(other);
        }

        /// <summary>
        /// Get custom hash code.
        /// </summary>
        public override int GetHashCode()
        {
            // XOR of the three hashes keeps equal instances on equal hash codes, as Equals
            // compares the same three properties.
            return IsMaximized.GetHashCode() ^
                Location.GetHashCode() ^
                Size.GetHashCode();
        }

        /// <summary>
        /// Whether all of the properties are equal.
        /// </summary>
        public static bool operator ==(WindowRect w1, WindowRect w2)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(w1, w2))
            {
                return true;
            }
            // Casting to object avoids calling this operator again, which would recurse without
            // end.
            if ((object)w1 == null || (object)w2 == null)
            {
                return false;
            }
            return w1.Equals(w2);
        }

        /// <summary>
        /// Whether all of the properties are equal.
        /// </summary>
        public static bool operator !=(WindowRect w1, WindowRect w2) => !(w1 == w2);

        /// <summary>
        /// Clamps window size and location to the specific screen, and returns a new instance of this class.
        /// <param name="screen">The screen to which to clamp the window bounds - if unset, the screen is resolved from the location, or the primary screen is used if no screen contains it.</param>
        /// </summary>
        public WindowRect ClampToScreen(Screen screen = null)
        {
            var bounds = ClampToScreen(Location, Size, screen);
            return new WindowRect(IsMaximized, bounds.Location, bounds.Size);
        }

        /// <summary>
        /// Clamps window size and location to the screen the specified window is in, and returns a new instance of this class.
        /// </summary>
        public WindowRect ClampToScreenOf(Form form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }
            var screen = Screen.FromControl(form);
            return ClampToScreen(screen);
        }

        /// <summary>
        /// Creates a new WindowRect instance based on the provided Form instance.<br />
        /// If form is maximized, IsMaximized will be true, and the transfer location/size will be the normal/unmaximized window size/position.
        /// </summary>
        public static WindowRect From(Form form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }
            if (form.WindowState == FormWindowState.Normal)
            {
                return new WindowRect(false, form.Location, form.Size);
            }
            // Maximized and minimized windows report their maximized or iconic bounds in Location
            // and Size, so RestoreBounds gives the normal-state rect; a minimized window is stored
            // as not maximized.
            var restoreBounds = form.RestoreBounds;
            return new WindowRect(form.WindowState == FormWindowState.Maximized, restoreBounds.Location, restoreBounds.Size);
        }

        /// <summary>
        /// Applies the location/size/IsMaximized to the window, if values are valid and if they are within a screen,
        /// and only restores the window to the normal state if the values are not valid / window won't be in a screen.
        /// </summary>
        public void ApplyTo(Form form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            if (IsVisibleOnScreen)
            {
                // The bounds are set before the state, so a maximized window restores to these
                // normal bounds later.
                var bounds = ClampToScreen(Location, Size);
                form.Bounds = bounds;
                form.WindowState = IsMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
            }
            else
            {
                // Invalid or off-screen data leaves the form's current bounds untouched.
                form.WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// Applies the location/size/IsMaximized to the window before it's displayed, if values are valid and if they are within a screen,
        /// and otherwise centers the window on the primary screen, using the stored size if valid or the form's size if not.
        /// </summary>
        public void ApplyToBeforeFormLoad(Form form)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            // Manual start position is needed, or the form would ignore the bounds set here and
            // place itself on show.
            form.StartPosition = FormStartPosition.Manual;
            if (IsVisibleOnScreen)
            {
                ApplyTo(form);
            }
            else
            {
                // A null location makes the window centered on the primary screen, e.g. 800x600 on
                // a 1920x1040 working area gives location (560, 220).
                var bounds = ClampToScreen(null, IsValidSize ? Size : form.Size, Screen.PrimaryScreen);
                form.Bounds = bounds;
                form.WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// Applies the size, clamped to the primary screen, and centers the window on the primary screen.
        /// </summary>
        public static void SetInitialBounds(Form form, Size size)
        {
            if (form == null)
            {
                throw new ArgumentNullException(nameof(form));
            }

            // The state is set to Normal before the bounds, so the bounds apply to the normal
            // window and not to a maximized one.
            form.StartPosition = FormStartPosition.Manual;
            form.WindowState = FormWindowState.Normal;
            var bounds = ClampToScreen(null, size, Screen.PrimaryScreen);
            form.Bounds = bounds;
        }

        private static Rectangle GetClampedBounds(Screen screen, Point? location, Size size)
        {
            var workingArea = screen.WorkingArea;
            // The size is shrunk first, so the location clamp below always has room; e.g. width
            // 2500 on a 1920-wide area becomes 1920.
            var clampedSize = new Size(Math.Min(size.Width, workingArea.Width), Math.Min(size.Height, workingArea.Height));

            Point clampedLocation;
            if (location != null)
            {
                // The greatest top-left point that still keeps the whole window inside the working
                // area.
                var maxPoint = new Point(workingArea.Right - clampedSize.Width, workingArea.Bottom - clampedSize.Height);
                // Max is applied after Min, so the left and top edges win; after the size clamp
                // maxPoint is never left of or above the working area anyway.
                clampedLocation = new Point(Math.Max(workingArea.Left, Math.Min(location.Value.X, maxPoint.X)),
                    Math.Max(workingArea.Top, Math.Min(location.Value.Y, maxPoint.Y)));
            }
            else
            {
                // Integer division rounds the centered offset down by up to one pixel.
                clampedLocation = new Point(workingArea.Left + (workingArea.Width - clampedSize.Width) / 2, workingArea.Top + (workingArea.Height - clampedSize.Height) / 2);
            }

            return new Rectangle(clampedLocation, clampedSize);
        }

        private static (Screen screen, Point? location) GetScreen(Screen screen = null, Point? location = null)
        {
            if (screen != null)
            {
                return (screen, location);
            }

            if (location != null)
            {
                var screenAtPoint = GetScreenContaining(location.Value);
                if (screenAtPoint != null)
                {
                    return (screenAtPoint, location);
                }

                // The location is dropped when no screen contains it, so the window is centered on
                // the primary screen and not pushed to a far edge.
                return (Screen.PrimaryScreen, null);
            }

            return (Screen.PrimaryScreen, location);
        }

        private static Rectangle ClampToScreen(Point? location, Size size, Screen screen = null)
        {
            var screenAndLocation = GetScreen(screen, location);
            screen = screenAndLocation.screen;
            location = screenAndLocation.location;

            return GetClampedBounds(screen, location, size);
        }

        /// <summary>
        /// Serializes this WindowRect to JSON.
        /// </summary>
        public JObject ToJSON() => new JObject(new JProperty("isMaximized", IsMaximized),
            new JProperty("x", Location.X),
            new JProperty("y", Location.Y),
            new JProperty("width", Size.Width),
            new JProperty("height", Size.Height));

        /// <summary>
        /// Deserializes the specified JSON object as a WindowRect.
        /// </summary>
        public static WindowRect Parse(JObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // Missing or mistyped keys make these explicit casts throw, so callers must handle bad
            // stored JSON.
            return new WindowRect((bool)obj["isMaximized"],
                new Point((int)obj["x"], (int)obj["y"]),
                new Size((int)obj["width"], (int)obj["height"]));
        }
    }
}
