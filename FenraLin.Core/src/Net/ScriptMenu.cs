/*
 * Holds one script dialog: object, owner, message, channel and button labels.
 */
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.Logging;

using LibreMetaverse;

namespace FenraLin.Net
{
    public sealed record ScriptMenu(
        string ObjectName,
        UUID ObjectId,
        UUID OwnerId,
        string OwnerName,
        string Message,
        int Channel,
        List<string> Buttons
    )
    {
        /// <summary>
        /// True only for exactly one button equal to the sentinel label; an empty list gives false.
        /// </summary>
        public bool IsTextBox => Buttons.Count == 1 && Buttons[0] == "!!llTextBox!!";
    }
}
