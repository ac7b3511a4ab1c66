/*
 * Lets lobby code identify, label and place a table in the scene.
 */
using UnityEngine;

namespace Casino.Common.Tables
{
    /// <summary>
    /// Lobby-side handle to a table in the lobby scene.
    /// </summary>
    public interface ICasinoTable
    {
        string TableId { get; }
        string DisplayName { get; }

        /// <summary>
        /// The lower-case name lets a MonoBehaviour meet this member with its inherited
        /// Component.transform.
        /// </summary>
        Transform transform { get; }
    }
}
