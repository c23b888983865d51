/*
 * Queues data readers for handing back in first-in, first-out order: each Send overload enqueues a
 * reader, whether passed in directly, built from a message through the current SQL channel engine,
 * or produced by executing a command, and DequeueReader removes the oldest one.
 */
using System.Collections.Generic;

namespace VistaDB.Provider
{
    internal sealed class VistaDBPipe : System.Collections.Generic.Queue<VistaDBDataReader>
    {
        internal VistaDBPipe()
        { 
        }

        internal VistaDBDataReader DequeueReader()
        {
            // Throws InvalidOperationException when the queue is empty.
            return this.Dequeue();
        }

        public void Send(VistaDBDataReader reader)
        {
            // A null reader is skipped, so the queue never holds nulls.
            if (reader != null)
            {
                this.Enqueue(reader);
            }
        }

        public void Send(string message)
        {
            MessageChannel sqlEngine = VistaDBContext.SQLChannel.CurrentEngine();
            SqlQuery plan = sqlEngine.CreateMessageQuery(message);
            VistaDBDataReader reader = new VistaDBDataReader(plan, (VistaDBConnection)null, System.Data.CommandBehavior.SingleRow);
            this.Send(reader);
        }

        public void ExecuteAndSend(VistaDBCommand command)
        {
            this.Send(command.ExecuteReader());
            command.Dispose();
        }
    }
}
