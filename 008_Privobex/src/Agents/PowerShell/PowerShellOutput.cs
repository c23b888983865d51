/*
 * Copies pipeline output and the error stream into lists at construction, so later changes to the
 * streams don't show here. ThrowIfAnyErrors then turns the recorded errors into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Privobex.Agents.PowerShell
{
    internal sealed class PowerShellOutput
    {
        public PowerShellOutput(IEnumerable<PSObject> output, PSDataStreams streams)
        {
            this.Output = output.ToList();
            this.Error = streams.Error.ToList();
        }

        public IList<PSObject> Output { get;  }
        public IList<ErrorRecord> Error { get; }

        public void ThrowIfAnyErrors()
        {
            // A single error is thrown as is and several are wrapped in an AggregateException.
            // With no errors the method returns normally.
            if (this.Error.Count == 1)
                throw GetException(this.Error[0]);

            if (this.Error.Count > 1)
                throw new AggregateException(this.Error.Select(GetException));
        }

        private static Exception GetException(ErrorRecord error)
        {
            // A record without an exception becomes a plain Exception carrying the record's text.
            if (error.Exception != null)
                return error.Exception;

            return new Exception(error.ToString());
        }
    }
}
