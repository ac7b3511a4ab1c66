using System;

namespace Casino.Client.Tables.Play
{
    /// <summary>A live mode's play controller, as seen by the hall.</summary>
    /// <remarks>
    /// Exists so the hall keeps exactly one controller open — and so that what one
    /// controller draws is what another removes. <see cref="Activate"/> and
    /// <see cref="Deactivate"/> must undo each other checkpoint for checkpoint, and
    /// for menus this interface is what forces that to be stated rather than
    /// remembered: <see cref="Dispose"/> is protocol-only (it must work with no
    /// Unity scene at all, for tests), so tearing back down to the hall cannot lean
    /// on it.
    /// </remarks>
    public interface ITablePlay : IDisposable
    {
        /// <summary>Whether the hall must yield the cursor to this controller.</summary>
        bool WantsCursor { get; }

        /// <summary>True while another window owns the cursor and input.</summary>
        /// <remarks>
        /// The hall sets this every frame with a controller open. A suspended
        /// controller must withdraw exactly what <see cref="Deactivate"/> withdraws —
        /// hide, keep state — because the live mode calls <see cref="Activate"/> once
        /// and trusts that to stay true until <see cref="Deactivate"/>.
        /// </remarks>
        bool Suspended { get; set; }

        /// <summary>Brings the interface back. The exact pair of <see cref="Deactivate"/>.</summary>
        void Activate();

        /// <summary>Withdraws the interface, leaving the mode's state anyway.</summary>
        void Deactivate();

        /// <summary>Drives the mode's own timers. Called once per frame by the hall.</summary>
        void Update();
    }
}
