using System;

namespace Garvatec.Data
{
    /// <summary>
    /// An event handler which receives a notification when a session's summary data has been updated.
    /// </summary>
    /// <param name="sender">The object that fired the event.</param>
    /// <param name="e">Details about the summary event that just fired.</param>
    public delegate void SessionSummaryEventHandler(Object sender, SessionSummaryEventArgs e);
}
