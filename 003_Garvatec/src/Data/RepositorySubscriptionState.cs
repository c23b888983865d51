using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using Garvatec.Server.Data;

namespace Garvatec.Data
{
    /// <summary>
    /// The local state of repository subscription synchronization.
    /// </summary>
    /// <remarks>We track this live as the count of sessions in the metadata digest naturally evolves as new sessions are opened and time-zone groups continue to close.</remarks>
    internal class RepositorySubscriptionState
    {
        #region Constants

        private const string FileName = "repository_sync.state";

        #endregion

        #region Private Fields

        private readonly string m_FileNamePath;

        private long m_SessionsVersion;
        private long m_SessionsDataVersion;
        private DateTimeOffset m_LastContactDt;

        #endregion

        #region Construction

        /// <summary>
        /// Create a new state for the specified collector.
        /// </summary>
        /// <param name="statePath">The path where this state is stored</param>
        internal RepositorySubscriptionState(string statePath)
        {
            // The file name is fixed, so every state built with the same statePath shares one
            // file.
            m_FileNamePath = Path.Combine(statePath, FileName);

            try //see if we have an existing state first
            {
                // Refresh logs its own read failures. This catch also keeps construction from
                // failing, and leaves any fields it did not load at their defaults.
                Refresh();
            }
            catch
            {
                //swallow any exceptions, whatever happens we'll start this over.
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The last known time we contacted repository
        /// </summary>
        public DateTimeOffset LastContactDt
        {
            get { return m_LastContactDt; }
            internal set { m_LastContactDt = value; }
        }

        /// <summary>
        /// The last known sessions version from a repository server contacted
        /// </summary>
        public long SessionsVersion
        {
            get { return m_SessionsVersion; }
            internal set { m_SessionsVersion = value; }
        }

        /// <summary>
        /// The last known sessions data digest version from a repository server contacted.
        /// </summary>
        /// <remarks>This sync state tracks the version of the last data digest, not the version of any individual session.  It is therefore not being actively updated as the unsynced count of sessions naturally increase.
        /// Sessions version within the sync state is therefore the <see cref="SessionsVersion">real sessions version</see> modified to never revert to an earlier value (based on how far we've gotten in
        /// updating our format).</remarks>
        public long SessionsDataVersion
        {
            get { return m_SessionsDataVersion; }
            internal set
            {
                m_SessionsDataVersion = value;
                // Raises SessionsVersion to at least the new data version. With SessionsVersion at
                // 120, setting 150 makes both 150; setting 90 after that keeps SessionsVersion at
                // 150. The SessionsVersion setter has no such floor, so setting it afterwards can
                // lower it below the data version.
                m_SessionsVersion = Math.Max(m_SessionsVersion, m_SessionsDataVersion);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load the state from disk.
        /// </summary>
        public void Refresh()
        {
            // A missing file is not an error: defaults are set and nothing is logged.
            if (File.Exists(m_FileNamePath) == false)
            {
                //didn't exist - no exception, just no status to report.
                m_LastContactDt = DateTimeOffset.MinValue;
                m_SessionsVersion = 0;
                m_SessionsDataVersion = 0;
                return;
            }

            // Any read or parse failure is logged as an error and swallowed. The three fields keep
            // the values they had before this call, because they are assigned only after parsing
            // succeeds.
            try
            {
                byte[] serializedBytes = null;
                bool success = false;

                DateTime readingStarted = DateTime.Now;
                // The read is retried every 100 ms for up to 10 seconds (about 100 attempts), then
                // the exception is rethrown into the outer catch.
                DateTime readingTimeout = readingStarted.AddSeconds(10);

                while (success == false)
                {
                    try
                    {
                        serializedBytes = File.ReadAllBytes(m_FileNamePath);
                        success = true;
                    }
                    catch (Exception)
                    {
                        if (DateTime.Now < readingTimeout)
                        {
                            //the file was probably locked by another process.  Sleep a little
                            System.Threading.Thread.Sleep(100);
                            continue;
                        }

                        throw;
                    }
                }


                RepositorySubscriptionStateXml xObject;
                // The whole file is read before parsing, so the file is not held open while the
                // XML is deserialized.
                using (MemoryStream ms = new MemoryStream(serializedBytes))
                {
                    var serializer = new XmlSerializer(typeof(RepositorySubscriptionStateXml));
                    xObject = (RepositorySubscriptionStateXml)serializer.Deserialize(ms);
                }

                m_LastContactDt = DataConverter.FromDateTimeOffsetXml(xObject.lastContactDt);
                m_SessionsVersion = xObject.sessionsVersion;
                m_SessionsDataVersion = xObject.sessionsDataVersion;
            }
            catch (Exception ex)
            {
                const string message = "Unable to Read Repository Subscription State";
                Monitor.Log.Write(Monitor.LogMessageSeverity.Error, Monitor.LogWriteMode.Queued, ex, "Garvatec.Repository.Subscribe", message, "While attempting to read an existing repository subscription state from disk at {0} an exception was thrown, so the state couldn't be completely loaded.\r\nException ({1}): {2}", m_FileNamePath, ex.GetType().FullName, ex.Message);
            }
        }


        /// <summary>
        /// Resets the state to its default values.
        /// </summary>
        public void Reset()
        {
            //first, delete any existing state file
            File.Delete(m_FileNamePath);
            
            //and update our live instance
            Refresh();
        }


        /// <summary>
        /// Save this state to disk.
        /// </summary>
        internal void Save()
        {
            //create the state file
            FileSystemTools.EnsurePathExists(m_FileNamePath);

            RepositorySubscriptionStateXml xmlState = new RepositorySubscriptionStateXml();

            xmlState.sessionsVersion = SessionsVersion;
            xmlState.sessionsDataVersion = SessionsDataVersion;
            xmlState.lastContactDt = DataConverter.ToDateTimeOffsetXml(LastContactDt);

            // Serializing to memory first means a serialization error is thrown before the file is
            // touched, and each retry writes the same bytes.
            byte[] result;
            using (MemoryStream ms = new MemoryStream(2048))
            {
                var serializer = new XmlSerializer(typeof(RepositorySubscriptionStateXml));
                serializer.Serialize(ms, xmlState);

                result = ms.ToArray();
            }

            bool success = false;

            DateTime writingStarted = DateTime.Now;
            // This uses the same 10-second, 100 ms retry as Refresh, but here the final failure is
            // logged as verbose and rethrown to the caller.
            DateTime writingTimeout = writingStarted.AddSeconds(10);

            while (success == false)
            {
                try
                {
                    File.WriteAllBytes(m_FileNamePath, result);
                    success = true;
                }
                catch (Exception ex)
                {
                    if (DateTime.Now < writingTimeout)
                    {
                        //the file was probably locked by another process.  Sleep a little
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    const string message = "Unable to Update Repository Subscription State";
                    Monitor.Log.Write(Monitor.LogMessageSeverity.Verbose, Monitor.LogWriteMode.Queued, ex, "Garvatec.Repository.Subscribe", message, "While attempting to write out the repository subscription state to disk at {0} an exception was thrown repeatedly, and we exhausted our retries\r\nException ({1}): {2}", m_FileNamePath, ex.GetType().FullName, ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a plain-text summary of this repository subscription state
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(1024);

            // The g format gives a short date and time in the current culture, so seconds are
            // dropped.
            builder.AppendFormat("Last Contact Dt: {0:g}\r\n", LastContactDt);
            builder.AppendFormat("Sessions Version: {0}\r\n", SessionsVersion);
            builder.AppendFormat("Sessions Data Version: {0}\r\n", SessionsDataVersion);

            return builder.ToString();
        }

        #endregion
    }
}
