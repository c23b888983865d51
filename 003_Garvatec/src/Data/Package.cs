using System;
using System.Globalization;
using System.IO;
using Ionic.Utils.Zip;

namespace Garvatec.Data
{
    /// <summary>
    /// Represents a Garvatec data package, a collection of 1..n sessions and their associated Log files.
    /// </summary>
    internal class Package : RepositoryBase
    {   
        private ZipFile m_Archive;
        private string m_FileNamePath;
        private string m_TemporaryWorkingDirectory;
        private readonly Monitor.SessionCollection m_NewSessions = new Monitor.SessionCollection();
        private volatile bool m_Disposed;

        /// <summary>
        /// These are file dialog filters made of alternating description and pattern pairs.
        /// </summary>
        public static string FileFilter = "Package File(*.glp)|*.glp|Log File (*.glf)|*.glf|All Files (*.*)|*.*";
        public static string FileFilterLogsOnly = "Log File (*.glf)|*.glf|All Files (*.*)|*.*";
        public static string FileFilterPackagesOnly = "Package File(*.glp)|*.glp|All Files (*.*)|*.*";
        
        /// <summary>
        /// Create a new package repository.  This is a blank, unnamed, repository.
        /// </summary>
        public Package()
            : base(Guid.NewGuid().ToString(), false)
        {
            Caption = "New Package";
        }
        
        /// <summary>
        /// Create a new package repository from the provided file.
        /// </summary>
        /// <param name="fileNamePath">The file to open as a package.</param>
        public Package(string fileNamePath)
            : base(fileNamePath, false)
        {   
            if(string.IsNullOrEmpty(fileNamePath))
                throw new ArgumentNullException("fileNamePath","Unable to create package from file because no file was specified.");

            // Opening requires an existing file. A new package is made with the parameterless
            // constructor instead.
            if (File.Exists(fileNamePath) == false)
                throw new FileNotFoundException("No existing package could be found with the provided file name", fileNamePath);

            // The archive stays open until Dispose and is reused by loads, removes and saves.
            m_Archive = new ZipFile(fileNamePath);
            m_FileNamePath = fileNamePath;
            Caption = Path.GetFileNameWithoutExtension(m_FileNamePath);
            // Opening a package is not a change, so it starts clean.
            IsDirty = false;
        }
        
        /// <summary>
        /// Determines if the specified file is a package.
        /// </summary>
        /// <param name="fileNamePath">The file to be tested.</param>
        /// <returns>True if the file is a package (a zip file).</returns>
        public static bool IsPackage(string fileNamePath)
        {
            // Any zip file counts as a package; the extension is not checked.
            return ZipFile.IsZipFile(fileNamePath);
        }
        
        /// <summary>
        /// The file name and path from which this package was opened or saved, or null if it was never opened or saveds.
        /// </summary>
        public string FileNamePath
        {
            get {return m_FileNamePath;}
        }

        /// <summary>
        /// Save the package back to its originally opened location.
        /// </summary>
        /// <param name="progressMonitors">The progress monitors to report completion.</param>
        public void Save(ProgressMonitorStack progressMonitors)
        {
            // A package that was never opened from or saved to a file has no path. Use the
            // overload that takes a target path.
            if (string.IsNullOrEmpty(m_FileNamePath))
                throw new FileNotFoundException("Unable to save the current package because no path has been set to save to.");

            Save(progressMonitors, m_FileNamePath);
        }

        /// <summary>
        /// Save the package to the specified file.
        /// </summary>
        /// <param name="progressMonitors">The progress monitors to report completion.</param>
        /// <param name="fileNamePath">The path to save the package at.</param>
        public void Save(ProgressMonitorStack progressMonitors, string fileNamePath)
        {
            if (string.IsNullOrEmpty(fileNamePath))
                throw new ArgumentNullException("fileNamePath", "Unable to save the current package because no path has been set to save to.");

            using (Garvatec.Data.Internal.RepositoryMetric logEvent = new Garvatec.Data.Internal.RepositoryMetric(this, "Save", "Saving package to '{0}'\r\nPackage Temporary Path: '{1}'", "Finished saving package to '{0}'\r\nPackage Temporary Path: '{1}'", fileNamePath, Index.IndexPath))
            {
                // Holding the writer lock keeps the index and new sessions from changing while
                // they are being written out.
                lock (SessionWriterLock)
                {
                    EnsureInitialized();

                    //Get the total number of steps we're about to do
                    int totalSteps = 3 + m_NewSessions.Count; //the first three steps are index, new sessions, then save to disk.
                    int currentStep = 1;

                    using (ProgressMonitor progressSave = progressMonitors.NewMonitor(this, "Saving Package", totalSteps))
                    {
                        // A package made with the parameterless constructor has no archive until
                        // its first save. It is created at the target path, so the Save above
                        // writes directly to where it was asked.
                        if (m_Archive == null)
                            m_Archive = new ZipFile(fileNamePath);

                        progressSave.Update("Saving Package Index", currentStep++);

                        //update the Index first as a stream
                        m_Archive.UpdateFileStream(IndexManager.IndexFileName, string.Empty, Index.Copy());

                        //then the sessions
                        int currentSession = 1;
                        foreach (Monitor.Session session in m_NewSessions)
                        {
                            // The post-increment shows "1 of N" first. currentStep keeps counting
                            // across the index, each session, and the disk write.
                            progressSave.Update(string.Format(CultureInfo.CurrentCulture, "Saving New Session {0} of {1} into Package", currentSession++, m_NewSessions.Count), currentStep++);

                            //update the session as a stream
                            MemoryStream stream = new MemoryStream();
                            session.Write(stream);
                            // The entry name comes from the session ID so OnSessionLoad and
                            // OnSessionRemove can find it again.
                            m_Archive.UpdateFileStream(GenerateFileName(session.ID), string.Empty, stream);
                        }
                        
                        progressSave.Update("Saving Package File to Disk", currentStep++);
                        //and save to a specified path
                        m_Archive.Save(); //save back to the same location we opened from

                        //if a different path was requested, place the saved package there and use it from now on.
                        if (string.IsNullOrEmpty(m_FileNamePath) == false
                            && string.Equals(Path.GetFullPath(m_FileNamePath), Path.GetFullPath(fileNamePath), StringComparison.OrdinalIgnoreCase) == false)
                        {
                            // m_Archive.Save() wrote back to the path the archive was opened with.
                            // When a different target is requested, that file is copied over the
                            // target and the archive is reopened there, so later saves and loads
                            // use the new file.
                            File.Copy(m_FileNamePath, fileNamePath, true);
                            m_Archive.Dispose();
                            m_Archive = new ZipFile(fileNamePath);
                        }
                        
                        //mark the Package clean
                        IsDirty = false;
                        
                        //all the changes are committed, clear the collection of what is new.
                        m_NewSessions.Clear();
                    
                        //update our filename for future saves.
                        m_FileNamePath = fileNamePath;
                    }
                }
            } //logging the save event.
        }
        
        /// <summary>
        /// Dispose of the resources used. Will perform a save, if appropriate.
        /// </summary>
        protected override void Dispose(bool releaseManaged)
        {
            //base disposal first, so that we can save any results of the base's disposal.
            base.Dispose(releaseManaged);

            // Repeated Dispose calls still reach base.Dispose, but the archive and temp directory
            // are released only once.
            if(m_Disposed == false)
            {
                //flag that we're disposing, it's as close as we can get to thread safety.
                m_Disposed = true;
                
                // On the finalizer path the archive and directory are left alone, since they may
                // already have been collected.
                if (releaseManaged)
                {
                    if (m_Archive != null)
                    {
                        m_Archive.Dispose();
                        m_Archive = null;
                    }
                    
                    //delete our temporary working directory
                    if(string.IsNullOrEmpty(m_TemporaryWorkingDirectory) == false)
                    {
                        if (Directory.Exists(m_TemporaryWorkingDirectory))
                        {
                            try
                            {
                                Directory.Delete(m_TemporaryWorkingDirectory, true);
                            }
                            catch (Exception ex)
                            {
                                //we can't delete our temp working directory, just log and move along.
                                Monitor.Log.Write(Monitor.LogMessageSeverity.Error, Monitor.LogWriteMode.Queued, ex, "Unable to Delete Package Temporary Directory", "Unable to delete the temporary working directory '{0}'. This means we'll use more disk space than we should but otherwise should not impact the application.", m_TemporaryWorkingDirectory);
                            }
                        }
                        else
                        {
                            // The directory was set but is already gone; this is only logged.
                            Monitor.Log.Write(Monitor.LogMessageSeverity.Warning, "Package Temporary Directory already deleted", "The temporary working directory '{0}' does not exist when trying to dispose of it.  This is unexpected, but not generally a problem unless the detection is in error.", m_TemporaryWorkingDirectory);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Abstract method which affects the actual merge operation of the repository.
        /// </summary>
        /// <param name="fileNamePath">The file to merge into the repository.</param>
        protected override void OnMergeFile(string fileNamePath)
        {
            Monitor.Log.Write(Monitor.LogMessageSeverity.Information, "Merging file into this package.", "Package file: {0}\r\nMerging file: {1}", new object[] { m_FileNamePath, fileNamePath});

            using (FileStream fileStream = new FileStream(fileNamePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                GLFReader reader = new GLFReader(fileStream);
                if (reader.IsSessionStream)
                {
                    //it's a session file
                    Monitor.Log.Trace("File is session file, attempting to load");

                    // An existing session is copied into the new sessions so it gets rewritten
                    // into the archive on the next save. The FileID check keeps the same fragment
                    // from being added twice when a file is merged again.
                    if (SessionExists(reader.SessionHeader.SessionID))
                    {
                        //this is an update, load the session
                        m_NewSessions.Add(GetSession(reader.SessionHeader.SessionID));
                        if (m_NewSessions[reader.SessionHeader.SessionID].Fragments.Contains(reader.SessionHeader.FileID) == false)
                        {
                            //this file doesn't already exist in the session
                            m_NewSessions.Add(fileStream, false);
                            IsDirty = true;
                        }
                        else
                        {
                            //this file already exists, skip it.
                            Monitor.Log.Trace("File already exists in package, skipping.");
                        }
                    }
                    else
                    {
                        //this session is new to us
                        Monitor.Session session = m_NewSessions.Add(fileStream, false);
                        // New sessions must be added to the index, because the index decides which
                        // sessions make up the saved package.
                        Index.AddSession(session);
                        IsDirty = true;
                    }
                }
                else
                {
                    //it's not a session file, see if it's a package
                    Monitor.Log.Trace("File is not session file, will attempt to open as package.");

                    // Anything that is not a session stream is opened as a zip. MergePackage calls
                    // back into OnMergeFile for each entry, so packages inside packages are merged
                    // as well.
                    MergePackage(fileNamePath);
                }
            }
        }

        /// <summary>
        /// Abstract method which affects the actual merge operation of the repository.
        /// </summary>
        /// <param name="sourceSession">The session to merge into the repository.</param>
        protected override void OnSessionMerge(Monitor.Session sourceSession)
        {
            //write the session to a temp file
            string tempFileNamePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            
            //write the session to a file, then pass it to OnMergeFile.
            FileStream tempFile = new FileStream(tempFileNamePath, FileMode.CreateNew, FileAccess.Write);

            try
            {
                sourceSession.Write(tempFile);
                tempFile.Flush();
                // The write handle must be closed before OnMergeFile opens the file with
                // FileShare.Read, which refuses to share with an open writer.
                tempFile.Close();
                
                OnMergeFile(tempFileNamePath);
            }
            finally
            {
                // A second dispose after Close is harmless. It covers the case where Write throws
                // before Close is reached.
                tempFile.Dispose();
                
                // The random name plus FileMode.CreateNew means this file is ours alone to delete.
                // A failed delete is ignored rather than hiding the merge result.
                if (File.Exists(tempFileNamePath))
                {
                    //must delete the temp file we created
                    try
                    {
                        File.Delete(tempFileNamePath);
                    }
                    catch
                    {
                        //yeah, this operation failed, do nothing.
                    }
                }
            }
        }

        /// <summary>
        /// Abstract method which affects the actual merge operation of the repository.
        /// </summary>
        /// <param name="sourceStream">The session data file stream to merge into the repository.</param>
        protected override void OnSessionMerge(Stream sourceStream)
        {
            GLFReader reader = new GLFReader(sourceStream);
            // Unlike a file merge, a stream is never tried as a package. Anything but a single
            // session stream throws.
            if (reader.IsSessionStream)
            {
                //it's a session file
                Monitor.Log.Trace("Stream is session file, attempting to load");

                if (SessionExists(reader.SessionHeader.SessionID))
                {
                    //this is an update, load the session and add the file.
                    m_NewSessions.Add(GetSession(reader.SessionHeader.SessionID));

                    if (m_NewSessions[reader.SessionHeader.SessionID].Fragments.Contains(reader.SessionHeader.FileID) == false)
                    {
                        //we need to load the session to get its ID.
                        m_NewSessions.Add(sourceStream, true);
                    
                        //this is an update, this package needs a new save.
                        IsDirty = true;
                    }
                    else
                    {
                        //this file already exists, skip it.
                        Monitor.Log.Trace("File already exists in package, skipping.");
                    }
                }
                else
                {
                    //the session doesn't already exist, load the session and add it to the index.
                    Monitor.Session session = m_NewSessions.Add(sourceStream, true);
                    Index.AddSession(session);

                    //this is an update, this package needs a new save.
                    IsDirty = true;
                }
            }
            else
            {
                //We can only merge in a single session at a time.
                throw new GarvatecException("The data stream provided is not a valid session data stream.");
            }
        }

        /// <summary>
        /// Abstract method which affects the actual session load of the repository.
        /// </summary>
        /// <param name="sessionId">The ID of the session to be loaded.</param>
        /// <param name="useCache">True to store the session's object in memory (discarding the least recently referenced sessions if necessary), False to open without allowing it to be freed from memory.</param>
        protected override Monitor.Session OnSessionLoad(Guid sessionId, bool useCache)
        {
            Monitor.Session session;

            //look in the new sessions first, since we might not have saved them yet.
            if (m_NewSessions.TryGetValue(sessionId, out session))
            {
                // Unsaved sessions are already in memory, so caching only means registering them
                // with ActiveSessions.
                if (useCache)
                    ActiveSessions.Add(session);
            }
            else
            {
                //need to load from the package
                string fileName = GenerateFileName(sessionId);

                //extract the Zip entry to a local file.
                ZipEntry sessionFile = m_Archive[fileName];
                // Entries are extracted to memory, not disk, so loading leaves no temp files
                // behind.
                MemoryStream tempFile = new MemoryStream();
                sessionFile.Extract(tempFile);

                if (useCache)
                {
                    session = ActiveSessions.Add(tempFile);
                }
                else
                {
                    // Without caching, the session lives in a throwaway collection so it is never
                    // held by ActiveSessions.
                    Monitor.SessionCollection loadCollection = new Monitor.SessionCollection();
                    session = loadCollection.Add(tempFile);
                }
            }

            return session;
        }

        /// <summary>
        /// Returns session data as a stream. Unsaved sessions are serialized from memory, and saved
        /// ones are extracted from the archive.
        /// </summary>
        protected override Stream OnSessionStreamLoad(Guid sessionId)
        {
            Monitor.Session session;
            Stream data;
            
            //look in the new sessions first, since we might not have saved them yet.
            if (m_NewSessions.TryGetValue(sessionId, out session))
            {
                data = new MemoryStream();
                session.Write(data);
            }
            else
            {
                //need to load from the package
                string fileName = GenerateFileName(sessionId);

                //extract the Zip entry to a local file.
                ZipEntry sessionFile = m_Archive[fileName];
                data = new MemoryStream();
                sessionFile.Extract(data);
            }

            return data;
        }

        /// <summary>
        /// Abstract method which affects the actual remove of a session from the repository.
        /// </summary>
        /// <param name="sessionId">The session to be removed from this repository.</param>
        /// <returns>True if the session was found and removed succcessfully. False otherwise.</returns>
        protected override bool OnSessionRemove(Guid sessionId)
        {
            // This must match the entry name used by Save, or the archive entry is not found and
            // stays in the file.
            string fileName = GenerateFileName(sessionId);

            //note we don't really remove anything from our new sessions collection.  Because the updated index
            //ultimately controls what sessions are in the final saved collection, it really doesn't matter.
            
            //remove the session from the Index
            bool removed = Index.SessionRemove(sessionId);

            //also remove it from the package file, if it already exists
            if (m_Archive != null)
            {
                // A package that has never been saved has no archive, so only the index is
                // updated.
                m_Archive.RemoveEntry(fileName);
            }

            return removed;
        }
        
        /// <summary>
        /// Generates a file name for the specified session ID.
        /// </summary>
        private static string GenerateFileName(Guid sessionId)
        {
            // Invariant culture and the default Guid format give names like
            // "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.glp". Save, load and remove all depend on this
            // same form.
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", sessionId, "glp");
        }

        private void MergePackage(string path)
        {
            ZipFile archive = new ZipFile(path);

            //create a working directory to unzip the package sessions to.
            string workingDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // Each merge gets its own random directory so concurrent merges don't collide. The
                // finally block removes it even if a merge throws.
                Directory.CreateDirectory(workingDirectory);

                //extract into the package.
                //note: archives can contain subdirectories and if they do the directories will be created underneath this directory and
                //the files will we in a tree below here.
                foreach (ZipEntry entry in archive)
                {
                    if (entry.IsDirectory == false)
                    {
                        //only entries that stay inside our temp directory are used
                        string entryPath = Path.GetFullPath(Path.Combine(workingDirectory, entry.FileName));
                        // Appending the separator stops a sibling folder from passing the prefix
                        // test. For example, a working directory "abc" would otherwise accept
                        // "abc2\x.glf". Entries whose name climbs out with ".." resolve outside
                        // and are skipped.
                        if (entryPath.StartsWith(Path.GetFullPath(workingDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == false)
                            continue;

                        //unzip this file into our temp directory
                        entry.Extract(workingDirectory);

                        //merge this file with our file.
                        string fileNamePath = Path.Combine(workingDirectory, entry.FileName);
                        
                        //merge the file into the repository.
                        OnMergeFile(fileNamePath);

                        //delete the file after we're done merging it in.
                        File.Delete(fileNamePath);
                    }
                }
            }
            finally
            {
                // The source archive is released before the directory is deleted.
                archive.Dispose();

                //Remove the temporary working directory as we're done with it.
                if (Directory.Exists(workingDirectory))
                {
                    try
                    {
                        Monitor.Log.Write(Monitor.LogMessageSeverity.Verbose, "Removing working directory to clean up after package merge", "Working directory: '{0}'", workingDirectory);
                        Directory.Delete(workingDirectory, true);
                    }
                    catch (Exception ex)
                    {
                        //couldn't delete the directory, just log it.  Not much else we can do.
                        Monitor.Log.Write(Monitor.LogMessageSeverity.Warning, Monitor.LogWriteMode.Queued, ex, "Unable to delete temporary package directory on disk", "This will leak some disk space.\r\nException ({0}): {1}", ex.GetType().FullName, ex.Message);
                    }
                }
            }
        }
    }
}
